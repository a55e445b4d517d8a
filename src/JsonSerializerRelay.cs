/*
 * Thin static helpers around Newtonsoft.Json's JsonConvert with default settings: object to JSON
 * text, JSON text to a typed object, and object to UTF-8 JSON bytes.
 */
using Newtonsoft.Json;
using System.Text;

namespace WebsocketConnection
{
    static class JsonSerializerRelay
    {
        public static string ToJSON(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T DeserializeJSon<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// The JSON text as UTF-8 bytes, for datagrams.
        /// </summary>
        public static byte[] ToJSONbin<T>(T value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }
    }
}
