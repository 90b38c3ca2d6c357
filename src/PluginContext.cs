using Awesome.Iiko.SailPlayClients.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;

namespace SailPlayPlugin.App
{
    /// <summary>
    /// What the plug-in works with, filled by <see cref="SailPlayFrontPlugin"/> when the host starts it.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }

        public static ICredentials Credentials { get; set; }

        public static IPurchaseClient PurchaseClient { get; set; }
    }
}
