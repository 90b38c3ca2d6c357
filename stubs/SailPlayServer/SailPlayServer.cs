// Stand-in for the SailPlay service: an HttpListener on loopback answering the three API v2 calls the plug-in's
// client makes, with purchases kept in memory and promo codes read from promocodes.json. Not the real service.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace SailPlayStandIn;

public record Purchase(string Phone, decimal Points, JsonNode Cart, JsonNode Promocodes, JsonNode Attributes);

public sealed class SailPlayServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly JsonArray promocodes;

    public SailPlayServer(string prefix, string promocodesFile)
    {
        promocodes = JsonNode.Parse(File.ReadAllText(promocodesFile))!.AsArray();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(Listen);
    }

    /// <summary>Purchases by order_num.</summary>
    public Dictionary<string, Purchase> Purchases { get; } = new();

    public void Dispose() => listener.Close();

    private async Task Listen()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream);
            // The form's token and store_department_id are never looked at, so any values pass;
            // the real SailPlay service refuses a call whose token is wrong.
            NameValueCollection form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            string path = context.Request.Url!.AbsolutePath;
            JsonObject answer;
            try
            {
                answer = path.EndsWith("/purchases/new/") ? NewPurchase(form)
                    : path.EndsWith("/purchases/delete/") ? DeletePurchase(form)
                    : path.EndsWith("/marketing-actions/calc/") ? Calc(form)
                    : Error($"unknown method {path}");
            }
            catch (Exception ex)
            {
                answer = Error(ex.Message);
            }

            string json = answer.ToJsonString();
            Console.WriteLine($"{path} user_phone={form["user_phone"]} order_num={form["order_num"]} points={form["points"]} -> {json}");
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }

    private JsonObject NewPurchase(NameValueCollection form)
    {
        string orderNum = form["order_num"] ?? throw new ArgumentException("order_num is required");
        var purchase = new Purchase(
            form["user_phone"],
            decimal.Parse(form["points"] ?? "0", CultureInfo.InvariantCulture),
            JsonNode.Parse(form["cart"] ?? "{}"),
            JsonNode.Parse(form["promocodes"] ?? "[]"),
            JsonNode.Parse(form["attrs"] ?? "{}"));

        return Purchases.TryAdd(orderNum, purchase) ? Ok() : Error($"purchase {orderNum} already exists");
    }

    private JsonObject DeletePurchase(NameValueCollection form)
    {
        string orderNum = form["order_num"] ?? throw new ArgumentException("order_num is required");
        return Purchases.Remove(orderNum) ? Ok() : Error($"purchase {orderNum} not found");
    }

    private JsonObject Calc(NameValueCollection form)
    {
        JsonObject cart = JsonNode.Parse(form["cart"] ?? "{}")!.AsObject();
        if (cart.Count == 0)
        {
            return Error("cart is empty");
        }

        var requested = JsonNode.Parse(form["promocodes"] ?? "[]")!.AsArray().Select(code => code?.GetValue<string>()).ToList();
        var codes = promocodes.Where(code => requested.Contains(code!["code"]!.GetValue<string>())).ToList();

        var positions = cart.Select(line =>
        {
            decimal price = line.Value!["price"]!.GetValue<decimal>();
            // Each requested code found in promocodes.json cuts the line by its percent in turn,
            // e.g. 10 and 20 turn 300 into 216; the real service applies the marketing actions set
            // up in the SailPlay account instead.
            decimal newPrice = codes.Aggregate(price, (sum, code) => sum * (100 - code!["percent"]!.GetValue<decimal>()) / 100);
            return (JsonNode)new JsonObject
            {
                ["num"] = int.Parse(line.Key),
                ["sku"] = line.Value["sku"]!.GetValue<string>(),
                ["quantity"] = line.Value["quantity"]!.GetValue<decimal>(),
                ["price"] = price,
                ["new_price"] = Math.Round(newPrice, 2),
            };
        });

        return new JsonObject
        {
            ["status"] = "ok",
            ["cart"] = new JsonObject { ["positions"] = new JsonArray(positions.ToArray()) },
            ["gifts"] = new JsonArray(codes.SelectMany(code => code!["gifts"]!.AsArray()).Select(gift => gift!.DeepClone()).ToArray()),
        };
    }

    private static JsonObject Ok() => new() { ["status"] = "ok" };

    private static JsonObject Error(string message) => new() { ["status"] = "error", ["message"] = message };
}
