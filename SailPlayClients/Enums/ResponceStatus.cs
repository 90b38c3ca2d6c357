using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Awesome.Iiko.SailPlayClients.Enums
{
    /// <summary>The "status" of every SailPlay answer; an answer without one reads as an error.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResponceStatus
    {
        [EnumMember(Value = "error")]
        Error,

        [EnumMember(Value = "ok")]
        Success,
    }
}
