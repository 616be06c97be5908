/*
 * Sends machine data to the ML API under InitSettingObj.apiUrl: it fetches a speed-test URL,
 * reports a hardware fingerprint, and uploads device logs as JSON or as a ZIP. Each call sends
 * form1's shareAccountToken and the client version string "1.9.0". Every method catches all
 * exceptions and logs through LogSafe, so callers see results instead of exceptions. The upload
 * methods report through UploadResult, the speed-test lookup returns null on failure, and the
 * fingerprint report returns nothing. A response State of "Success", compared case-insensitively,
 * marks success throughout.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Management;
using Newtonsoft.Json;
using WinForms_GettingStarted.Util;

namespace WinForms_GettingStarted
{
    internal static class MachineApiService
    {
        /// <summary>
        /// 向伺服器取快速測速網址（CodeTypeRedis，Bearer 自帶）。
        /// </summary>
        public static async Task<string> GetSpeedTestUrlAsync()
        {
            try
            {
                // InitSettingObj is not null-checked here. If it is null, the member access throws
                // and the catch returns null.
                var obj = AppGlobals.InitSettingObj;
                // The token is null when the form does not exist yet and is passed through as is.
                string tk = Program.form1?.shareAccountToken;
                string url = obj.apiUrl + "/gc/system/CodeTypeRedis?Category=MACHINE&CodeType=SPEEDTEST";
                string json = await HttpUtil.GetAsync(url, tk, "1.9.0");
                LogSafe("[speedTest] result=" + json);

                var resp = JsonConvert.DeserializeObject<CodeTypeRedisResponse>(json);
                // A null response or any State other than Success yields null, the same value as
                // an exception.
                if (resp == null || !string.Equals(resp.State, "Success", StringComparison.OrdinalIgnoreCase))
                {
                    LogSafe("[speedTest] 取網址失敗 State=" + resp?.State + " Message=" + resp?.Message);
                    return null;
                }

                // A successful response without Content also returns null, so callers cannot tell
                // this case from a failure.
                string speedUrl = resp.Content?.CodeValue;
                LogSafe("[speedTest] 取得網址 Status=" + resp.Content?.Status + " hasUrl=" + !string.IsNullOrEmpty(speedUrl));
                return speedUrl;
            }
            catch (Exception ex)
            {
                // 取網址失敗時回傳 null。
                LogSafe("[speedTest] 例外: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 上報機台指紋到 ML API。
        /// DLL 不存在或指紋為空時略過上報。
        /// </summary>
        public static async Task SendInitCompareAsync()
        {
            try
            {
                // 指紋讀取失敗（DllNotFoundException / BadImageFormatException）就直接略過。
                string fingerprint;
                // Only these two library-load errors are handled here. Any other exception from
                // the fingerprint call reaches the outer catch.
                try { fingerprint = HardwareIdNative.GetMachineFingerprint(); }
                catch (DllNotFoundException ex)
                {
                    LogSafe("[initCompare] HardwareIdNative.dll 缺檔，跳過上報: " + ex.Message);
                    return;
                }
                catch (BadImageFormatException ex)
                {
                    LogSafe("[initCompare] HardwareIdNative.dll 位元不符，跳過上報: " + ex.Message);
                    return;
                }

                if (string.IsNullOrEmpty(fingerprint))
                {
                    LogSafe("[initCompare] fingerprint 為空（WMI 查詢失敗），跳過上報");
                    return;
                }

                var body = new { fingerprint = fingerprint };
                var obj = AppGlobals.InitSettingObj;
                string tk = Program.form1?.shareAccountToken;
                string json = await HttpUtil.PostJsonAsync(
                    obj.apiUrl + "/gc/machine/initCompare",
                    body, tk, "1.9.0");

                InitCompareResponse resp = null;
                try
                {
                    // An unparsable body ends the report with the raw body logged.
                    resp = JsonConvert.DeserializeObject<InitCompareResponse>(json);
                }
                catch (Exception ex)
                {
                    LogSafe("[initCompare] 回傳非預期格式: " + ex.Message + " raw=" + json);
                    return;
                }

                if (resp == null) { LogSafe("[initCompare] 回傳為空"); return; }
                if (string.Equals(resp.State, "Success", StringComparison.OrdinalIgnoreCase))
                {
                    LogSafe("[initCompare] 上報成功");
                    return;
                }

                // 指紋已綁定 → 視為成功
                if (!string.IsNullOrEmpty(resp.Message) &&
                    resp.Message.IndexOf("REALMACHINE_FINGERPRINT_ALREADY_EXISTS", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    LogSafe("[initCompare] 指紋已綁定，視為成功: " + resp.Message);
                    return;
                }
                // Any other outcome is only logged. The method returns no status, so callers
                // cannot see whether the report succeeded.
                LogSafe("[initCompare] Fail State=" + resp.State + " Message=" + resp.Message);
            }
            catch (Exception ex)
            {
                LogSafe("[initCompare] 例外: " + ex.Message);
            }
        }

        /// <summary>
        /// 把 DeviceLog JSON 字串 POST 到 ML API 的 deviceStatusLog 端點。
        ///
        /// 回傳 UploadResult：
        /// - Attempted=false → 沒送（內容為空或 apiUrl 尚未設定）
        /// - Attempted=true, Success=false → 送出但失敗（網路 / HTTP / State）
        /// - Attempted=true, Success=true → 上傳成功
        /// </summary>
        public static async Task<UploadResult> SendDeviceLogAsync(string deviceLogJson)
        {
            // Starts as attempted and failed, so each failure path only fills in Message. The
            // precondition exits flip Attempted to false.
            var uploadResult = new UploadResult { Attempted = true, Success = false };
            try
            {
                if (string.IsNullOrEmpty(deviceLogJson))
                {
                    uploadResult.Attempted = false;
                    uploadResult.Message = "DeviceLog 內容為空，未上傳";
                    return uploadResult;
                }

                var obj = AppGlobals.InitSettingObj;
                // 尚未取得 initSetting → 略過。
                if (obj == null || string.IsNullOrEmpty(obj.apiUrl))
                {
                    uploadResult.Attempted = false;
                    uploadResult.Message = "apiUrl 尚未設定，未上傳";
                    LogSafe("[deviceLog] apiUrl 尚未設定，跳過上傳");
                    return uploadResult;
                }
                string tk = Program.form1?.shareAccountToken;
                var body = new { content = deviceLogJson };
                // 走 PostJsonWithStatusAsync：需要區分
                // 「傳輸失敗」與「HTTP 非 2xx」兩種狀況寫進 UploadResult。
                var httpResult = await HttpUtil.PostJsonWithStatusAsync(
                    obj.apiUrl + "/gc/machine/deviceStatusLog",
                    body, tk, "1.9.0");

                // Transport failures keep StatusCode 0, which distinguishes "never reached the
                // server" from an HTTP error code.
                if (httpResult.IsTransportError)
                {
                    // 離線 / DNS / TLS / timeout — 明確記「未送達」
                    uploadResult.StatusCode = 0;
                    uploadResult.Message = "傳輸失敗（可能離線）：" + httpResult.ErrorMessage;
                    LogSafe("[deviceLog] 傳輸失敗: " + httpResult.ErrorMessage);
                    return uploadResult;
                }

                uploadResult.StatusCode = httpResult.StatusCode;

                // Example: a 404 produces Message "HTTP 404: " followed by the response body, with
                // Success still false.
                if (httpResult.StatusCode < 200 || httpResult.StatusCode >= 300)
                {
                    uploadResult.Message = string.Format("HTTP {0}: {1}", httpResult.StatusCode, httpResult.Body);
                    LogSafe("[deviceLog] 上傳失敗 " + uploadResult.Message);
                    return uploadResult;
                }

                DeviceLogResponse resp = null;
                try
                {
                    // A 2xx response whose body fails to parse still counts as a failure.
                    resp = JsonConvert.DeserializeObject<DeviceLogResponse>(httpResult.Body);
                }
                catch (Exception ex)
                {
                    uploadResult.Message = "回傳非預期格式：" + ex.Message;
                    LogSafe("[deviceLog] 回傳非預期格式: " + ex.Message + " raw=" + httpResult.Body);
                    return uploadResult;
                }

                // A null parse result, for example from a body of "null", falls through with
                // Message "State= Message=".
                if (resp != null && string.Equals(resp.State, "Success", StringComparison.OrdinalIgnoreCase))
                {
                    uploadResult.Success = true;
                    uploadResult.Message = "上傳成功";
                    LogSafe("[deviceLog] 上傳成功");
                    return uploadResult;
                }
                uploadResult.Message = "State=" + resp?.State + " Message=" + resp?.Message;
                LogSafe("[deviceLog] 上傳失敗 " + uploadResult.Message);
                return uploadResult;
            }
            catch (Exception ex)
            {
                // Exceptions leave Attempted true, because the failure happened after the
                // preconditions passed.
                uploadResult.Message = "例外：" + ex.Message;
                LogSafe("[deviceLog] 例外: " + ex.Message);
                return uploadResult;
            }
        }

        /// <summary>
        /// 把封裝好的 DeviceLog ZIP 以 multipart/form-data（欄位 file）
        /// 上傳到 ML API 的 /gc/machine/deviceLogFile 端點。回傳型別與 SendDeviceLogAsync 一致。
        /// 本機端不額外檢查檔案大小。
        /// </summary>
        public static async Task<UploadResult> UploadDeviceLogZipAsync(string zipPath)
        {
            var uploadResult = new UploadResult { Attempted = true, Success = false };
            try
            {
                // A missing path or file counts as "not attempted" rather than as a failed upload.
                if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath))
                {
                    uploadResult.Attempted = false;
                    uploadResult.Message = "ZIP 檔不存在，未上傳：" + zipPath;
                    LogSafe("[deviceLogFile] ZIP 檔不存在，跳過上傳: " + zipPath);
                    return uploadResult;
                }

                var obj = AppGlobals.InitSettingObj;
                if (obj == null || string.IsNullOrEmpty(obj.apiUrl))
                {
                    uploadResult.Attempted = false;
                    uploadResult.Message = "apiUrl 尚未設定，未上傳";
                    LogSafe("[deviceLogFile] apiUrl 尚未設定，跳過上傳");
                    return uploadResult;
                }
                string tk = Program.form1?.shareAccountToken;

                // Used only for the log line. Example: 5,242,880 bytes gives 5,242,880 / 1024 /
                // 1024 = 5.00 MB.
                double sizeMB = new FileInfo(zipPath).Length / 1024.0 / 1024.0;
                LogSafe($"[deviceLogFile] 開始上傳 {Path.GetFileName(zipPath)}（{sizeMB:F2} MB）");

                // The ZIP goes in the multipart field "file" with a 120-second timeout. The
                // response is then evaluated exactly like the JSON upload.
                var httpResult = await HttpUtil.PostFileAsync(
                    obj.apiUrl + "/gc/machine/deviceLogFile",
                    zipPath,
                    fileFieldName: "file",
                    token: tk,
                    clientVersion: "1.9.0",
                    timeoutSeconds: 120);

                if (httpResult.IsTransportError)
                {
                    uploadResult.StatusCode = 0;
                    uploadResult.Message = "傳輸失敗（可能離線）：" + httpResult.ErrorMessage;
                    LogSafe("[deviceLogFile] 傳輸失敗: " + httpResult.ErrorMessage);
                    return uploadResult;
                }

                uploadResult.StatusCode = httpResult.StatusCode;

                if (httpResult.StatusCode < 200 || httpResult.StatusCode >= 300)
                {
                    uploadResult.Message = string.Format("HTTP {0}: {1}", httpResult.StatusCode, httpResult.Body);
                    LogSafe("[deviceLogFile] 上傳失敗 " + uploadResult.Message);
                    return uploadResult;
                }

                DeviceLogResponse resp = null;
                try
                {
                    resp = JsonConvert.DeserializeObject<DeviceLogResponse>(httpResult.Body);
                }
                catch (Exception ex)
                {
                    uploadResult.Message = "回傳非預期格式：" + ex.Message;
                    LogSafe("[deviceLogFile] 回傳非預期格式: " + ex.Message + " raw=" + httpResult.Body);
                    return uploadResult;
                }

                if (resp != null && string.Equals(resp.State, "Success", StringComparison.OrdinalIgnoreCase))
                {
                    uploadResult.Success = true;
                    uploadResult.Message = "上傳成功";
                    LogSafe("[deviceLogFile] 上傳成功");
                    return uploadResult;
                }
                uploadResult.Message = "State=" + resp?.State + " Message=" + resp?.Message;
                LogSafe("[deviceLogFile] 上傳失敗 " + uploadResult.Message);
                return uploadResult;
            }
            catch (Exception ex)
            {
                uploadResult.Message = "例外：" + ex.Message;
                LogSafe("[deviceLogFile] 例外: " + ex.Message);
                return uploadResult;
            }
        }

        /// <summary>
        /// 寫入主控台訊息，寫入包 try/catch 靜默。
        /// </summary>
        private static void LogSafe(string message)
        {
            // Console write failures are swallowed, so logging can never turn a handled failure
            // into an exception.
            try { Console.WriteLine(message); } catch { }
        }
    }
}
