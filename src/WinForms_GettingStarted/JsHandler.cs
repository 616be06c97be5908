/*
 * Bridges caller requests to the Form1 instance given at construction. UI actions are forwarded to
 * its callbacks. Deposit, withdraw and balance-transfer calls encrypt fields with
 * form1.transactionKey, POST them with the shared account token, and return the parsed reply.
 * Those three calls share form1.machineNonce: each computes a hardware ID from the current nonce,
 * and any reply carrying a new nonce replaces it for the next call. Deposit also needs a one-time
 * form1.depositUuid, which is cleared after every attempt. Invoice details are validated and
 * stored on form1 before moving to the lobby, and the two machine-check actions run in the
 * background and only write a console summary.
 */
using CefSharp.ModelBinding;
using CoreAudio;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using static WinForms_GettingStarted.Form1;
using WinForms_GettingStarted.Util;

namespace WinForms_GettingStarted
{
    public class JsHandler
    {
        /// <summary>
        /// Content of a deposit or withdraw reply. Of its fields, only Nonce is read back by this
        /// class, and it is used to rotate form1.machineNonce.
        /// </summary>
        public class DepositContent
        {
            public string DepositTicketId { get; set; }
            public string MerchantTradeNo { get; set; }
            public decimal Amount { get; set; }
            public decimal MemberId { get; set; }
            public string CreateDate { get; set; }
            public string AccessIP { get; set; }
            public string PromotionCode { get; set; }
            public decimal Balance { get; set; }

            /// <summary>
            /// Server 下發 nonce，存為下次 HWID 計算的依據。
            /// 舊版 API 無此欄位 → 為 null，後續交易繼續 plain。
            /// </summary>
            public string Nonce { get; set; }
        }

        /// <summary>
        /// Shared result type. Deposit and withdraw return the parsed reply, while every locally
        /// detected failure builds one with State "Failed" and a null Content.
        /// </summary>
        public class CommonResponse
        {
            public string State { get; set; }
            public string Message { get; set; }
            public DepositContent Content { get; set; }
        }

        /// <summary>
        /// Every forwarded action, and all shared transaction state (token, key, nonce, deposit
        /// uuid), is read from this instance.
        /// </summary>
        public Form1 form1;

        public JsHandler(Form1 initform1)
        {
            form1 = initform1;
        }

        public string AppReady()
        {
            form1.AppReadyCallback();
            return "";
        }

        /// <summary>
        /// Forwards both arguments, then echoes gameCode back so the caller receives exactly what
        /// it sent.
        /// </summary>
        public string SendGameCode(string gameCode, string keyPosition)
        {
            form1.form1GameCodeCallback(gameCode, keyPosition);

            return gameCode;
        }

        public string SendVolume(string volumn)
        {
            form1.form1VolumnCallback(volumn);
            // Reads the current level back from AudioApi rather than returning the argument,
            // scaled by 100 and rounded to the nearest integer; for example, 0.456 becomes "46".
            int vol = (int)Math.Round(AudioApi.Volumn * 100);
            return vol.ToString();
        }

        /// <summary>
        /// url defaults to null and is returned unchanged, so a call without an argument yields
        /// null.
        /// </summary>
        public string speedTest(string url = null)
        {
            form1.OpenSpeedTestDialog(url);
            return url;
        }

        /// <summary>
        /// Echoes the flag after forwarding it.
        /// </summary>
        public int SendKeyEnable(int isAllow)
        {
            form1.form1KeyEnableCallback(isAllow);
            return isAllow;
        }

        public string SendToken(string token)
        {
            form1.form1TokenCallback(token);
            return token;
        }

        /// <summary>
        /// Creates a deposit only when the caller's uuid matches the one pending on form1, then
        /// sends the encrypted fields and returns the parsed reply. Every failure path, including
        /// exceptions, returns a "Failed" CommonResponse instead of throwing.
        /// </summary>
        public async Task<CommonResponse> SendDepositWithUUID(
            int memberId,
            int amount,
            string promotionCode,
            string uuid
        )
        {
            // Wraps the whole body so that the finally block below consumes the pending uuid on
            // every path.
            try
            {
                // 驗證
                if (
                    string.IsNullOrEmpty(uuid)
                    || string.IsNullOrEmpty(form1.depositUuid)
                    || uuid != form1.depositUuid
                )
                {
                    // For example, uuid "a1" with depositUuid "a1" passes. A second call with "a1"
                    // then fails here, because the finally block has already emptied depositUuid.
                    // An empty value on either side also fails.
                    return new CommonResponse
                    {
                        State = "Failed",
                        Message = "開分驗證失敗",
                        Content = null
                    };
                }

                // 使用 token 並帶入 payload
                if (string.IsNullOrEmpty(form1.transactionKey))
                {
                    // The key is required by every AESEncrypt call below, so the method stops
                    // before building any payload.
                    return new CommonResponse { State = "Failed", Message = "尚未取得交易金鑰", Content = null };
                }

                string token = form1.shareAccountToken;
                // The integers are encrypted as their decimal text, for example 500 becomes "500"
                // before encryption.
                string encryptMemberId = AESUtil.AESEncrypt(memberId.ToString(), form1.transactionKey);
                string encryptAmount = AESUtil.AESEncrypt(amount.ToString(), form1.transactionKey);
                // A null promotion code is encrypted as an empty string, so the payload always
                // contains that field.
                string encryptPromotionCode = AESUtil.AESEncrypt(promotionCode ?? "", form1.transactionKey);

                // HWID：有 nonce 且機台 hwid 可用才帶；否則帶原本三欄（退回 plain）。
                string machineNonce = form1.machineNonce;
                // Stays null when there is no nonce, which selects the three-field payload below.
                string hwid = null;
                if (!string.IsNullOrEmpty(machineNonce))
                {
                    // Only DLL load failures fall back to the plain payload. Any other exception
                    // from the native call reaches the outer catch and fails the deposit.
                    try { hwid = HardwareIdNative.ComputeHwid(machineNonce); }
                    catch (DllNotFoundException) { hwid = null; }
                    catch (BadImageFormatException) { hwid = null; }
                }

                // The anonymous type's member names become the JSON keys. Without an HWID, the
                // hwid key is left out entirely rather than sent as null.
                object requestPayload = hwid != null
                    ? (object)new { memberId = encryptMemberId, amount = encryptAmount, promotionCode = encryptPromotionCode, hwid = hwid }
                    : new { memberId = encryptMemberId, amount = encryptAmount, promotionCode = encryptPromotionCode };

                // The endpoint is apiUrl with the path appended as-is, so apiUrl must not end with
                // a slash or the path gets a double slash.
                string responseJson = await HttpUtil.PostJsonAsync(
                    AppGlobals.InitSettingObj.apiUrl + "/gc/deposit/ManualCreate",
                    requestPayload,
                    token,
                    AppGlobals.Version
                );

                System.Console.WriteLine("Response:");
                System.Console.WriteLine(responseJson);

                CommonResponse response;
                try
                {
                    // A body that is not valid JSON for this shape becomes a failed result here
                    // instead of reaching the outer catch.
                    response = JsonConvert.DeserializeObject<CommonResponse>(responseJson);
                }
                catch
                {
                    return new CommonResponse
                    {
                        State = "Failed",
                        Message = "API 回傳格式非預期，無法解析",
                        Content = null
                    };
                }

                // Deserialization can yield null without throwing, which is handled here.
                if (response == null)
                {
                    return new CommonResponse
                    {
                        State = "Failed",
                        Message = "API 回傳為空",
                        Content = null
                    };
                }

                // 收下本次交易下發的新 nonce，存於記憶體，供下一次 hwid（開分或提分）使用。
                if (response.Content != null && !string.IsNullOrEmpty(response.Content.Nonce))
                {
                    // If the reply has no nonce, the old one stays and is reused for the next
                    // transaction.
                    form1.machineNonce = response.Content.Nonce;
                }
                return response;
            }
            catch (Exception ex)
            {
                Console.WriteLine("SendDepositWithUUID 執行錯誤: " + ex);
                // This catches HTTP errors and native-call failures, and appends the exception
                // message to the user-facing text.
                return new CommonResponse
                {
                    State = "Failed",
                    Message = "開分失敗：" + ex.Message,
                    Content = null
                };
            }
            finally
            {
                // This also runs after the early returns above, so even a mismatched or failed
                // attempt clears the pending uuid.
                form1.depositUuid = ""; // ✅ 成功與失敗皆重置
                Console.WriteLine("UUID 已重置");
            }
        }

        /// <summary>
        /// Follows the same encrypt, HWID and nonce-rotation steps as the deposit, but has no uuid
        /// check and no surrounding try/catch. Exceptions from the native call, the HTTP post or
        /// JSON parsing therefore surface through the returned task.
        /// </summary>
        public async Task<CommonResponse> SendWithdraw(
            int memberId,
            int amount,
            string promotionCode
        )
        {
            Console.WriteLine("memberId:" + memberId);
            Console.WriteLine("amount:" + amount);

            // The key is checked before any encryption, because every field below is encrypted
            // with it.
            if (string.IsNullOrEmpty(form1.transactionKey))
            {
                return new CommonResponse { State = "Failed", Message = "尚未取得交易金鑰", Content = null };
            }

            string token = form1.shareAccountToken;
            string encryptMemberId = AESUtil.AESEncrypt(memberId.ToString(), form1.transactionKey);
            string encryptAmount = AESUtil.AESEncrypt(amount.ToString(), form1.transactionKey);
            string encryptPromotionCode = AESUtil.AESEncrypt(promotionCode, form1.transactionKey);

            // HWID：有 nonce 且機台 hwid 可用才帶；否則帶原本三欄（退回 plain）。
            string machineNonce = form1.machineNonce;
            string hwid = null;
            if (!string.IsNullOrEmpty(machineNonce))
            {
                // Only DLL load failures drop back to the plain payload.
                try { hwid = HardwareIdNative.ComputeHwid(machineNonce); }
                catch (DllNotFoundException) { hwid = null; }
                catch (BadImageFormatException) { hwid = null; }
            }

            object requestPayload = hwid != null
                ? (object)new { memberId = encryptMemberId, amount = encryptAmount, promotionCode = encryptPromotionCode, hwid = hwid }
                : new { memberId = encryptMemberId, amount = encryptAmount, promotionCode = encryptPromotionCode };

            string responseJson = await HttpUtil.PostJsonAsync(
                AppGlobals.InitSettingObj.apiUrl + "/gc/withdraw/create",
                requestPayload,
                token,
                AppGlobals.Version
            );

            Console.WriteLine("Response:");
            Console.WriteLine(responseJson);

            // The result may be null, and it is returned as-is in that case.
            CommonResponse response = JsonConvert.DeserializeObject<CommonResponse>(responseJson);

            // The null check on response comes first, so a null reply leaves the nonce untouched.
            if (response != null && response.Content != null && !string.IsNullOrEmpty(response.Content.Nonce))
            {
                form1.machineNonce = response.Content.Nonce;
            }

            return response;
        }

        /// <summary>
        /// Nonce is consumed locally for rotation; Token is the value handed back to the caller.
        /// </summary>
        public class BalanceTransferTokenContent
        {
            public string Nonce { get; set; }
            public string Token { get; set; }
        }

        public class BalanceTransferTokenResponse
        {
            public string State { get; set; }
            public string Message { get; set; }
            public BalanceTransferTokenContent Content { get; set; }
        }

        /// <summary>
        /// Requests a balance-transfer token. The current nonce is used for the HWID, and the
        /// reply's nonce is stored for the next call.
        /// </summary>
        public async Task<BalanceTransferTokenResponse> SendGetBalanceTransferRequest()
        {
            string token = form1.shareAccountToken;

            // 先用「目前的 nonce」算 HWID 送出，再收下 API 下發的下一個 nonce。
            string machineNonce = form1.machineNonce;
            string hwid = null;
            if (!string.IsNullOrEmpty(machineNonce))
            {
                try { hwid = HardwareIdNative.ComputeHwid(machineNonce); }
                catch (DllNotFoundException) { hwid = null; }
                catch (BadImageFormatException) { hwid = null; }
            }

            // Without an HWID, the body is an empty JSON object, "{}".
            object requestPayload = hwid != null
                ? (object)new { hwid = hwid }
                : new { };

            string responseJson = await HttpUtil.PostJsonAsync(
                AppGlobals.InitSettingObj.apiUrl + "/gc/machine/getBalanceTransferToken",
                requestPayload,
                token,
                AppGlobals.Version
            );

            Console.WriteLine("Response:");
            Console.WriteLine(responseJson);

            BalanceTransferTokenResponse response =
                JsonConvert.DeserializeObject<BalanceTransferTokenResponse>(responseJson);

            if (response != null && response.Content != null && !string.IsNullOrEmpty(response.Content.Nonce))
            {
                form1.machineNonce = response.Content.Nonce;
            }

            // Builds a fresh reply, so the caller never sees the nonce, and Content is never null
            // even when Token is. For example, a null reply yields State "Failed", Message "API
            // 回傳為空" and a null Token.
            return new BalanceTransferTokenResponse
            {
                State = response?.State ?? "Failed",
                Message = response?.Message ?? "API 回傳為空",
                Content = new BalanceTransferTokenContent
                {
                    Token = response?.Content?.Token
                }
            };
        }

        public string OpenSettingMenu()
        {
            return "";
        }

        public string SendRestart()
        {
            // Invoke marshals the call onto form1's UI thread and blocks until it finishes.
            form1.Invoke((MethodInvoker)(() => form1.RestartApp()));
            return "";
        }

        public string SendCloseApp()
        {
            // Marshals Close onto the UI thread the same way and waits for it.
            form1.Invoke((MethodInvoker)(() => form1.Close()));
            return "";
        }

        /// <summary>
        /// Returns the same version string that is sent with every API post.
        /// </summary>
        public string GetVersion()
        {
            return AppGlobals.Version;
        }

        /// <summary>
        /// The nullable ints keep a missing JSON field as null instead of 0, so an absent flag can
        /// be told apart from a disabled one.
        /// </summary>
        public class RefreshTokenContent
        {
            public string Token { get; set; }
            public int ScreenType { get; set; }
            public int? EnableBillAcceptor { get; set; }
            public int? EnableKeypad { get; set; }
            public int? EnableManualDeposit { get; set; }
            public string WebUrl { get; set; }
            public int? ShowWithdraw { get; set; }
            public string TransactionKey { get; set; }
            /// <summary>
            /// 機器初始化 nonce。
            /// 新 API 回覆才有；舊 API 無此欄位 → null，後續交易繼續 plain。
            /// </summary>
            public string Nonce { get; set; }
            public int? InitFingerprint { get; set; }
            public int? EnabledInvoice { get; set; }
        }

        public class RefreshTokenResponse
        {
            public string State { get; set; }
            public string Message { get; set; }
            public RefreshTokenContent Content { get; set; }
        }

        public string SendWindowRestart()
        {
            // The shutdown flags /r, /t 0 and /f reboot Windows immediately and force running
            // applications to close.
            System.Diagnostics.Process.Start("shutdown", "/r /t 0 /f");
            return "";
        }

        public string lockMachine()
        {
            // Listening stops before the overlay appears; the null-conditional skips this when no
            // bill acceptor was created.
            Program._ba?.StopBackgroundListening();

            // Invoke on a disposed form would throw, so the overlay step is skipped in that case.
            if (form1 != null && !form1.IsDisposed)
            {
                form1.Invoke((MethodInvoker)(() => form1.ShowMachineLockOverlay()));
            }

            return "";
        }

        public string unlockMachine()
        {
            if (form1 != null && !form1.IsDisposed)
            {
                form1.Invoke((MethodInvoker)(() => form1.HideMachineLockOverlay()));

                // This path returns early, so bill-acceptor listening is not restarted here when
                // invoicing is enabled.
                if (Program._enabledInvoice)
                {
                    // 不馬上 navigate；用 BeginInvoke 丟到下一輪訊息迴圈再跳轉。
                    form1.BeginInvoke((Action)(() => form1.GoToInvoicePageCallback(false)));
                    return "";
                }
            }

            // Reached when form1 is missing or disposed, or when invoicing is disabled.
            if (Program._enableBillAcceptor)
            {
                Program._ba?.StartBackgroundListening();
            }

            return "";
        }

        public string SendCheckUpdateApp()
        {
            // 先 Activate 主視窗，再檢查更新。
            if (form1 != null && !form1.IsDisposed)
            {
                // BeginInvoke queues the work and returns at once. Activation runs before the
                // update check, on the UI thread.
                form1.BeginInvoke((MethodInvoker)(() =>
                {
                    form1.Activate();
                    Program.ManualCheckUpdate();
                }));
            }

            return "";
        }

        public string GoToIdlePage()
        {
            if (form1 != null && !form1.IsDisposed)
            {
                form1.GoToIdlePageCallback();
            }

            return "";
        }

        /// <summary>
        /// 前端主動觸發「返回主畫面」。
        /// </summary>
        public string backHome()
        {
            if (form1 != null && !form1.IsDisposed)
            {
                form1.BackHomeCallback();
            }

            return "";
        }

        /// <summary>
        /// Always passes false to the callback.
        /// </summary>
        public string InvoiceStartPage(bool freshWebview = false)
        {
            if (form1 != null && !form1.IsDisposed)
            {
                form1.GoToInvoicePageCallback(false);
            }
            return "";
        }

        /// <summary>
        /// Invoice choices sent as JSON. Validate enforces the carrier, donation and
        /// business-number rules before the data is stored.
        /// </summary>
        public class InvoiceInfo
        {
            /// <summary>1=手機條碼、2=自然人憑證、3=捐贈；未帶表示無載具</summary>
            public int? CarrierType { get; set; }
            /// <summary>手機條碼或自然人憑證載具號碼</summary>
            public string CarrierValue { get; set; }
            /// <summary>捐贈碼（5288/8585/8957282/919）</summary>
            public string DonateOrganizationCode { get; set; }
            /// <summary>統編 — 與個人發票（CarrierType）互斥，擇一</summary>
            public string BusinessNumber { get; set; }
            /// <summary>公司抬頭 — 與 BusinessNumber 搭配</summary>
            public string CompanyTitle { get; set; }
            /// <summary>Email</summary>
            public string Email { get; set; }
            /// <summary>
            /// true=需重發token（路由跳轉）；未帶或 false=直接進 Lobby。
            /// </summary>
            public bool? FreshWebview { get; set; }

            /// <summary>
            /// Returns null when the data is acceptable, or otherwise the first rule violation as a
            /// message. An instance with every field null is valid and means no carrier.
            /// </summary>
            public string Validate()
            {
                // A carrier type together with either company field is rejected before any
                // per-type check. A BusinessNumber alone passes, since its format is not checked.
                if (CarrierType != null && (!string.IsNullOrEmpty(BusinessNumber) || !string.IsNullOrEmpty(CompanyTitle)))
                {
                    return "CarrierType 與 BusinessNumber/CompanyTitle 互斥，個人發票與公司發票擇一";
                }

                if (CarrierType == 1)
                {
                    if (string.IsNullOrEmpty(CarrierValue))
                    {
                        return "手機條碼載具必填 CarrierValue";
                    }

                    // A slash followed by exactly seven characters from 0-9, A-Z, '.', '-', '+';
                    // for example "/ABC1234" passes, while lowercase "/abc1234" fails.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(CarrierValue, @"^/[0-9A-Z.\-+]{7}$"))
                    {
                        return "手機條碼格式錯誤（/ 開頭共 8 碼，大寫英數與 .-+）";
                    }
                }
                else if (CarrierType == 2)
                {
                    if (string.IsNullOrEmpty(CarrierValue))
                    {
                        return "自然人憑證載具必填 CarrierValue";
                    }

                    // For example, "AB12345678901234" passes: two uppercase letters followed by
                    // fourteen digits.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(CarrierValue, @"^[A-Z]{2}[0-9]{14}$"))
                    {
                        return "自然人憑證格式錯誤（2 碼大寫英文 + 14 碼數字）";
                    }
                }
                else if (CarrierType == 3)
                {
                    if (string.IsNullOrEmpty(DonateOrganizationCode))
                    {
                        return "捐贈發票必填 DonateOrganizationCode";
                    }

                    // Exact, case-sensitive string match against this fixed list.
                    string[] donateWhitelist = { "5288", "8585", "8957282", "919" };
                    if (Array.IndexOf(donateWhitelist, DonateOrganizationCode) < 0)
                    {
                        return "捐贈碼不在白名單內（5288/8585/8957282/919）";
                    }
                }
                else if (CarrierType != null)
                {
                    // Any other non-null value, such as 4 or 0, is rejected.
                    return "CarrierType 僅接受 1/2/3";
                }

                return null;
            }
        }

        /// <summary>
        /// Validates invoice JSON, stores it on form1 and moves to the lobby. Every rejection
        /// returns a "Failed" result, and nothing is stored in that case.
        /// </summary>
        public CommonResponse SetInvoiceInfo(string json)
        {
            if (form1 == null || form1.IsDisposed)
            {
                return new CommonResponse { State = "Failed", Message = "機台尚未就緒", Content = null };
            }

            InvoiceInfo info;
            try
            {
                // Type mismatches, for example text in CarrierType, throw here and are reported
                // with the parser's message.
                info = Newtonsoft.Json.JsonConvert.DeserializeObject<InvoiceInfo>(json);
            }
            catch (Exception ex)
            {
                return new CommonResponse { State = "Failed", Message = "發票資訊格式錯誤：" + ex.Message, Content = null };
            }

            if (info == null)
            {
                return new CommonResponse { State = "Failed", Message = "發票資訊格式錯誤：內容為空", Content = null };
            }

            string validationError = info.Validate();
            if (validationError != null)
            {
                return new CommonResponse { State = "Failed", Message = validationError, Content = null };
            }

            // This overwrites any FreshWebview from the JSON, so GoToLobbyCallback always receives
            // false and the "?? true" fallback never applies.
            info.FreshWebview = false;

            // The info is stored before navigation so the lobby flow can read it.
            form1.invoiceInfo = info;
            form1.GoToLobbyCallback(info.FreshWebview ?? true);

            return new CommonResponse { State = "Success", Message = null, Content = null };
        }

        /// <summary>
        /// Runs the full settings check and returns its result to the caller, unlike
        /// SendOneClickCheck, which only logs.
        /// </summary>
        public async Task<CheckAllResult> CheckWinSettings()
        {
            return await WinSettingCheckService.RunCheckAllAsync();
        }

        public string SendOneClickCheck()
        {
            // The task is discarded, so RunOneClickCheckAsync catches everything itself and
            // reports only through the console.
            _ = RunOneClickCheckAsync();
            return "";
        }

        /// <summary>
        /// 「一鍵檢查」背景執行體：fire-and-forget，避免綁死 CEF 執行緒。
        /// </summary>
        private static async Task RunOneClickCheckAsync()
        {
            try
            {
                LogOneClickCheck("ONE_CLICK_CHECK_START", "一鍵檢查開始");
                CheckAllResult result = await WinSettingCheckService.RunCheckAllAsync();
                if (result == null)
                {
                    LogOneClickCheck("ONE_CLICK_CHECK_FAIL", "檢查回傳為空");
                    return;
                }

                var sb = new StringBuilder();
                sb.Append("State=").Append(result.State);
                sb.Append("；Message=").Append(result.Message);
                sb.Append("；耗時=").Append(result.ElapsedMs).Append("ms");
                if (result.Steps != null)
                {
                    // A step counts as abnormal when it timed out or exited with a non-zero code;
                    // for example, a step "dns" with exit code 2 is listed as "dns(ExitCode=2)".
                    var failedOrTimedOut = result.Steps
                        .Where(s => s.ExitCode != 0 || s.TimedOut)
                        .Select(s => s.Name + (s.TimedOut ? "(逾時)" : "(ExitCode=" + s.ExitCode + ")"))
                        .ToList();
                    sb.Append("；步驟=").Append(result.Steps.Count);
                    sb.Append("；異常=").Append(failedOrTimedOut.Count == 0
                        ? "無"
                        : string.Join(", ", failedOrTimedOut));
                }
                if (result.Upload != null)
                {
                    // Shows "未嘗試" when no upload was attempted; the status code is appended either
                    // way.
                    sb.Append("；上傳=").Append(result.Upload.Attempted
                        ? (result.Upload.Success ? "成功" : "失敗")
                        : "未嘗試");
                    sb.Append("(StatusCode=").Append(result.Upload.StatusCode);
                    if (!string.IsNullOrEmpty(result.Upload.Message)) sb.Append("，").Append(result.Upload.Message);
                    sb.Append(")");
                }

                // The DONE tag is chosen only when State equals "Success" ignoring case; any other
                // value, including null, logs FAIL.
                bool ok = string.Equals(result.State, "Success", StringComparison.OrdinalIgnoreCase);
                LogOneClickCheck(ok ? "ONE_CLICK_CHECK_DONE" : "ONE_CLICK_CHECK_FAIL", sb.ToString());
            }
            catch (Exception ex)
            {
                LogOneClickCheck("ONE_CLICK_CHECK_EXCEPTION", "一鍵檢查發生例外：" + ex.Message);
            }
        }

        public string SendCollectWinLogs()
        {
            // Fire-and-forget like SendOneClickCheck: the returned empty string means only that
            // the task was started.
            _ = RunCollectWinLogsAsync();
            return "";
        }

        /// <summary>
        /// 「Windows log」收集：打包為 ZIP 並上傳（不經前端），背景執行。
        /// </summary>
        private static async Task RunCollectWinLogsAsync()
        {
            try
            {
                LogCollectWinLogs("COLLECT_WIN_LOGS_START", "Windows log 收集開始");
                CollectLogsResult result = await WinSettingCheckService.CollectAndUploadLogsAsync();
                if (result == null)
                {
                    LogCollectWinLogs("COLLECT_WIN_LOGS_FAIL", "收集回傳為空");
                    return;
                }

                var sb = new StringBuilder();
                sb.Append("State=").Append(result.State);
                sb.Append("；Message=").Append(result.Message);
                sb.Append("；耗時=").Append(result.ElapsedMs).Append("ms");
                if (!string.IsNullOrEmpty(result.ZipFileName))
                {
                    sb.Append("；ZIP=").Append(result.ZipFileName);
                    // Size in kilobytes with one decimal; for example, 1536 bytes is shown as
                    // "1.5KB".
                    sb.Append("(").Append((result.ZipSizeBytes / 1024.0).ToString("F1")).Append("KB)");
                }
                if (result.TimedOut) sb.Append("；逾時=是");
                if (result.PurgedOldFiles > 0) sb.Append("；清理過期檔=").Append(result.PurgedOldFiles);
                if (result.Upload != null)
                {
                    sb.Append("；上傳=").Append(result.Upload.Attempted
                        ? (result.Upload.Success ? "成功" : "失敗")
                        : "未嘗試");
                    sb.Append("(StatusCode=").Append(result.Upload.StatusCode);
                    if (!string.IsNullOrEmpty(result.Upload.Message)) sb.Append("，").Append(result.Upload.Message);
                    sb.Append(")");
                    // 上傳失敗時附上 ZIP 保留路徑。
                    if (result.Upload.Attempted && !result.Upload.Success && !string.IsNullOrEmpty(result.ZipPath))
                    {
                        // Appended only for an attempted upload that failed, so the kept ZIP can
                        // be found locally.
                        sb.Append("；ZIP 保留於=").Append(result.ZipPath);
                    }
                }

                // Same case-insensitive "Success" test as the one-click check.
                bool ok = string.Equals(result.State, "Success", StringComparison.OrdinalIgnoreCase);
                LogCollectWinLogs(ok ? "COLLECT_WIN_LOGS_DONE" : "COLLECT_WIN_LOGS_FAIL", sb.ToString());
            }
            catch (Exception ex)
            {
                LogCollectWinLogs("COLLECT_WIN_LOGS_EXCEPTION", "Windows log 收集發生例外：" + ex.Message);
            }
        }

        private static void LogOneClickCheck(string status, string message)
        {
            LogMachineCheck("oneClickCheck", status, message);
        }

        private static void LogCollectWinLogs(string status, string message)
        {
            LogMachineCheck("collectWinLogs", status, message);
        }

        /// <summary>
        /// Writes one console line in the form "[collectWinLogs] COLLECT_WIN_LOGS_DONE State=…",
        /// shared by both background actions.
        /// </summary>
        private static void LogMachineCheck(string tag, string status, string message)
        {
            System.Console.WriteLine($"[{tag}] {status} {message}");
        }
    }
}
