/*
 * A SchemaHandler registered under the name "ParamTranslate" that looks up the paramName query
 * value in a fixed table and returns its translation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace CefSharp.RequestIntercept.Schema.Impl
{
    [SchemaHandlerMeta(Name = "ParamTranslate")]
    public class ParamTranslateSchemaHandler : SchemaHandler
    {
        /// <summary>
        /// Public, static and mutable, so every instance shares these entries; keys match
        /// case-sensitively.
        /// </summary>
        public static Dictionary<string, string> ParamList = new Dictionary<string, string>()
        {
            {"Hello", "你好"},
            {"World", "世界"},
        };

        public override string GetResponseData(NameValueCollection query)
        {
            string paramName
                    = query["paramName"];

            // For example, paramName=Hello returns 你好, while a name not in the table throws.
            if (!ParamList.ContainsKey(paramName))
            {
                throw new Exception("Unknown Param Name: " + paramName);
            }

            return ParamList[paramName];
        }
    }
}
