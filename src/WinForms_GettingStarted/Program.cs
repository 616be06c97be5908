/*
 * Runs startup, the message loop and shutdown for the app. Feature flags and URLs go into public
 * static fields that other code reads; they keep their defaults, false or null, when the token
 * refresh fails. Once Application.Run returns, the bill acceptor is disposed and CEF is shut down.
 * OnBillEscrowed decides for each escrowed bill, from the deposit API's outcome, whether the
 * acceptor keeps it or returns it.
 */
using AutoUpdaterDotNET;
using CefSharp;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinForms_GettingStarted.Services;
using WinForms_GettingStarted.Util;

namespace WinForms_GettingStarted
{
    /// <summary>
    /// 程式進入點：讀設定與 machine.txt、向伺服器更新機台 token 並套用功能旗標、啟動 CEF 與點鈔機，最後開啟 Form1。
    /// </summary>
    internal static class Program
    {
        public static Form1 form1;
        public static JsHandler jsHandler;
        public static BillAcceptorICT _ba;

        public static string _webUrl;
        public static string _lobbyUrl;
        public static string _invoiceUrl;
        public static bool _enableBillAcceptor;
        public static bool _enableKeypad;
        public static bool _enableManualDeposit;
        public static bool _enableWithdrawBtn;
        public static bool _enabledInvoice;
        public static bool _enable502AutoRetry;
        public static bool IsDebugMode;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Start();
            Application.Run(form1);
            // Reached only after the main form has closed; _ba is null when the bill acceptor was
            // not enabled.
            _ba?.Dispose();
            Cef.Shutdown();
        }

        /// <summary>
        /// Main 在 Application.Run 之前的所有步驟，結束時 form1 與 jsHandler 已建立。
        /// </summary>
        internal static void Start()
        {
            string curDir = AppDomain.CurrentDomain.BaseDirectory;

            // 1. 設定檔
            initSetting settings = JsonConvert.DeserializeObject<initSetting>(File.ReadAllText(Path.Combine(curDir, "initSetting.json")));
            AppGlobals.InitSettingObj = settings;
            AppGlobals.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            WindowMessageRecorderService.Initialize(AppGlobals.Version);
            _lobbyUrl = settings.lobbyUrl;
            _invoiceUrl = settings.invoiceUrl;
            _enable502AutoRetry = settings.enable502AutoRetry;
            IsDebugMode = settings.debugMode;

            // 2. 機台資料
            string machinePath = Path.Combine(curDir, "machine.txt");
            // Without machine.txt, machine stays null and the refresh request is sent without a
            // token.
            machineObject machine = File.Exists(machinePath)
                ? JsonConvert.DeserializeObject<machineObject>(File.ReadAllText(machinePath))
                : null;

            // 3. 更新 token 並套用功能旗標；失敗時用檔案內容、旗標全關
            JsHandler.RefreshTokenContent content = RefreshToken(settings, machine);
            if (content != null)
            {
                // Flags arrive as integers and only 1 enables one, so 0 or 2 both leave the
                // feature off.
                _enableBillAcceptor = content.EnableBillAcceptor == 1;
                _enableKeypad = content.EnableKeypad == 1;
                _enableManualDeposit = content.EnableManualDeposit == 1;
                _enableWithdrawBtn = content.ShowWithdraw == 1;
                _enabledInvoice = content.EnabledInvoice == 1;
                _webUrl = content.WebUrl;
                // Form1 第一次載入完成時從 machine.txt 讀 token，所以新值要寫回檔案
                machine = machine ?? new machineObject();
                machine.Token = content.Token;
                machine.TransactionKey = content.TransactionKey;
                machine.ScreenType = content.ScreenType;
                // The file is written even if it did not exist before, using a new machineObject.
                File.WriteAllText(machinePath, JsonConvert.SerializeObject(machine));
            }

            // 4. CEF
            Cef.Initialize(new CefSettings { CachePath = Path.Combine(curDir, "cache") });

            // 5. 點鈔機：開始監聽由 Form1 進入大廳時啟動
            if (_enableBillAcceptor)
            {
                _ba = new BillAcceptorICT();
                _ba.OnState += state => Console.WriteLine("[BA] " + state);
                // Every escrowed bill starts an OnBillEscrowed call, which ends in TryAcceptBill
                // or TryRejectBill.
                _ba.OnBillEscrowed += (localTxId, amount) => OnBillEscrowed(localTxId, amount);
            }

            // 6. 主視窗
            form1 = new Form1(settings, machine?.ScreenType ?? 0, settings.eventUrl);
            jsHandler = new JsHandler(form1);
            if (content != null)
            {
                form1.machineNonce = content.Nonce;
                if (content.InitFingerprint == 1)
                {
                    // With InitFingerprint set, the fresh token is shared with Form1 and the init
                    // compare starts without being awaited.
                    form1.shareAccountToken = content.Token;
                    _ = MachineApiService.SendInitCompareAsync();
                }
            }
        }

        private static JsHandler.RefreshTokenContent RefreshToken(initSetting settings, machineObject machine)
        {
            try
            {
                // Blocks on the async POST, since this runs during startup before the message loop
                // starts. The body is an empty JSON object, and the stored token is sent with it.
                string json = HttpUtil.PostJsonAsync(settings.apiUrl + "/gc/machine/refreshToken", new { }, machine?.Token, AppGlobals.Version)
                    .GetAwaiter().GetResult();
                var response = JsonConvert.DeserializeObject<JsHandler.RefreshTokenResponse>(json);
                // Unlike the bill check, this comparison is case-sensitive: only "Success" exactly
                // passes.
                if (response != null && response.State == "Success" && response.Content != null)
                {
                    return response.Content;
                }
                Console.WriteLine("[refreshToken] 失敗 State=" + response?.State + " Message=" + response?.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[refreshToken] 例外: " + ex.Message);
            }
            // Any failure, whether a bad State, a null response or an exception, yields null, and
            // Start then leaves all flags off.
            return null;
        }

        /// <summary>
        /// 紙鈔進 escrow：BillCreate 回 2xx 且 State=Success → 收鈔，其他 → 退鈔；連線失敗或回應無法解析記為 unknown。
        /// </summary>
        internal static async Task OnBillEscrowed(string localTxId, int amount)
        {
            var service = new BillDepositService(form1);
            string apiState;
            string apiMessage;
            try
            {
                BillCreateOutcome outcome = await service.SendBillDeposit(amount, form1.promotionCode, localTxId);
                // For example, 200 with State "success" is accepted, and 500 with a parsed body is
                // rejected.
                bool success = outcome.StatusCode >= 200 && outcome.StatusCode <= 299
                    && string.Equals(outcome.Response?.State, "Success", StringComparison.OrdinalIgnoreCase);
                // A transport error or an unparseable body counts as unknown, even with a 2xx
                // status.
                apiState = success ? "accepted" : (outcome.IsTransportError || outcome.ParseFailed ? "unknown" : "rejected");
                // The server's Message is preferred, with the outcome's Detail as a fallback.
                apiMessage = outcome.Response?.Message ?? outcome.Detail;
            }
            catch (Exception ex)
            {
                apiState = "unknown";
                apiMessage = ex.Message;
            }

            if (apiState == "accepted")
            {
                _ba?.TryAcceptBill(localTxId, apiMessage);
                service.NotifyMessageToFrontend(localTxId, amount, apiState, apiMessage, "入鈔成功 " + amount + " 元");
            }
            else
            {
                // Both rejected and unknown outcomes return the bill to the user.
                _ba?.TryRejectBill(localTxId, apiMessage);
                service.NotifyMessageToFrontend(localTxId, amount, apiState, apiMessage, "入鈔失敗，紙鈔已退回");
            }
        }

        public static void ManualCheckUpdate()
        {
            // Checks for updates against the update XML URL from the settings.
            AutoUpdater.Start(AppGlobals.InitSettingObj.updateXmlUrl);
        }
    }
}
