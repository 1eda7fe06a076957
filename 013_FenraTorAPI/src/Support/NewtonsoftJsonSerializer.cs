/*
 * Lets RestSharp serialise request bodies and deserialise responses through Json.NET with
 * camelCase property names. Serialize writes with the invariant culture, and Deserialize reads the
 * response body only for 2xx statuses.
 */
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;

namespace FenraTor.API.Support
{
    public class NewtonsoftJsonSerializer : ISerializer, IDeserializer
    {
        private readonly JsonSerializer _serializer;

        /// <summary>
        /// Each access builds a new instance around a fresh JsonSerializer.
        /// </summary>
        public static NewtonsoftJsonSerializer Default => new(new JsonSerializer());

        public NewtonsoftJsonSerializer(JsonSerializer serializer)
        {
            _serializer = serializer;
            // Replaces any contract resolver already set on the supplied serializer, which is
            // changed in place.
            _serializer.ContractResolver = new CamelCasePropertyNamesContractResolver();
        }

        public string Serialize(object obj)
        {
            using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            using (var jsonTextWriter = new JsonTextWriter(stringWriter))
            {
                _serializer.Serialize(jsonTextWriter, obj);
                return stringWriter.ToString();
            }
        }

        public T? Deserialize<T>(IRestResponse response)
        {
            var responseCode = (int) response.StatusCode;
            // Non-2xx responses give default(T), which is null for reference types, without
            // reading the body.
            if (responseCode is < 200 or >= 300)
                return default;

            using var stringReader = new StringReader(response.Content);
            using var jsonTextReader = new JsonTextReader(stringReader);

            return _serializer.Deserialize<T>(jsonTextReader);
        }

        public string DateFormat
        {
            // Fixed value; assignments are ignored, as they are for ContentType.
            get => "yyyy-MM-dd";
            set { }
        }

        public string Namespace { get; set; }
        public string RootElement { get; set; }
        public string ContentType { get => "application/json"; set { } }
    }
}
