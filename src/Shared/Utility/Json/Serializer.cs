using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Shared.Utility.Json
{
    /// <summary>
    /// JSON with camelCase names on the wire; reading matches names case-insensitively.
    /// </summary>
    public static class Serializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// ToArray reads without Settings; property names still match regardless of case.
        /// </summary>
        public static T[] ToArray<T>(string json) => JsonConvert.DeserializeObject<T[]>(json);

        /// <summary>
        /// The text null gives null, which callers must allow for.
        /// </summary>
        public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);
    }
}
