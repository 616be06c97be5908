/*
 * Re-indents a JSON string by parsing it into Newtonsoft objects and writing them back out with
 * four-space indentation.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.IO;

namespace CefSharp.RequestIntercept.Util
{
    public class JsonUtil
    {
        public static string FormatJsonString(string jsonStr)
        {
            // Null yields an empty string; input that parses to nothing, such as an empty string,
            // comes back unchanged.
            if (jsonStr == null) return string.Empty;

            JsonSerializer serializer = new JsonSerializer();
            JsonTextReader reader = new JsonTextReader(new StringReader(jsonStr));
            object tmpContext = serializer.Deserialize(reader);
            if (tmpContext == null) return jsonStr;

            var strWriter = new StringWriter();

            JsonTextWriter jsonWriter = new JsonTextWriter(strWriter)
            {
                Formatting = Formatting.Indented,
                Indentation = 4,
                IndentChar = ' ',
            };
            // For example, {"a":1} is written as three lines with "a": 1 indented by four spaces;
            // malformed JSON throws from Deserialize instead.
            serializer.Serialize(jsonWriter, tmpContext);
            return strWriter.ToString();
        }
    }
}
