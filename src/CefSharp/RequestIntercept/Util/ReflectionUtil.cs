/*
 * Returns the first attribute of type TResult on a type, also searching inherited attributes, or
 * null when there is none.
 */
using System;

namespace CefSharp.RequestIntercept.Util
{
    public static class ReflectionUtil
    {
        public static TResult GetAttribute<TResult>(Type type)
            where TResult : System.Attribute
        {
            Type resultType
                  = typeof(TResult);

            var attributeResults
                = type.GetCustomAttributes(resultType, true);

            if (attributeResults.Length == 0)
            {
                return default(TResult);
            }

            // When there are several matches, the first one GetCustomAttributes returns wins.
            return (TResult)attributeResults[0];
        }
    }
}
