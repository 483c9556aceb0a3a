// Stand-in for RestSharp.Serializers.NewtonsoftJson (the served 108.0.3 lacks the
// SerializerConfig.UseNewtonsoftJson() form the service calls). A Newtonsoft IRestSerializer with
// the package's default settings (camelCase names, nulls left out), so the wire format stays.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestSharp.Serializers;

namespace RestSharp.Serializers.NewtonsoftJson
{
    public class JsonNetSerializer : IRestSerializer, ISerializer, IDeserializer
    {
        public static readonly JsonSerializerSettings DefaultSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            DefaultValueHandling = DefaultValueHandling.Include,
            TypeNameHandling = TypeNameHandling.None,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
        };

        private readonly JsonSerializerSettings settings;

        public JsonNetSerializer() : this(DefaultSettings) { }

        public JsonNetSerializer(JsonSerializerSettings settings)
        {
            this.settings = settings;
        }

        public string Serialize(object obj) => obj == null ? null : JsonConvert.SerializeObject(obj, settings);

        public string Serialize(Parameter bodyParameter) => Serialize(bodyParameter.Value);

        public T Deserialize<T>(RestResponse response) => response.Content == null ? default : JsonConvert.DeserializeObject<T>(response.Content, settings);

        public ContentType ContentType { get; set; } = ContentType.Json;

        public ISerializer Serializer => this;
        public IDeserializer Deserializer => this;
        public DataFormat DataFormat => DataFormat.Json;
        public string[] AcceptedContentTypes => ContentType.JsonAccept;
        public SupportsContentType SupportsContentType => contentType => contentType.Value.EndsWith("json", StringComparison.InvariantCultureIgnoreCase);
    }

    public static class SerializerConfigExtensions
    {
        public static SerializerConfig UseNewtonsoftJson(this SerializerConfig config) => config.UseSerializer(() => new JsonNetSerializer());
    }
}
