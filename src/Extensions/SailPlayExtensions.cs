using Awesome.Iiko.SailPlayClients.Models;
using Awesome.Iiko.SailPlayClients.ResponceContent;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using System.Collections.Generic;
using System.Linq;

namespace SailPlayPlugin.App.Extensions
{
    public static class SailPlayExtensions
    {
        /// <summary>
        /// Gets the payment type of SailPlay points named in the settings.
        /// </summary>
        public static IPaymentType GetSailPlayPaymentType(this IOperationService operationService)
        {
            return operationService.GetPaymentTypes().First(item => item.Id == PluginSettings.Current.PointsPaymentTypeId);
        }

        /// <summary>
        /// Gets the payment type of SailPlay discounts named in the settings.
        /// </summary>
        public static IPaymentType GetSailPlayDiscountPaymentType(this IOperationService operationService)
        {
            return operationService.GetPaymentTypes().First(item => item.Id == PluginSettings.Current.DiscountPaymentTypeId);
        }

        /// <summary>
        /// Gets the SailPlay cart of the order's items: lines keyed from "1", the SKU is the product id and the
        /// price is the line's sum.
        /// </summary>
        public static Dictionary<string, object> GetCart(this IEnumerable<IOrderProductItem> items)
        {
            return items
                .Select((item, index) => new { Line = (index + 1).ToString(), Item = item })
                .ToDictionary(item => item.Line, item => (object)new
                {
                    Sku = item.Item.Product.Id,
                    Price = item.Item.Price * item.Item.Amount,
                    Quantity = item.Item.Amount,
                });
        }

        /// <summary>
        /// Gets the gifts of a SailPlay calculation; none when the answer has no gifts.
        /// </summary>
        public static IEnumerable<GiftProduct> GetGiftProducts(this CalcResponceContent calcData)
        {
            return calcData.Gifts ?? Enumerable.Empty<GiftProduct>();
        }
    }
}
