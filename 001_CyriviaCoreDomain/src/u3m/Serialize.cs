using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace u3m
{
    public static class Serialize
    {
        public static string ToJson(U3mMaterial self) => JsonConvert.SerializeObject(self, Converter.Settings);

        /// <summary>
        /// Serialises the material with every texture image path replaced by what pathRewriter
        /// returns for it; the material itself is left unchanged.
        /// </summary>
        public static string ToJson(U3mMaterial self, Func<string, string> pathRewriter)
        {
            var json = JObject.FromObject(self, JsonSerializer.Create(Converter.Settings));
            foreach (var path in json.SelectTokens("$..image.path"))
                if (path is JValue value && value.Type == JTokenType.String)
                    value.Value = pathRewriter(value.ToString());
            return json.ToString(Converter.Settings.Formatting);
        }
    }

    internal static class Converter
    {
        /// <summary>
        /// U3M names: snake_case enum values ("mirror_x", "multiply"), schema "1.0", no null fields.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter(new SnakeCaseNamingStrategy()) }
        };
    }
}
