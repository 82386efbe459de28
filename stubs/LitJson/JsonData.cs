// Stand-in for LitJson (JsonMapper, JsonData): JSON read through Newtonsoft.Json.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LitJson
{
    public static class JsonMapper
    {
        public static T ToObject<T>(string json)
        {
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, Converters = { new JsonDataConverter() } };
            return JsonConvert.DeserializeObject<T>(json, settings);
        }

        class JsonDataConverter : JsonConverter<JsonData>
        {
            public override JsonData ReadJson(JsonReader reader, System.Type objectType, JsonData existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                return JsonData.wrap(JToken.Load(reader));
            }

            public override void WriteJson(JsonWriter writer, JsonData value, JsonSerializer serializer)
            {
                throw new System.NotSupportedException();
            }
        }
    }

    public class JsonData
    {
        readonly JToken m_token;

        JsonData(JToken token) { m_token = token; }

        internal static JsonData wrap(JToken token) => token == null || token.Type == JTokenType.Null ? null : new JsonData(token);

        /// <summary>
        /// A missing key or a JSON null gives null here; LitJson throws KeyNotFoundException for a
        /// missing key.
        /// </summary>
        public JsonData this[string key] => wrap(((JObject)m_token)[key]);

        public ICollection<string> Keys => ((JObject)m_token).Properties().Select(p => p.Name).ToList();

        public override string ToString() => m_token is JValue value ? System.Convert.ToString(value.Value) : m_token.ToString(Formatting.None);
    }
}
