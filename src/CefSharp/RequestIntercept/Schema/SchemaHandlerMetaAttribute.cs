/*
 * Attribute carrying a Name that tags schema handler classes, as on ParamTranslateSchemaHandler.
 */
using System;

namespace CefSharp.RequestIntercept.Schema
{
    public class SchemaHandlerMetaAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
