// Stand-in for the SailPlay service: starts the listener on the address given as the argument, by default the
// base address of the plug-in's shipped settings. Not the real service.
using System.Text.Json.Nodes;

string address = args.FirstOrDefault()
    ?? JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")))!["BaseAddress"]!.GetValue<string>();

using var server = new SailPlayStandIn.SailPlayServer(address, Path.Combine(AppContext.BaseDirectory, "promocodes.json"));
Console.WriteLine($"SailPlay stand-in listening on {address}; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
