/*
 * Sets the plug-in up when the host constructs it: opens a log file and reads settings.json beside
 * the assembly, fills the plug-in's PluginContext from the host's operations and builds the
 * SailPlay client; Dispose logs the stop and flushes the log.
 */
using Awesome.Iiko.SailPlayClients;
using Resto.Front.Api;
using SailPlayPlugin.App.Helpers;
using Serilog;
using System.IO;

namespace SailPlayPlugin.App
{
    /// <summary>
    /// The plug-in's start: the host creates it after setting its own operations.
    /// </summary>
    public class SailPlayFrontPlugin : IFrontPlugin
    {
        public SailPlayFrontPlugin()
        {
            string folder = Path.GetDirectoryName(typeof(SailPlayFrontPlugin).Assembly.Location);

            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(folder, "SailPlayPlugin.log"))
                .CreateLogger();

            PluginSettings settings = File.ReadAllText(Path.Combine(folder, PluginSettings.FileName)).GetObjectFromJson<PluginSettings>();
            PluginSettings.Current = settings;

            // If the host has not set its PluginContext.Operations before construction,
            // GetCredentials on the next line throws NullReferenceException.
            PluginContext.Operations = Resto.Front.Api.PluginContext.Operations;
            PluginContext.Credentials = PluginContext.Operations.GetCredentials();
            PluginContext.PurchaseClient = new SailPlayClient(settings.BaseAddress, settings.Token, settings.StoreDepartmentId);

            Log.Information("SailPlay plug-in started, SailPlay at {BaseAddress}", settings.BaseAddress);
        }

        public void Dispose()
        {
            Log.Information("SailPlay plug-in stopped");
            Log.CloseAndFlush();
        }
    }
}
