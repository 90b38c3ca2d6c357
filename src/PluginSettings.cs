using System;

namespace SailPlayPlugin.App
{
    /// <summary>
    /// The plug-in's settings, read from settings.json beside the plug-in.
    /// </summary>
    public class PluginSettings
    {
        public const string FileName = "settings.json";

        public static PluginSettings Current { get; set; }

        public string BaseAddress { get; set; }

        public string Token { get; set; }

        public string StoreDepartmentId { get; set; }

        public Guid PointsPaymentTypeId { get; set; }

        public Guid DiscountPaymentTypeId { get; set; }
    }
}
