/*
 * JSON envelope for a schema handler's result: schema name, a string status code, a message and
 * string data, all written under lower-case property names.
 */
using Newtonsoft.Json;

namespace CefSharp.RequestIntercept.Schema
{
    public class Response
    {
        [JsonProperty("schemaName")]
        public string SchemaName { get; set; }

        [JsonProperty("statusCode")]
        public string StatusCode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        // 一定要宣告這個欄位，serialize的時候不用明確設定為string
        [JsonProperty("data")]
        public string Data { get; set; }

        /// <summary>
        /// Status "0" marks success; Message is null and is still written as null under the default
        /// serializer settings.
        /// </summary>
        public static Response Success(string schemaName, string data)
        {
            return new Response
            {
                SchemaName = schemaName,
                StatusCode = "0",
                Message = null,
                Data = data // 此時 data 已經在外面被序列化過了
            };
        }

        /// <summary>
        /// Any failure code may be passed; it defaults to "-1". Data stays null.
        /// </summary>
        public static Response Fail(string schemaName, string message, string statusCode = "-1")
        {
            return new Response
            {
                SchemaName = schemaName,
                StatusCode = statusCode,
                Message = message
            };
        }

        /// <summary>
        /// For example, Fail("X", "bad") gives schemaName "X", statusCode "-1", message "bad" and
        /// data null.
        /// </summary>
        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
