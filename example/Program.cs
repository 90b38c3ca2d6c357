// Does the host's part with the stand-in host: starts the plug-in as the host does and takes one order through
// check-in (phone: first argument), promo code (second), SailPlay calculation, gifts, points (third), a cash
// payment for the rest, closing and sending to SailPlay. Start the SailPlay stand-in first.
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using SailPlayPlugin.App;
using SailPlayPlugin.App.Extensions;
using SailPlayPlugin.App.Helpers;
using SailPlayPlugin.App.Models;
using System.Globalization;

var host = new FrontHost();
// StartPlugin sets the host's operations before the plug-in's constructor runs, and that
// constructor reads settings.json into PluginSettings.Current, so the settings can only be read
// after this line; disposing at the end flushes the plug-in's log.
using var plugin = host.StartPlugin<SailPlayFrontPlugin>();
var settings = PluginSettings.Current;
var pizza = new Product { Name = "Pizza", Price = 500 };
var salad = new Product { Name = "Salad", Price = 150 };
// Dessert and coffee get fixed ids so they can be found by id from run to run; pizza and salad get
// a new id each run.
host.Products.AddRange(new[]
{
    pizza,
    salad,
    new Product { Id = Guid.Parse("00000000-0000-4000-8000-0000000000d1"), Name = "Dessert", Price = 200 },
    new Product { Id = Guid.Parse("00000000-0000-4000-8000-0000000000c1"), Name = "Coffee", Price = 120 },
});
var cash = new PaymentType { Name = "Cash", Kind = PaymentTypeKind.Cash };
// The points and discount types must carry the ids from the settings, because the plug-in finds
// them with First by those ids, which throws when none matches.
host.PaymentTypes.AddRange(new[]
{
    cash,
    new PaymentType { Name = "Card", Kind = PaymentTypeKind.Card },
    new PaymentType { Id = settings.PointsPaymentTypeId, Name = "SailPlay points", Kind = PaymentTypeKind.External },
    new PaymentType { Id = settings.DiscountPaymentTypeId, Name = "SailPlay discount", Kind = PaymentTypeKind.External },
});
var cashier = new User { Name = "Cashier" };
// The order is not made the host's CurrentOrder, so the host's Edit lets the plug-in change it
// through an edit session.
var order = new Order
{
    Number = 1,
    Cashier = cashier,
    Waiter = cashier,
    Guests = { new Guest { Name = "Guest 1" } },
    Items = { new OrderItem { Product = pizza, Amount = 1, Price = 500 }, new OrderItem { Product = salad, Amount = 2, Price = 150 } },
};
host.Orders.Add(order);

IOrder current = order;
if (args.Length > 0)
{
    current = current.SetCheckinData(new CheckinData { UserPhone = args[0] });
}

current = current.SetPromocodeData(args.Length > 1 ? args[1] : null);
current = current.MarketingActionCalc();
current = current.ProcessingAddingGiftsToOrder();
// Points default to 0; the argument is parsed with the invariant culture, so a decimal point is
// written as ".", e.g. "12.5".
current = current.AddSailPlayDiscount(args.Length > 2 ? decimal.Parse(args[2], CultureInfo.InvariantCulture) : 0);

// Cash pays what is left: price times amount over all items, including any the plug-in added,
// minus earlier payments, e.g. 500 + 2 × 150 = 800 with no points or gifts; order is the host's
// own object, so submitted changes show here.
order.Payments.Add(new PaymentItem { Type = cash, Sum = order.Items.Sum(item => item.Price * item.Amount) - order.Payments.Sum(item => item.Sum) });
order.CloseTime = DateTime.Now;
current = current.SendToSailPlay();

Console.WriteLine($"Order {current.GetSailPlayOrderNum()}");
foreach (var item in current.Items)
{
    Console.WriteLine($"  {item.Product.Name} x{item.Amount} = {item.Price * item.Amount}{(current.PositionIsGift(item.Id) ? " (gift)" : "")}");
}

foreach (var payment in current.Payments)
{
    // The cast to the host's PaymentType is needed because IPaymentType has no Name.
    Console.WriteLine($"  paid {payment.Sum} by {((PaymentType)payment.Type).Name}");
}

Console.WriteLine($"Attributes: {current.GetOrderAttributes().ToJson(Formatting.None)}");
Console.WriteLine($"Sent to SailPlay: {current.IsSended()}");
host.Notifications.Concat(host.Errors).ToList().ForEach(message => Console.WriteLine($"Host: {message}"));
