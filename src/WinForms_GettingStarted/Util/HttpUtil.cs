/*
 * Sends every request through one shared HttpClient. Each public method builds a message with
 * CreateRequest, adding the auth and version headers only when they are non-empty, and then calls
 * SendAsync. SendAsync enforces a per-call timeout with a CancellationTokenSource, because the
 * client itself never times out. GetAsync and PostJsonAsync return only the body and let network
 * failures and timeouts propagate as exceptions. PostJsonWithStatusAsync and PostFileAsync go
 * through SendCatchingAsync, which reports such failures inside HttpResult. Each caller disposes
 * its request after the response has been read.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WinForms_GettingStarted.Util
{
    /// <summary>
    /// 對遊戲伺服器的 HTTP 呼叫：有 token 時帶 Bearer，版本號放在 X-Client-Version，JSON 走 Newtonsoft。
    /// </summary>
    public static class HttpUtil
    {
        /// <summary>
        /// A client-level timeout would cap every call (100 s by default), so larger values passed
        /// to PostFileAsync would have no effect; the real limit comes from SendAsync's token
        /// instead.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Applies to the GET and JSON calls only; PostFileAsync takes its own timeoutSeconds.
        /// </summary>
        private const int DefaultTimeoutSeconds = 30;

        /// <summary>
        /// When IsTransportError is true no response arrived, so StatusCode stays 0 and Body stays
        /// null; otherwise StatusCode holds whatever the server sent, including 4xx and 5xx, with
        /// its body.
        /// </summary>
        public class HttpResult
        {
            public bool IsTransportError { get; set; }
            public string ErrorMessage { get; set; }
            public int StatusCode { get; set; }
            public string Body { get; set; }
        }

        /// <summary>
        /// 回傳 body（不論狀態碼）；連線失敗時丟出例外。
        /// </summary>
        public static async Task<string> GetAsync(string url, string token, string clientVersion)
        {
            using (var request = CreateRequest(HttpMethod.Get, url, token, clientVersion))
            {
                // A timeout surfaces here as an OperationCanceledException from the cancelled
                // token.
                return (await SendAsync(request, DefaultTimeoutSeconds)).Body;
            }
        }

        /// <summary>
        /// 回傳 body（不論狀態碼）；連線失敗時丟出例外。
        /// </summary>
        public static async Task<string> PostJsonAsync(string url, object payload, string token, string clientVersion)
        {
            using (var request = CreateJsonRequest(url, payload, token, clientVersion))
            {
                return (await SendAsync(request, DefaultTimeoutSeconds)).Body;
            }
        }

        public static async Task<HttpResult> PostJsonWithStatusAsync(string url, object payload, string token, string clientVersion)
        {
            using (var request = CreateJsonRequest(url, payload, token, clientVersion))
            {
                // The await must stay inside the using: returning the task directly would dispose
                // the request before it had been sent.
                return await SendCatchingAsync(request, DefaultTimeoutSeconds);
            }
        }

        /// <summary>
        /// multipart/form-data 上傳單一檔案。
        /// </summary>
        public static async Task<HttpResult> PostFileAsync(string url, string filePath, string fileFieldName = "file", string token = null, string clientVersion = null, int timeoutSeconds = 100)
        {
            // A missing or locked file throws here, before SendCatchingAsync runs, so it reaches
            // the caller as an exception rather than as an IsTransportError result.
            using (var request = CreateRequest(HttpMethod.Post, url, token, clientVersion))
            using (var stream = File.OpenRead(filePath))
            {
                // The multipart content is not disposed on its own; disposing the request also
                // disposes its Content, and the file stream is closed by the using above.
                var content = new MultipartFormDataContent();
                var fileContent = new StreamContent(stream);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // Only the file name goes into the part, e.g. D:\app\devicelogs\a.zip is sent as
                // filename a.zip in the field named by fileFieldName.
                content.Add(fileContent, fileFieldName, Path.GetFileName(filePath));
                request.Content = content;
                return await SendCatchingAsync(request, timeoutSeconds);
            }
        }

        private static HttpRequestMessage CreateJsonRequest(string url, object payload, string token, string clientVersion)
        {
            var request = CreateRequest(HttpMethod.Post, url, token, clientVersion);
            // Serialized with Newtonsoft's default settings; a null payload produces the body
            // null.
            request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            return request;
        }

        private static HttpRequestMessage CreateRequest(HttpMethod method, string url, string token, string clientVersion)
        {
            var request = new HttpRequestMessage(method, url);
            // A null or empty token omits the Authorization header entirely instead of sending a
            // bare Bearer.
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (!string.IsNullOrEmpty(clientVersion))
            {
                request.Headers.Add("X-Client-Version", clientVersion);
            }
            return request;
        }

        private static async Task<HttpResult> SendAsync(HttpRequestMessage request, int timeoutSeconds)
        {
            // The countdown starts here. Because HttpClient buffers the whole response by default,
            // the limit also covers downloading the body.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            using (var response = await Client.SendAsync(request, cts.Token))
            {
                // The enum cast yields the numeric code, e.g. NotFound becomes 404.
                return new HttpResult
                {
                    StatusCode = (int)response.StatusCode,
                    Body = await response.Content.ReadAsStringAsync()
                };
            }
        }

        /// <summary>
        /// 連線、DNS、TLS 或逾時失敗時回傳 IsTransportError，不丟例外。
        /// </summary>
        private static async Task<HttpResult> SendCatchingAsync(HttpRequestMessage request, int timeoutSeconds)
        {
            try
            {
                return await SendAsync(request, timeoutSeconds);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is IOException)
            {
                // GetBaseException gives the innermost message, e.g. the socket error text rather
                // than the generic send failure. Exceptions of other types, such as those for a
                // malformed URL, still propagate.
                return new HttpResult { IsTransportError = true, ErrorMessage = ex.GetBaseException().Message };
            }
        }
    }
}
