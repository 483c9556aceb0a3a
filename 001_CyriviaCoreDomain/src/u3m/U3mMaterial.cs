using System.Collections.Generic;
using Newtonsoft.Json;

namespace u3m
{
    /// <summary>
    /// Root of a U3M material file: schema version, the material and vendor data under "custom".
    /// </summary>
    public class U3mMaterial
    {
        [JsonProperty("schema")]
        public Schema Schema { get; set; } = Schema.The10;

        [JsonProperty("material")]
        public Material Material { get; set; }

        /// <summary>
        /// Vendor data by vendor name, such as "Browzwear"; values read from JSON are JObjects.
        /// </summary>
        [JsonProperty("custom")]
        public Dictionary<string, object> Custom { get; set; }

        public static U3mMaterial FromJson(string json) => JsonConvert.DeserializeObject<U3mMaterial>(json, Converter.Settings);
    }

    public class Material
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("front")]
        public Visualisation Front { get; set; }

        [JsonProperty("back")]
        public Visualisation Back { get; set; }
    }

    /// <summary>
    /// Vendor entry of "custom" that names the material's preview image.
    /// </summary>
    public class CustomPreview<T>
    {
        public CustomPreview(T preview)
        {
            Preview = preview;
        }

        [JsonProperty("preview")]
        public T Preview { get; set; }
    }
}
