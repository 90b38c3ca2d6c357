using System.Globalization;
using System.Resources;

namespace SailPlayPlugin.App.Helpers
{
    /// <summary>
    /// The plug-in's strings (Strings.resx) in the current UI culture.
    /// </summary>
    public static class CultureHelper
    {
        private static readonly ResourceManager Strings = new ResourceManager("SailPlayPlugin.App.Helpers.Strings", typeof(CultureHelper).Assembly);

        public static string GetCultureString(string key)
        {
            return Strings.GetString(key, CultureInfo.CurrentUICulture);
        }
    }
}
