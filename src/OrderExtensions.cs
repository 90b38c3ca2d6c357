/*
 * Extension methods that tie an iiko Front order to the SailPlay loyalty service. Plugin state is
 * kept on the order as JSON external data under fixed keys: guest checkin, the last calc response,
 * the promo code, a sent flag, per-position gift flags and parent order data. The usual path is to
 * store checkin and promo code, then run MarketingActionCalc to store SailPlay's calc response.
 * Gift and discount methods read that stored response to add items and payments, and
 * SendToSailPlay builds the purchase from the same stored data and records whether it succeeded.
 * Most editing methods re-read the order with GetCurrentVersion before opening an edit session, so
 * edits start from the latest state of the order.
 */
using Awesome.Iiko.SailPlayClients;
using Awesome.Iiko.SailPlayClients.Interfaces;
using Awesome.Iiko.SailPlayClients.Models;
using Awesome.Iiko.SailPlayClients.Params;
using Awesome.Iiko.SailPlayClients.ResponceContent;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Serilog;
using SailPlayPlugin.App.Helpers;
using SailPlayPlugin.App.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SailPlayPlugin.App.Extensions
{
    /// <summary>
    /// Stateless helpers: every call reads or writes through PluginContext or an explicit
    /// IOperationService, so repeated calls see whatever the order currently holds.
    /// </summary>
    public static class OrderExtensions
    {
        /// <summary>
        /// External data keys; each Set method writes under one of these and the matching Get
        /// method must read the same key.
        /// </summary>
        private const string CheckinDataKey = "CheckinData";
        private const string MarketingActionCalcDataKey = "MarketingActionCalcData";
        private const string PromocodesDataKey = "PromocodesData";
        private const string SendedKey = "Sended";
        private const string ParentOrderDataKey = "ParentOrderData";
        /// <summary>
        /// Composite format for per-position gift flags, filled with the position's Guid, so each
        /// gift item gets its own key.
        /// </summary>
        private const string PositionAsGiftKey = "PositionAsGift:{0}";
        /// <summary>
        /// Passed as the Verbose parameter of both the calc and the purchase requests.
        /// </summary>
        private const int VerboseDefaultValue = 1;

        #region IOrder methods

        /// <summary>
        /// Gets the current version of the order from the iiko.Front API.
        /// Returns <see langword="null"/> if the order is not created.
        /// </summary>
        /// <param name="order"><see cref="IOrder"/> object.</param>
        /// <returns>Current version of the order.</returns>
        public static IOrder GetCurrentVersion(this IOrder order)
        {
            // A null order is looked up by Guid.Empty instead of throwing here, so the outcome
            // depends on GetOrderById for an unknown id.
            return PluginContext.Operations.GetOrderById(order?.Id ?? Guid.Empty);
        }

        /// <summary>
        /// Sets external data for the order.
        /// </summary>
        /// <typeparam name="T">Type of data being set.</typeparam>
        /// <param name="order"><see cref="IOrder"/> object.</param>
        /// <param name="key">The key for external data to be stored.</param>
        /// <param name="data">External data.</param>
        /// <param name="operationService">Optional <see cref="IOperationService"/> instance. 
        /// If not specified, <see cref="PluginContext.Operations"/> will be used.</param>
        /// <returns>Order with external data set. The returned object is serializable.</returns>
        /// <exception cref="InvalidOperationException"></exception>
        public static IOrder SetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService = null, bool retry = true)
        {
            // Rejected before any lookup, so a null order never reaches the edit session.
            if (order == null)
            {
                throw new InvalidOperationException("Order not found in the system.");
            }

            OrderExternalData<T> dataToSet = null;

            try
            {
                operationService = operationService ?? PluginContext.Operations;
                // The order is re-read so that the external data is attached to its latest state.
                order = order.GetCurrentVersion();
                // Data is wrapped in an envelope, and GetExternalData unwraps the same envelope's
                // Data property, so both sides must use OrderExternalData<T>.
                dataToSet = new OrderExternalData<T> { Data = data };
                // Stored as compact single-line JSON.
                string value = dataToSet.ToJson(Formatting.None);
                var session = operationService.CreateEditSession();
                session.AddOrderExternalData(key, value, true, order);
                // Nothing is written until SubmitChanges succeeds; a failure here falls into one
                // of the catch blocks below.
                session.SubmitChanges(operationService);
                Log.Information("Set external data to order {OrderNum}:{OrderId} key:{Key} data:{@Data}", order.Number, order.Id, key, dataToSet);
                return order;
            }
            catch (EntityAlreadyInUseException)
            {
                // On an edit conflict the write is tried once more through TryEditCurrentOrder,
                // using the service that call hands in as Item2. retry is false on that nested
                // call, so a second conflict is only logged and recursion stops after one level.
                if (retry)
                {
                    // order is reassigned inside the lambda, so the result of the nested call is
                    // returned below.
                    PluginContext.Operations.TryEditCurrentOrder(arg => order = order.SetExternalData(key, data, arg.Item2, false));
                }
                else
                {
                    Log.Information("{ExceptionName}. External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}", nameof(EntityAlreadyInUseException), order.Number, order.Id, key, dataToSet);
                }

                // A conflict is never rethrown: callers get an order back even if the data was not
                // written.
                return order;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the key and envelope and then rethrown, unlike
                // the conflict path.
                Log.Error(ex, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, dataToSet, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gets external data for order.
        /// </summary>
        /// <typeparam name="T">Type of different data.</typeparam>
        /// <param name="order"><see cref="IOrder"/> object.</param>
        /// <param name="key">The key being requested.</param>
        /// <returns>External data for order.</returns>
        public static T GetExternalData<T>(this IOrder order, string key)
        {
            // A missing key yields null here and is handled on the next line.
            string data = PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);

            // Absent data is parsed as an empty JSON object, giving an envelope whose Data is
            // default(T). That is null for reference and nullable types, which is why flags are
            // read as bool?.
            OrderExternalData<T> result = (data ?? "{}").GetObjectFromJson<OrderExternalData<T>>();

            return result.Data;
        }

        /// <summary>
        /// Gets the sum of payments for a SailPlay bonus point type.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <returns>Sum of payments for a SailPlay bonus point type.</returns>
        /// <exception cref="InvalidOperationException"></exception>
        public static int GetSailPlayPointsCount(this IOrder order)
        {
            // The order is fetched again by id, so payments added after the caller's copy was
            // taken are counted.
            order = PluginContext.Operations.TryGetOrderById(order?.Id ?? Guid.Empty);

            if (order == null)
            {
                throw new InvalidOperationException("Order not found in the system.");
            }

            IPaymentType pointsPaymentType = PluginContext.Operations.GetSailPlayPaymentType();

            // The matching payment sums are added as decimals and then cast to int, which
            // truncates toward zero: payments of 100.5 and 50.3 give 150.8, returned as 150.
            return (int)order.Payments.Where(item => item.Type.Id == pointsPaymentType.Id).Sum(item => item.Sum);
        }

        /// <summary>
        /// Gets the sum of payments for a SailPlay discount type.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <returns>Sum of payments for a SailPlay discount type.</returns>
        /// <exception cref="InvalidOperationException"></exception>
        public static decimal GetSailPlayDiscountPointsCount(this IOrder order)
        {
            // Same lookup and null check as GetSailPlayPointsCount.
            order = PluginContext.Operations.TryGetOrderById(order?.Id ?? Guid.Empty);

            if (order == null)
            {
                throw new InvalidOperationException("Order not found in the system.");
            }

            IPaymentType discountPaymentType = PluginContext.Operations.GetSailPlayDiscountPaymentType();

            // Unlike the points count, the discount sum keeps its decimal fraction.
            return order.Payments.Where(item => item.Type.Id == discountPaymentType.Id).Sum(item => item.Sum);
        }

        /// <summary>
        /// Sends the order to SailPlay as a purchase.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <returns>Order object.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static IOrder SendToSailPlay(this IOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // Once the sent flag is true the order is returned without any request, so repeated
            // calls create the purchase at most once per successful send.
            if (order.IsSended())
            {
                return order;
            }

            try
            {
                // Attributes are read before the branch, so both request variants carry the same
                // purchase attributes.
                PurchaseAttributes purchaseAttributes = order.GetOrderAttributes();
                CheckinData checkinData = order.GetCheckinData();
                RestSharp.RestResponse<PurchaseResponceContent> purchaseData = null;
                // With checkin data the purchase is tied to the user's phone and carries the
                // points paid on the order. Without it, an anonymous purchase is sent with a
                // points sum of 0.
                if (checkinData != null)
                {
                    // The promo code is always sent as a one-element array, even when the stored
                    // code is null or empty.
                    purchaseData = PluginContext.PurchaseClient.CreatePurchase(new Dictionary<CreatePurchaseParam, object>
                    {
                        { CreatePurchaseParam.OrderNum, order.GetSailPlayOrderNum() },
                        { CreatePurchaseParam.Promocodes, new[] { order.GetPromocodeData() } },
                        { CreatePurchaseParam.PointsSum, order.GetSailPlayPointsCount() },
                        { CreatePurchaseParam.Cart, order.Items.GetCart() }, 
                        { CreatePurchaseParam.Verbose, VerboseDefaultValue }, 
                        { CreatePurchaseParam.PurchaseAttributes, purchaseAttributes }, 
                    }, new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, checkinData.UserPhone));
                }
                else
                {
                    purchaseData = PluginContext.PurchaseClient.CreatePurchase(new Dictionary<CreatePurchaseParam, object>
                    {
                        { CreatePurchaseParam.OrderNum, order.GetSailPlayOrderNum() },
                        { CreatePurchaseParam.Promocodes, new[] { order.GetPromocodeData() } },
                        { CreatePurchaseParam.PointsSum, 0 },
                        { CreatePurchaseParam.Cart, order.Items.GetCart() },
                        { CreatePurchaseParam.Verbose, VerboseDefaultValue },
                        { CreatePurchaseParam.PurchaseAttributes, purchaseAttributes },
                    });
                }

                // Only a response whose data reports Success sets the flag to true. Any other
                // outcome stores false, so a later call will try again.
                if (purchaseData?.Data?.Status is Awesome.Iiko.SailPlayClients.Enums.ResponceStatus.Success)
                {
                    order.AsSended();
                }
                else
                {
                    // A failed or empty response explicitly stores false rather than leaving the
                    // flag unset.
                    order.AsUnsended();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the sent flag keeps whatever value it had
                // before the call.
                Log.Error(ex, "An error occurred while creating order {OrderNum}:{OrderId} in SailPlay: {ErrorMessage}", order.Number, order.Id, ex.Message);
            }

            return order;
        }

        /// <summary>
        /// Delete a order from SailPlay.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static IOrder DeleteFromSailPlay(this IOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            try
            {
                // The purchase is identified by GetSailPlayOrderNum, the same string
                // SendToSailPlay uses as OrderNum, so both stay in step only while that format
                // stays fixed.
                PluginContext.PurchaseClient.DeletePurchase(order.GetSailPlayOrderNum());
            }
            catch (Exception ex)
            {
                // Failures are logged only and the order is still returned.
                Log.Error(ex, "An error occurred while deleting order {OrderNum}:{OrderId} from SailPlay: {ErrorMessage}", order.Number, order.Id, ex.Message);
            }

            return order;
        }

        /// <summary>
        /// Builds the purchase attributes sent with SendToSailPlay from the order's payments,
        /// service type, times, staff and stored checkin data.
        /// </summary>
        public static PurchaseAttributes GetOrderAttributes(this IOrder order)
        {
            CheckinData checkinData = order.GetCheckinData();

            string notDiscount = null;
            // NotDiscount is the string "true" when SailPlay discount payments total zero or less,
            // and null otherwise. For example, no discount payment gives "true", while a 120
            // discount payment leaves it null.
            if (order.GetSailPlayDiscountPointsCount() <= 0)
            {
                notDiscount = "true";
            }

            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            return new PurchaseAttributes
            {
                PaymentType = order.GetPaymentType(),
                DeliveryType = order.GetDeliveryType(),
                OpenDateTime = order.OpenTime,
                CloseDateTime = order.CloseTime,
                CashierId = order.Cashier?.Id,
                WaiterId = order.Waiter?.Id,
                BeforeTotalPoints = checkinData?.TotalPoints,
                NotDiscount = notDiscount,
            };
        }

        private static string GetDeliveryType(this IOrder order)
        {
            // Orders that are not delivery orders are reported as the Common service type name.
            if (order is not IDeliveryOrder deliveryOrder)
            {
                return nameof(OrderServiceTypes.Common);
            }

            try
            {
                // The name of the delivery order's service type. If reading it throws for any
                // reason, the generic "Delivery" is returned instead.
                return deliveryOrder.OrderType.OrderServiceType.ToString();
            }
            catch (Exception)
            {
                return "Delivery";
            }
        }

        private static string GetPaymentType(this IOrder order)
        {
            try
            {
                IPaymentType discountPaymentType = PluginContext.Operations.GetSailPlayDiscountPaymentType();

                IPaymentType pointsPaymentType = PluginContext.Operations.GetSailPlayPaymentType();

                // SailPlay points and discount payments are excluded, and the rest are grouped by
                // payment kind, so this yields each distinct kind once.
                var paymentTypes = order.Payments
                    .Where(item => item.Type.Id != discountPaymentType.Id)
                    .Where(item => item.Type.Id != pointsPaymentType.Id)
                    .GroupBy(item => item.Type.Kind)
                    .Select(item => item.Key);

                int paymentTypesCount = paymentTypes?.Count() ?? 0;

                // A single kind returns that kind's name: two cash payments still count as one
                // kind. Two or more different kinds, such as cash plus card, give "Combined".
                if (paymentTypesCount == 1)
                {
                    return paymentTypes.First().ToString();
                }
                else if (paymentTypesCount > 1)
                {
                    return "Combined";
                }

                // No payments other than SailPlay ones gives "None", and any error while reading
                // payment types gives "None" too.
                return "None";
            }
            catch (Exception)
            {
                return "None";
            }
        }

        /// <summary>
        /// Sets a checkin data for the order in External Data.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <param name="checkinData">Checkin data.</param>
        /// <param name="operationService">Optional <see cref="IOperationService"/> instance. If not specified, <see cref="PluginContext.Operations"/> will be used.</param>
        /// <returns>Order with external data set. The returned object is serializable.</returns>
        public static IOrder SetCheckinData(this IOrder order, CheckinData checkinData, IOperationService operationService = null)
        {
            try
            {
                operationService = operationService ?? PluginContext.Operations;
                order = order.GetCurrentVersion();
                // A null checkin yields a null client, which removes the order's client below;
                // otherwise the matching iiko guest is found or created.
                IClient iikoClient = checkinData?.TryGetOrCreateIikoGuestFromThis(operationService);

                if (iikoClient == null)
                {
                    operationService.RemoveOrderClient(order);
                }
                else
                {
                    operationService.AddClientToOrder(PluginContext.Credentials, order, iikoClient);
                }
            }
            catch (EntityAlreadyInUseException)
            {
                // On an edit conflict the same client linking is repeated inside
                // TryEditCurrentOrder, using the service it hands in as Item2 and a freshly read
                // order.
                PluginContext.Operations.TryEditCurrentOrder(operationAction =>
                {
                    order = order.GetCurrentVersion();

                    IClient iikoClient = checkinData?.TryGetOrCreateIikoGuestFromThis(operationAction.Item2);

                    if (iikoClient == null)
                    {
                        operationAction.Item2.RemoveOrderClient(order);
                    }
                    else
                    {
                        operationAction.Item2.AddClientToOrder(PluginContext.Credentials, order, iikoClient);
                    }
                });
            }
            catch (Exception ex)
            {
                // Other linking errors are logged and do not stop the method.
                Log.Error(ex, "Failed to link promo code as iikoCard coupon: {ErrorMessage}", ex.Message);
            }

            // The checkin data is written after client linking, whether or not linking succeeded,
            // so the stored data and the order's client can differ.
            return order.SetExternalData(CheckinDataKey, checkinData, operationService);
        }

        public static IOrder ClearCheckinData(this IOrder order, IOperationService operationService = null)
        {
            // Passing null removes the order's client and stores a null checkin, which
            // GetCheckinData then returns as null.
            return order.SetCheckinData(null, operationService);
        }

        /// <summary>
        /// Gets checkin data for the order from External Data.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <returns>Checkin data for order.</returns>
        public static CheckinData GetCheckinData(this IOrder order)
        {
            return order.GetExternalData<CheckinData>(CheckinDataKey);
        }

        /// <summary>
        /// Sets data received in response to the Calc method in SailPlayClient.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <param name="calcData">Calc responce data.</param>
        /// <param name="operationService">Optional <see cref="IOperationService"/> instance. If not specified, <see cref="PluginContext.Operations"/> will be used.</param>
        /// <returns>Order with external data set. The returned object is serializable.</returns>
        public static IOrder SetMarketingActionCalcData(this IOrder order, CalcResponceContent calcData, IOperationService operationService = null)
        {
            // Passing null overwrites the previous result; MarketingActionCalc does this when a
            // calc fails.
            return order.SetExternalData(MarketingActionCalcDataKey, calcData, operationService);
        }

        /// <summary>
        /// Gets data received in response to the Calc method in SailPlayClient.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <returns>Calc responce data.</returns>
        public static CalcResponceContent GetMarketingActionCalcData(this IOrder order)
        {
            // Null when no calc result has been stored or the last calc failed.
            return order.GetExternalData<CalcResponceContent>(MarketingActionCalcDataKey);
        }

        /// <summary>
        /// Sets the promo code for the order in External Data and links it as an iikoCard coupon.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <param name="promocode">Promo code.</param>
        /// <param name="operationService">Optional <see cref="IOperationService"/> instance. If not specified, <see cref="PluginContext.Operations"/> will be used.</param>
        /// <returns>Order with external data set. The returned object is serializable.</returns>
        public static IOrder SetPromocodeData(this IOrder order, string promocode, IOperationService operationService = null)
        {
            try
            {
                // A blank code skips the coupon change and only logs. ClearPromocodeData passes
                // string.Empty, so it reaches this branch and then stores an empty string below.
                if (string.IsNullOrWhiteSpace(promocode))
                {
                    Log.Information("Empty promo code was not added as an IikoCard coupon");
                }
                else
                {
                    operationService = operationService ?? PluginContext.Operations;
                    order = order.GetCurrentVersion();
                    var session = operationService.CreateEditSession();
                    // The code is applied to the order as an iikoCard 5 coupon before it is stored
                    // as external data.
                    session.ChangeOrderIikoCard5Coupon(promocode, order);
                    session.SubmitChanges(operationService);
                }
            }
            catch (EntityAlreadyInUseException)
            {
                // On an edit conflict the coupon change is repeated through TryEditCurrentOrder
                // with a freshly read order.
                PluginContext.Operations.TryEditCurrentOrder(operationAction =>
                {
                    order = order.GetCurrentVersion();
                    var session = operationAction.Item2.CreateEditSession();
                    session.ChangeOrderIikoCard5Coupon(promocode, order);
                    session.SubmitChanges(operationAction.Item2);
                });
            }
            catch (Exception ex)
            {
                // Other coupon errors are logged, and the code is still stored below.
                Log.Error(ex, "Failed to link promo code as iikoCard coupon: {ErrorMessage}", ex.Message);
            }

            // The code is stored after the coupon step, whether or not that step succeeded.
            return order.SetExternalData(PromocodesDataKey, promocode, operationService);
        }

        /// <summary>
        /// Clears promo code for the order in External Data.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <param name="operationService">Optional <see cref="IOperationService"/> instance. If not specified, <see cref="PluginContext.Operations"/> will be used.</param>
        /// <returns>Order with external data set. The returned object is serializable.</returns>
        public static IOrder ClearPromocodeData(this IOrder order, IOperationService operationService = null)
        {
            return order.SetPromocodeData(string.Empty, operationService);
        }

        /// <summary>
        /// Gets promo code for the order from External Data.
        /// </summary>
        /// <param name="order">Order object.</param>
        /// <returns>Promo code.</returns>
        public static string GetPromocodeData(this IOrder order)
        {
            // Null when no code was ever stored; an empty string after ClearPromocodeData.
            return order.GetExternalData<string>(PromocodesDataKey);
        }

        public static bool IsSended(this IOrder order)
        {
            // A missing flag reads as null and is treated as not sent.
            return order.GetExternalData<bool?>(SendedKey) ?? false;
        }

        public static IOrder AsSended(this IOrder order, IOperationService operationService = null)
        {
            // Read by SendToSailPlay to skip orders that were already sent.
            return order.SetExternalData(SendedKey, true, operationService);
        }

        public static IOrder AsUnsended(this IOrder order, IOperationService operationService = null)
        {
            return order.SetExternalData(SendedKey, false, operationService);
        }

        public static bool PositionIsGift(this IOrder order, Guid positionId)
        {
            // The key includes the position id, so each order item has its own flag; a missing
            // flag means not a gift.
            return order.GetExternalData<bool?>(string.Format(PositionAsGiftKey, positionId)) ?? false;
        }

        /// <summary>
        /// Sets a gift for an item in the order.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="positionId">Order item id.</param>
        /// <param name="operationService">Optional <see cref="IOperationService"/> instance. If not specified, <see cref="PluginContext.Operations"/> will be used.</param>
        /// <returns></returns>
        public static IOrder SetPositionAsGift(this IOrder order, Guid positionId, IOperationService operationService = null)
        {
            // Written by AddOrderProductGiftItem right after it adds the item with this id.
            return order.SetExternalData(string.Format(PositionAsGiftKey, positionId), true, operationService);
        }

        public static string GetSailPlayOrderNum(this IOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // Order number and id joined by " / ": order 42 gives "42 / " followed by its id. The
            // same string identifies the purchase for both create and delete.
            return $"{order.Number} / {order.Id}";
        }

        public static StornedOrder GetParentOrderData(this IOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // Null when no parent order data was stored under ParentOrderDataKey.
            return order.GetExternalData<StornedOrder>(ParentOrderDataKey);
        }

        #endregion IOrder methods

        #region Gifts methods

        /// <summary>
        /// Adds a SailPlay preference item to the order.
        /// </summary>
        /// <param name="order"><see cref="IOrder"/> object.</param>
        /// <param name="productId">Product guid.</param>
        /// <param name="operationService">Optional <see cref="IOperationService"/> instance. If not specified, <see cref="PluginContext.Operations"/> will be used.</param>
        /// <returns>Order with the added item.</returns>
        public static IOrder AddSailPlayPreferenceProduct(this IOrder order, Guid productId, IOperationService operationService = null)
        {
            try
            {
                // The given service is used for the edit session, but the product lookup and
                // notifications below always go through PluginContext.Operations.
                operationService = operationService ?? PluginContext.Operations;

                var product = PluginContext.Operations.GetProductById(productId);

                // The item goes to the first guest of the order, or to no guest if the order has
                // none.
                var defaultGuest = order.Guests.AsEnumerable().FirstOrDefault();

                var session = operationService.CreateEditSession();

                // No price is passed, unlike AddOrderProductGiftItem, so one unit is added at the
                // product's own price and is not flagged as a gift.
                session.AddOrderProductItem(
                    amount: 1m,
                    product: product,
                    order: order,
                    guest: defaultGuest,
                    productSize: null,
                    course: OrderItemCourse.UndefinedCourse);

                session.SubmitChanges(operationService);

                // On success a localized notice naming the product is shown to the user.
                PluginContext.Operations.AddNotificationMessage(string.Format(CultureHelper.GetCultureString("string_dish_been_added"), product?.Name));
            }
            catch (EntityNotFoundException ex)
            {
                // A missing product is logged as a warning. Every failure path shows the same
                // localized error to the user and then falls through to the reload below.
                Log.Warning("When adding a gift item, no product was found with {ProductId}. Error: {ErrorMessage}", productId, ex.Message);

                PluginContext.Operations.AddErrorMessage(CultureHelper.GetCultureString("string_failed_to_add_position"));
            }
            catch (ConstraintViolationException ex)
            {
                Log.Error(ex, ex.Message);

                PluginContext.Operations.AddErrorMessage(CultureHelper.GetCultureString("string_failed_to_add_position"));
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);

                PluginContext.Operations.AddErrorMessage(CultureHelper.GetCultureString("string_failed_to_add_position"));
            }

            // The order is reloaded from the open order list by id, so the caller gets its latest
            // state. Single throws unless exactly one order matches.
            return PluginContext.Operations.GetOrders(false, false).Single(x => x.Id == order?.Id);
        }

        /// <summary>
        /// Adds the gifts received from SailPlay as a gift item to the order.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="operationService">Optional <see cref="IOperationService"/> instance. If not specified, <see cref="PluginContext.Operations"/> will be used.</param>
        /// <returns>Order object.</returns>
        public static IOrder ProcessingAddingGiftsToOrder(this IOrder order, IOperationService operationService = null)
        {
            try
            {
                // The stored calc response drives which gifts are added; nothing new is requested
                // from SailPlay here.
                CalcResponceContent marketingActionCalcData = order.GetMarketingActionCalcData();

                operationService = operationService ?? PluginContext.Operations;

                // Without a stored calc result the order is returned unchanged.
                if (marketingActionCalcData is null)
                {
                    return order;
                }

                // Each gift product is flattened into one entry per SKU carrying the gift price,
                // and a missing price becomes 0. A gift with two SKUs priced 1 yields two entries,
                // each added as one unit at price 1. Gifts without SKUs add nothing.
                marketingActionCalcData
                    .GetGiftProducts()
                    .SelectMany(item => item?.Skus?.Select(sku => new
                    {
                        Sku = sku,
                        Price = item?.GiftPrice ?? 0,
                    }).AsEnumerable() ?? Enumerable.Empty<object>()).ToList()
                    .ForEach((dynamic item) =>
                    {
                        try
                        {
                            // The SKU value is used as the product id for the lookup.
                            IProduct product = operationService.GetProductById(item.Sku);

                            // order is reassigned after each item, so the next gift is added to
                            // the order returned by the previous call.
                            order = order.AddOrderProductGiftItem(
                                product: product,
                                amount: 1,
                                price: (decimal)item.Price,
                                operationService: operationService);
                        }
                        catch (EntityNotFoundException ex)
                        {
                            // A failure on one SKU is logged and the loop goes on with the rest.
                            Log.Warning("Product with id:{ProductId} not found: {ErrorMessage}", item.Sku, ex.Message);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Product with id:{ProductId} could not be added: {ErrorMessage}", item.Sku, ex.Message);
                        }
                    });
            }
            catch (Exception ex)
            {
                // Failures outside the per-item loop are logged, and the order is returned in
                // whatever state it reached.
                Log.Error(ex, ex.Message);
            }

            return order;
        }

        /// <summary>
        /// Adds a gift product to an existing <see cref="IOrder"/>.
        /// </summary>
        /// <param name="order">Order to which a product is being added. </param>
        /// <param name="product">Product added to the order. </param>
        /// <param name="amount">Quantity. </param>
        /// <param name="price">Product price. </param>
        /// <param name="operationService">service interface.</param>
        /// <returns>Order object.</returns>
        public static IOrder AddOrderProductGiftItem(this IOrder order, IProduct product, decimal amount, decimal? price = null, IOperationService operationService = null)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            if (product == null)
            {
                throw new ArgumentNullException(nameof(product));
            }

            operationService = operationService ?? PluginContext.Operations;

            // A missing price becomes 0, so the gift is added free unless a price is given.
            price = price ?? 0;

            // A fresh id is assigned to the new item so the same id can be flagged as a gift after
            // submission.
            var positionId = Guid.NewGuid();

            // The guest is taken from the caller's copy of the order, before it is re-read on the
            // next line.
            var defaultGuest = order.Guests.AsEnumerable().FirstOrDefault();

            order = order.GetCurrentVersion();

            var session = operationService.CreateEditSession();

            // productPrice overrides the product's normal price for this item.
            session.AddOrderProductItem(
                id: positionId,
                amount: amount,
                product: product,
                order: order,
                guest: defaultGuest,
                productSize: null,
                course: OrderItemCourse.UndefinedCourse,
                productPrice: price);

            session.SubmitChanges(operationService);

            // The gift flag is written only after the item is submitted, so a failed submit throws
            // before any flag is stored.
            order.SetPositionAsGift(positionId, operationService);

            return order;
        }

        #endregion Gifts methods

        #region Discount methods

        /// <summary>
        /// Calculates SailPlay marketing actions for an existing <see cref="IOrder"/> and stores the result.
        /// </summary>
        /// <param name="order">Order for which the calculation is requested. </param>
        /// <param name="operationService">service interface. </param>
        /// <returns>Order object.</returns>
        public static IOrder MarketingActionCalc(this IOrder order, IOperationService operationService = null)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            try
            {
                CheckinData checkinData = order.GetCheckinData();

                // A blank or missing phone is sent as null, which makes the calc anonymous.
                string phone = null;
                if (!string.IsNullOrWhiteSpace(checkinData?.UserPhone))
                {
                    phone = checkinData?.UserPhone;
                }

                // The list holds zero or one promo code: a null or blank stored code gives an
                // empty list, while a stored "ABC" gives one entry.
                List<string> promocodes = new List<string> { order.GetPromocodeData() ?? string.Empty }
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .ToList();

                // Cart, phone and promo codes are all read from the order's current items and
                // stored data.
                RestSharp.RestResponse<CalcResponceContent> calcData = PluginContext.PurchaseClient.Calc(new Dictionary<CalcParam, object>
                {
                    { CalcParam.Phone, phone },
                    { CalcParam.Promocodes, promocodes.ToArray() },
                    { CalcParam.Cart, order.Items.GetCart() },
                    { CalcParam.Verbose, VerboseDefaultValue },
                });

                // The order is re-read after the request, so the result is stored on its latest
                // state.
                order = order.GetCurrentVersion();

                // A successful response replaces the stored calc data. Anything else stores null,
                // which clears the previous result that gifts and discounts read.
                if (calcData?.Data is not null && calcData.Data.Status is Awesome.Iiko.SailPlayClients.Enums.ResponceStatus.Success)
                {
                    order = order.SetMarketingActionCalcData(calcData.Data, operationService);
                }
                else
                {
                    order = order.SetMarketingActionCalcData(null, operationService);
                }

                return order;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                // Errors are logged and rethrown to the caller, unlike most methods here.
                throw;
            }
        }

        /// <summary>
        /// Adds discount payments to an order.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="points">Points.</param>
        /// <param name="operationService">Optional <see cref="IOperationService"/> instance. If not specified, <see cref="PluginContext.Operations"/> will be used.</param>
        /// <returns>Order object.</returns>
        public static IOrder AddSailPlayDiscount(this IOrder order, decimal points = 0, IOperationService operationService = null)
        {
            // A null order is returned as is instead of throwing.
            if (order == null)
            {
                return order;
            }

            try
            {
                CalcResponceContent marketingActionCalcData = order.GetMarketingActionCalcData();

                operationService = operationService ?? PluginContext.Operations;

                // Payments are added only when the stored calc succeeded. With no stored calc the
                // status check throws, and that error is logged by the outer catch.
                if (marketingActionCalcData.Status == Awesome.Iiko.SailPlayClients.Enums.ResponceStatus.Success)
                {
                    // The discount is the sum of original position prices minus the sum of new
                    // prices: positions at 500 and 300 with new prices 450 and 300 give 800 − 750
                    // = 50.
                    decimal oldCartPrice = marketingActionCalcData.Cart.Positions.Select(i => i.Price).Sum();
                    decimal newCartPrice = marketingActionCalcData.Cart.Positions.Select(i => i.NewPrice).Sum();
                    decimal discountAmount = oldCartPrice - newCartPrice;

                    Log.Information("Old SailPlay cart price: {OldPrice}", oldCartPrice);
                    Log.Information("New cart price from SailPlay: {NewPrice}", newCartPrice);
                    Log.Information("Sum of points for substitution in receipt: {Points}", points);
                    Log.Information("Estimated discount amount for substitution in receipt: {Discount}", discountAmount);

                    order = order.GetCurrentVersion();
                    var session = operationService.CreateEditSession();

                    // Points are added as a payment of the SailPlay points type only when a
                    // positive amount is given.
                    if (points > 0)
                    {
                        try
                        {
                            IPaymentType pointsPaymentType = operationService.GetSailPlayPaymentType();
                            // Each payment item gets its own new Guid as custom data.
                            session.AddExternalPaymentItem(points, false, new ExternalPaymentItemAdditionalData { CustomData = Guid.NewGuid().ToString() }, null, pointsPaymentType, order);
                            Log.Information("A bonus type has been added to the order in the amount of: {Points}", points);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Failed to add bonus points: {ErrorMessage}", ex.Message);
                        }
                    }

                    // The discount payment is added only for a positive difference; zero or
                    // negative differences add nothing.
                    if (discountAmount > 0)
                    {
                        try
                        {
                            IPaymentType discountPaymentType = operationService.GetSailPlayDiscountPaymentType();
                            session.AddExternalPaymentItem(discountAmount, false, new ExternalPaymentItemAdditionalData { CustomData = Guid.NewGuid().ToString() }, null, discountPaymentType, order);
                            Log.Information("A discount was added to the order in the amount of: {Discount}", discountAmount);
                        }
                        catch (Exception ex)
                        {
                            // A failure on one payment is logged and does not stop the other
                            // payment from being added.
                            Log.Error(ex, "Failed to add discount: {ErrorMessage}", ex.Message);
                        }
                    }

                    // Both payments go through a single submit, so they are saved together.
                    session.SubmitChanges(operationService);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and the order is returned as last read, possibly without the
                // new payments.
                Log.Error(ex, ex.Message);
            }

            return order;
        }

        #endregion Discount methods
    }
}
