/*
 * Wraps Newtonsoft with its default settings, unlike the SailPlay client's snake_case ones, so
 * property names keep their declared form.
 */
using Newtonsoft.Json;

namespace SailPlayPlugin.App.Helpers
{
    public static class JsonHelper
    {
        public static string ToJson(this object value, Formatting formatting)
        {
            return JsonConvert.SerializeObject(value, formatting);
        }

        public static T GetObjectFromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
