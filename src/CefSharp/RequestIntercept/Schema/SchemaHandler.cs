/*
 * Builds the whole response inside Open, then streams it out. Open parses the URL query, raises
 * BeforeGetResponseData, calls the subclass's GetResponseData and raises AfterGetResponseData. It
 * then turns the outcome, or any exception, into a Response serialized as UTF-8 JSON.
 * GetResponseHeaders and Read work off those stored bytes, with _dataReadCount as the shared read
 * cursor, so Open has to run before either of them.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using CefSharp.Callback;
using CefSharp.RequestIntercept.Schema.Event;
using CefSharp.RequestIntercept.Util;

namespace CefSharp.RequestIntercept.Schema
{
    /// <summary>
    /// Answers one request as a resource handler: the query goes to GetResponseData, and the result,
    /// or the failure, is served as the Response JSON envelope named by SchemaHandlerMeta.
    /// </summary>
    public abstract class SchemaHandler : IResourceHandler
    {
        public event EventHandler<BeforeGetResponseDataEventArgs> BeforeGetResponseData;
        public event EventHandler<AfterGetResponseDataEventArgs> AfterGetResponseData;

        private byte[] _responseData;
        private int _dataReadCount;

        public abstract string GetResponseData(NameValueCollection query);

        public bool Open(IRequest request, out bool handleRequest, ICallback callback)
        {
            // Null when the concrete subclass carries no SchemaHandlerMeta attribute; the Response
            // is still built with that null name.
            string schemaName = ReflectionUtil.GetAttribute<SchemaHandlerMetaAttribute>(GetType())?.Name;
            Response response;
            try
            {
                // Listeners may replace Query or set Abort. GetResponseData receives before.Query,
                // so a replaced query is what the subclass sees.
                var before = new BeforeGetResponseDataEventArgs { Query = new Uri(request.Url).Parse() };
                BeforeGetResponseData?.Invoke(this, before);
                if (before.Abort)
                {
                    response = Response.Fail(schemaName, "Aborted before GetResponseData");
                }
                else
                {
                    // AfterGetResponseData listeners may overwrite ResponseData, and the value
                    // left afterwards is what Success wraps.
                    var after = new AfterGetResponseDataEventArgs { SchemaName = schemaName, ResponseData = GetResponseData(before.Query) };
                    AfterGetResponseData?.Invoke(this, after);
                    response = after.Abort
                        ? Response.Fail(schemaName, "Aborted after GetResponseData")
                        : Response.Success(schemaName, after.ResponseData);
                }
            }
            catch (Exception ex)
            {
                // Failures from URI parsing, from either event or from GetResponseData all land
                // here. Open still returns true and serves a Fail envelope carrying the exception
                // message.
                response = Response.Fail(schemaName, ex.Message);
            }
            _responseData = Encoding.UTF8.GetBytes(response.ToJsonString());
            // Resetting the cursor makes the next Read start at byte 0 of the new body.
            _dataReadCount = 0;
            handleRequest = true;
            return true;
        }

        public bool ProcessRequest(IRequest request, ICallback callback)
        {
            return false;
        }

        public void GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl)
        {
            // This is a byte count, not a character count: each non-ASCII character in the JSON
            // adds more than one.
            responseLength = _responseData.Length;
            redirectUrl = null;
        }

        public bool Skip(long bytesToSkip, out long bytesSkipped, IResourceSkipCallback callback)
        {
            bytesSkipped = -2;
            return false;
        }

        public bool Read(Stream dataOut, out int bytesRead, IResourceReadCallback callback)
        {
            // Copies at most the buffer size per call. For example, a 10,000-byte body with a
            // 4,096-byte buffer goes out as 4,096, 4,096 and 1,808 bytes; the next call reads 0
            // and returns false.
            bytesRead = Math.Min((int)dataOut.Length, _responseData.Length - _dataReadCount);
            dataOut.Write(_responseData, _dataReadCount, bytesRead);
            _dataReadCount += bytesRead;
            return bytesRead > 0;
        }

        public bool ReadResponse(Stream dataOut, out int bytesRead, ICallback callback)
        {
            bytesRead = 0;
            return false;
        }

        public void Cancel()
        {
        }

        public void Dispose()
        {
        }
    }
}
