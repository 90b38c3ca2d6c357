/*
 * Shapes of the parsed answers: a purchase answer holds only its status, while a calc answer adds
 * the recalculated cart and the gifts, each null when missing.
 */
using Awesome.Iiko.SailPlayClients.Enums;
using Awesome.Iiko.SailPlayClients.Models;
using System.Collections.Generic;

namespace Awesome.Iiko.SailPlayClients.ResponceContent
{
    public class PurchaseResponceContent
    {
        public ResponceStatus Status { get; set; }
    }

    public class CalcResponceContent
    {
        public ResponceStatus Status { get; set; }

        public CalcCart Cart { get; set; }

        public List<GiftProduct> Gifts { get; set; }
    }
}
