/*
 * Exercises the order extension methods of the SailPlay front plugin against an in-process host
 * and an in-process SailPlay server. Each test gets a fresh host, a started plugin and one order
 * with two dishes, so state only carries over through the static server and the plugin's static
 * context. The tests follow data in one direction: checkin and promocode are stored on the order,
 * the calculation asks SailPlay for new prices and gifts, and gifts, discount payments and the
 * sent purchase are built from that stored answer.
 */
using Awesome.Iiko.SailPlayClients.Enums;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using SailPlayPlugin.App;
using SailPlayPlugin.App.Extensions;
using SailPlayPlugin.App.Helpers;
using SailPlayPlugin.App.Models;
using SailPlayStandIn;
using System;
using System.IO;
using System.Linq;
using Xunit;
using Context = SailPlayPlugin.App.PluginContext;

// The plug-in's context is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SailPlayPlugin.Tests
{
    public sealed class OrderExtensionsTests : IDisposable
    {
        /// <summary>
        /// Used both to register the guest and to match it on checkin, so checkin tests find or
        /// create the client by this value.
        /// </summary>
        private const string Phone = "79990001122";
        private static readonly Guid DessertId = Guid.Parse("00000000-0000-4000-8000-0000000000d1");
        private static readonly Guid CoffeeId = Guid.Parse("00000000-0000-4000-8000-0000000000c1");

        // The SailPlay stand-in in process, at the address of the shipped settings.
        private static readonly SailPlayServer Server = new(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, PluginSettings.FileName)).GetObjectFromJson<PluginSettings>().BaseAddress,
            Path.Combine(AppContext.BaseDirectory, "promocodes.json"));

        private readonly FrontHost host = new();
        private readonly SailPlayFrontPlugin plugin;
        private readonly PaymentType cash = new() { Kind = PaymentTypeKind.Cash };
        private readonly PaymentType card = new() { Kind = PaymentTypeKind.Card };
        /// <summary>
        /// Built only after the plugin starts, because their ids come from PluginSettings.Current.
        /// </summary>
        private readonly PaymentType points;
        private readonly PaymentType discount;
        private readonly Order order;

        /// <summary>
        /// The order totals 800: one pizza at 500 plus two salads at 150 each (300).
        /// </summary>
        public OrderExtensionsTests()
        {
            // Reading the static field makes sure the server exists before the plugin starts,
            // since without a static constructor its initializer may run only on first access.
            _ = Server;
            plugin = host.StartPlugin<SailPlayFrontPlugin>();
            points = new PaymentType { Id = PluginSettings.Current.PointsPaymentTypeId, Kind = PaymentTypeKind.External };
            discount = new PaymentType { Id = PluginSettings.Current.DiscountPaymentTypeId, Kind = PaymentTypeKind.External };
            host.PaymentTypes.AddRange(new[] { cash, card, points, discount });
            var pizza = new Product { Name = "Pizza", Price = 500 };
            var salad = new Product { Name = "Salad", Price = 150 };
            // Dessert and Coffee have no price here; they are the products the calculation names
            // as gifts, looked up by id.
            host.Products.AddRange(new[] { pizza, salad, new Product { Id = DessertId, Name = "Dessert" }, new Product { Id = CoffeeId, Name = "Coffee" } });
            order = new Order
            {
                Number = 7,
                Cashier = new User(),
                Waiter = new User(),
                Guests = { new Guest(), new Guest() },
                Items = { new OrderItem { Product = pizza, Amount = 1, Price = 500 }, new OrderItem { Product = salad, Amount = 2, Price = 150 } },
            };
            host.Orders.Add(order);
        }

        /// <summary>
        /// Runs after every test, including one that has already disposed the plugin itself.
        /// </summary>
        public void Dispose() => plugin.Dispose();

        [Fact]
        public void Start_FillsContextFromHostAndSettings_AndOrderCallsReachThem()
        {
            Assert.Same(host, Context.Operations);

            // No client with this phone exists yet, so the checkin must create one in the host,
            // which the Single call below checks.
            order.SetCheckinData(new CheckinData { UserPhone = Phone }).MarketingActionCalc();

            Assert.Same(host.Clients.Single(), order.Client);
            Assert.Equal(ResponceStatus.Success, order.GetMarketingActionCalcData().Status);
            plugin.Dispose();
            // The log file is read only after dispose, and the order's id is expected among its
            // entries.
            Assert.Contains(order.Id.ToString(), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SailPlayPlugin.log")));
        }

        [Fact]
        public void ExternalData_RoundTrips_AndMissingKeyReadsDefault()
        {
            order.SetExternalData("Key", 42);

            Assert.Equal(42, order.GetExternalData<int>("Key"));
            // A missing key yields the type's default: 0 for int and null for string.
            Assert.Equal(0, order.GetExternalData<int>("Missing"));
            Assert.Null(order.GetExternalData<string>("Missing"));
        }

        [Fact]
        public void Checkin_AttachesTheGuestWithThePhone_AndClearDetachesIt()
        {
            var guest = new Client { Phone = Phone };
            host.Clients.Add(guest);

            order.SetCheckinData(new CheckinData { UserPhone = Phone, TotalPoints = 120 });

            Assert.Same(guest, order.Client);
            // An existing client with the same phone is reused, so no second client is added.
            Assert.Single(host.Clients);
            Assert.Equal(120, order.GetCheckinData().TotalPoints);

            order.ClearCheckinData();

            Assert.Null(order.Client);
            Assert.Null(order.GetCheckinData());
        }

        [Fact]
        public void Promocode_IsSetAsCoupon_AndBlankIsStoredButNotSet()
        {
            order.SetPromocodeData("WELCOME10");

            Assert.Equal(("WELCOME10", "WELCOME10"), (order.Coupon, order.GetPromocodeData()));

            order.ClearPromocodeData();

            // Clearing empties the stored promocode but leaves the order's Coupon as it was.
            Assert.Equal(("WELCOME10", ""), (order.Coupon, order.GetPromocodeData()));
        }

        [Fact]
        public void MarketingActionCalc_StoresSailPlayAnswer()
        {
            order.SetPromocodeData("WELCOME10").MarketingActionCalc();

            var calc = order.GetMarketingActionCalcData();
            // Positions are per line, so the salad line shows 2 × 150 = 300.
            Assert.Equal(new[] { 500m, 300m }, calc.Cart.Positions.Select(item => item.Price));
            // 450 and 270 are nine tenths of 500 and 300, giving a calculated total of 720.
            Assert.Equal(new[] { 450m, 270m }, calc.Cart.Positions.Select(item => item.NewPrice));
            // A single gift entry lists two candidate SKUs, and both are later added to the order.
            Assert.Equal(new[] { DessertId, CoffeeId }, calc.GetGiftProducts().Single().Skus);
        }

        [Fact]
        public void Gifts_AreAddedAtGiftPrice_AndFlagged()
        {
            order.SetPromocodeData("WELCOME10").MarketingActionCalc().ProcessingAddingGiftsToOrder();

            // Skipping two leaves only what was added after the pizza and salad.
            var gifts = order.Items.Skip(2).ToList();
            Assert.Equal(new[] { DessertId, CoffeeId }, gifts.Select(item => item.Product.Id));
            // Each gift is priced at 1, and only gift positions are flagged.
            Assert.All(gifts, gift => Assert.True(gift.Price == 1 && order.PositionIsGift(gift.Id)));
            Assert.False(order.PositionIsGift(order.Items[0].Id));
        }

        [Fact]
        public void UnknownGiftSku_IsSkipped_AndTheOtherGiftsAdded()
        {
            // With Dessert missing from the host, its SKU cannot be resolved and only Coffee is
            // added.
            host.Products.RemoveAll(product => product.Id == DessertId);

            order.SetPromocodeData("WELCOME10").MarketingActionCalc().ProcessingAddingGiftsToOrder();

            Assert.Equal(CoffeeId, order.Items.Skip(2).Single().Product.Id);
        }

        [Fact]
        public void PreferenceProduct_AddsOneUnitToTheFirstGuest_AndNotifies()
        {
            order.AddSailPlayPreferenceProduct(DessertId);

            // The new position is the last item, amount 1, tied to the first guest.
            var item = (OrderItem)order.Items.Last();
            Assert.Equal((DessertId, 1m), (item.Product.Id, item.Amount));
            Assert.Same(order.Guests[0], item.Guest);
            Assert.Equal("Dish \"Dessert\" has been added to the order", host.Notifications.Single());
        }

        [Fact]
        public void UnknownPreferenceProduct_GivesTheErrorMessage()
        {
            order.AddSailPlayPreferenceProduct(Guid.NewGuid());

            // The item count stays at the original two when the product id is unknown.
            Assert.Equal(2, order.Items.Count);
            Assert.Equal("Failed to add the position to the order", host.Errors.Single());
        }

        [Fact]
        public void Discount_AddsPointsAndDiscountPayments()
        {
            order.SetPromocodeData("WELCOME10").MarketingActionCalc().AddSailPlayDiscount(50);

            // Two payments: one for the 50 points and one for the discount.
            Assert.Equal(2, order.Payments.Count);
            Assert.Equal(50, order.GetSailPlayPointsCount());
            // 80 matches the drop from 800 to the calculated 720.
            Assert.Equal(80m, order.GetSailPlayDiscountPointsCount());
        }

        [Fact]
        public void FailedCalc_StoresNull_ThenGiftsAndDiscountLeaveTheOrderAsItWas()
        {
            order.SetPromocodeData("WELCOME10").MarketingActionCalc();
            // With no items the next calculation fails; its stored result becomes null and
            // replaces the earlier successful answer.
            order.Items.Clear();

            order.MarketingActionCalc().ProcessingAddingGiftsToOrder().AddSailPlayDiscount(50);

            Assert.Null(order.GetMarketingActionCalcData());
            // Without a calculation, adding gifts and the discount leaves items and payments
            // untouched.
            Assert.Empty(order.Items);
            Assert.Empty(order.Payments);
        }

        [Fact]
        public void OrderAttributes_DescribeTheOrder()
        {
            order.SetCheckinData(new CheckinData { UserPhone = Phone, TotalPoints = 120 });
            order.Payments.Add(new PaymentItem { Type = cash, Sum = 800 });
            order.CloseTime = DateTime.Now;

            var attributes = order.GetOrderAttributes();

            // With a single cash payment the kind is Cash and NotDiscount is the string "true";
            // BeforeTotalPoints comes from the checkin's 120.
            Assert.Equal(("Cash", "Common", "true", 120m), (attributes.PaymentType, attributes.DeliveryType, attributes.NotDiscount, attributes.BeforeTotalPoints));
            Assert.Equal((order.OpenTime, order.CloseTime, order.Cashier.Id, order.Waiter.Id), (attributes.OpenDateTime, attributes.CloseDateTime, attributes.CashierId.Value, attributes.WaiterId.Value));
        }

        [Fact]
        public void PaymentKind_IsOneKindOrCombinedOrNone_LeavingLoyaltyPaymentsOut()
        {
            order.Payments.Add(new PaymentItem { Type = discount, Sum = 80 });
            order.Payments.Add(new PaymentItem { Type = points, Sum = 20 });

            // The points and discount payment types are not counted, so with only those the kind
            // is None and NotDiscount is null.
            Assert.Equal(("None", null), (order.GetOrderAttributes().PaymentType, order.GetOrderAttributes().NotDiscount));

            order.Payments.Add(new PaymentItem { Type = cash, Sum = 100 });
            order.Payments.Add(new PaymentItem { Type = cash, Sum = 50 });
            // Two cash payments still count as one kind.
            Assert.Equal("Cash", order.GetOrderAttributes().PaymentType);

            order.Payments.Add(new PaymentItem { Type = card, Sum = 50 });
            // Adding a card payment mixes kinds, giving Combined.
            Assert.Equal("Combined", order.GetOrderAttributes().PaymentType);
        }

        [Fact]
        public void DeliveryType_IsTheServiceType_OrDeliveryWhenItCannotBeRead()
        {
            var delivery = new DeliveryOrder { OrderType = new OrderType { OrderServiceType = OrderServiceTypes.DeliveryByCourier } };
            host.Orders.Add(delivery);

            Assert.Equal("DeliveryByCourier", delivery.GetOrderAttributes().DeliveryType);

            delivery.OrderType = null;
            // With no order type to read, a delivery order falls back to Delivery.
            Assert.Equal("Delivery", delivery.GetOrderAttributes().DeliveryType);
        }

        [Fact]
        public void Send_CreatesThePurchaseWithPhoneAndPoints_AndMarksTheOrderSent()
        {
            order.SetCheckinData(new CheckinData { UserPhone = Phone });
            order.Payments.Add(new PaymentItem { Type = points, Sum = 30 });

            order.SendToSailPlay();

            // The purchase is looked up by the order number built as in
            // SentFlag_AndPurchaseNumber.
            var purchase = Server.Purchases[order.GetSailPlayOrderNum()];
            Assert.Equal((Phone, 30m), (purchase.Phone, purchase.Points));
            // Cart keys are strings counted from one, so "2" is the second item, the salad, and
            // its sku is the product id.
            Assert.Equal(order.Items[1].Product.Id.ToString(), (string)purchase.Cart["2"]["sku"]);
            Assert.Equal("Common", (string)purchase.Attributes["delivery_type"]);
            Assert.True(order.IsSended());
        }

        [Fact]
        public void SendWithoutCheckin_IsAnonymousWithZeroPoints()
        {
            order.Payments.Add(new PaymentItem { Type = points, Sum = 30 });

            order.SendToSailPlay();

            var purchase = Server.Purchases[order.GetSailPlayOrderNum()];
            // Without a checkin the purchase has no phone, and the 30 points paid are sent as 0.
            Assert.Equal((null, 0m), (purchase.Phone, purchase.Points));
        }

        [Fact]
        public void RefusedPurchase_LeavesTheOrderUnsent_AndASentOrderIsNotSentTwice()
        {
            string orderNum = order.GetSailPlayOrderNum();
            // A purchase already stored under this number makes the server refuse the new one.
            Server.Purchases.Add(orderNum, new Purchase(null, 0, null, null, null));

            order.SendToSailPlay();

            // After a refusal the flag is stored as false rather than left unset.
            Assert.False(order.GetExternalData<bool?>("Sended"));

            Server.Purchases.Remove(orderNum);
            order.SendToSailPlay();
            // Removing the purchase again shows whether a second send reaches the server; a sent
            // order must not be resent, so the key stays absent.
            Server.Purchases.Remove(orderNum);
            order.SendToSailPlay();

            Assert.True(order.IsSended());
            Assert.False(Server.Purchases.ContainsKey(orderNum));
        }

        [Fact]
        public void Delete_RemovesThePurchaseFromSailPlay()
        {
            order.SendToSailPlay().DeleteFromSailPlay();

            Assert.False(Server.Purchases.ContainsKey(order.GetSailPlayOrderNum()));
        }

        [Fact]
        public void SentFlag_AndPurchaseNumber()
        {
            Assert.False(order.IsSended());
            Assert.True(order.AsSended().IsSended());
            Assert.False(order.AsUnsended().IsSended());
            // Built from the order number and the order id, joined by " / ".
            Assert.Equal($"7 / {order.Id}", order.GetSailPlayOrderNum());
        }

        [Fact]
        public void ParentOrder_IsReadFromItsKey()
        {
            var id = Guid.NewGuid();
            // The parent is read back from this key as the same StornedOrder values.
            order.SetExternalData("ParentOrderData", new StornedOrder { Id = id, Number = 3 });

            var parent = order.GetParentOrderData();

            Assert.Equal((id, 3), (parent.Id, parent.Number));
        }

        [Fact]
        public void OrderHeldOpenOnTheScreen_StillGetsExternalDataCheckinAndPromocode()
        {
            // The order is made the host's current order, as if open on the screen, and the
            // extension calls must still apply to it.
            host.CurrentOrder = order;

            order.SetExternalData("Key", "value").SetCheckinData(new CheckinData { UserPhone = Phone }).SetPromocodeData("WELCOME10");

            Assert.Equal("value", order.GetExternalData<string>("Key"));
            Assert.Same(host.Clients.Single(), order.Client);
            Assert.Equal(Phone, order.GetCheckinData().UserPhone);
            Assert.Equal(("WELCOME10", "WELCOME10"), (order.Coupon, order.GetPromocodeData()));
        }
    }
}
