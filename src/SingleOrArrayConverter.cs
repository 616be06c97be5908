/*
 * Newtonsoft converter that lets a List<T> accept either a JSON array or a single value. Arrays
 * convert directly, a lone value becomes a one-item list, and null stays null.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class SingleOrArrayConverter<T> : JsonConverter
{
    /// <summary>
    /// Matches List&lt;T&gt; exactly; other collection types are left to other converters.
    /// </summary>
    public override bool CanConvert(Type objectType)
    {
        return (objectType == typeof(List<T>));
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        JToken token = JToken.Load(reader);
        if (token.Type == JTokenType.Null)
            return null; // 遇到 null 直接回傳 null

        // For example, [1,2] gives a two-item list and a bare 5 gives the list {5}.
        if (token.Type == JTokenType.Array)
            return token.ToObject<List<T>>();

        // 單一物件包成 list
        return new List<T> { token.ToObject<T>() };
    }

    /// <summary>
    /// CanWrite false makes Newtonsoft use its default writing, so WriteJson is not reached through
    /// this converter.
    /// </summary>
    public override bool CanWrite { get { return false; } }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
