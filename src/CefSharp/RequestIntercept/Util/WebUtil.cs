/*
 * Extension that turns a Uri's query string into a NameValueCollection, URL-decoding both keys and
 * values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace CefSharp.RequestIntercept.Util
{
    public static class WebUtil
    {
        public static NameValueCollection Parse(this Uri uri)
        {
            string query = uri.Query;
            // IndexOf('?') + 1 drops the leading '?'; an empty query yields a single empty piece,
            // which the '=' check skips, so the collection is empty.
            List<string> querys = query.Substring(query.IndexOf('?') + 1)
                                   .Split('&')
                                   .ToList();

            NameValueCollection queryPairs
                            = new NameValueCollection(querys.Count);

            querys.ForEach(kv =>
            {
                int separatorIndex = kv.IndexOf('=');

                // Pieces without '=' are dropped: "?a=1&b=x%20y&c" gives a=1 and b="x y" but no c.
                if (-1 == separatorIndex)
                {
                    return;
                }

                string key
                     = System.Web.HttpUtility.UrlDecode(kv.Substring(0, separatorIndex));

                string value
                         = System.Web.HttpUtility.UrlDecode(kv.Substring(separatorIndex + 1));

                // The indexer replaces the value, so a repeated key keeps its last value.
                queryPairs[key] = value;
            });

            return queryPairs;
        }
    }
}
