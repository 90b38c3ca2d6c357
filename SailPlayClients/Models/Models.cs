using System;
using System.Collections.Generic;

namespace Awesome.Iiko.SailPlayClients.Models
{
    /// <summary>Sent as the purchase's "attrs"; a null attribute is left out.</summary>
    public class PurchaseAttributes
    {
        public string PaymentType { get; set; }
        public string DeliveryType { get; set; }
        public DateTime OpenDateTime { get; set; }
        public DateTime? CloseDateTime { get; set; }
        public Guid? CashierId { get; set; }
        public Guid? WaiterId { get; set; }
        public decimal? BeforeTotalPoints { get; set; }
        public string NotDiscount { get; set; }
    }

    public class CalcCart
    {
        public List<CalcCartPosition> Positions { get; set; }
    }

    public class CalcCartPosition
    {
        public int Num { get; set; }
        public string Sku { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal NewPrice { get; set; }
    }

    /// <summary>A gift of a marketing action: its products (SKUs are product ids), each at the gift price.</summary>
    public class GiftProduct
    {
        public List<Guid> Skus { get; set; }
        public decimal? GiftPrice { get; set; }
    }
}
