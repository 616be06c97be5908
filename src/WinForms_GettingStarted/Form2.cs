/*
 * Secondary borderless, maximized window that Form1 creates for screen type 10. The constructor
 * reads the serial, token and screen type from machine.txt and the promotion code from
 * promotion.txt. It then loads the event URL in its own browser, with a JsHandler2 and a
 * BoundObject bound for page script. Form1's MyRequestHandler is reused with the parent form, so a
 * crash reloads Form1's start page and back/forward navigation is blocked. form2PlayMusicCallback
 * hands the play-music request back to Form1 on Form1's UI thread.
 */
using AutoUpdaterDotNET;
using CefSharp;
using CefSharp.WinForms;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime;
using System.Windows.Forms;

namespace WinForms_GettingStarted
{
    public partial class Form2 : Form
    {
        /// <summary>
        /// The Form1 that created this window; it receives the play-music callback and backs the
        /// request handler.
        /// </summary>
        Form1 parentForm;

        public ChromiumWebBrowser webview;

        JsHandler2 jsHandler = null;

        string kioskUrl = "";

        bool isKioskMode = true;

        public string shareAccountToken;

        public string promotionCode;

        string paraName;
        string paraValue;

        public Form2(Form1 parentForm, string eventUrl)
        {

            string curDir = AppDomain.CurrentDomain.BaseDirectory;
            string serialFileName = "machine.txt";
            string serialFilePath = Path.Combine(curDir, serialFileName);

            string promotionFileName = "promotion.txt";
            string promotionFilePath = Path.Combine(curDir, promotionFileName);

            this.parentForm = parentForm;
            int screenType;
            // serialKey and screenType are locals and are not used after the file is read; only
            // shareAccountToken and promotionCode are kept in fields.
            screenType = 10;
            string serialKey = "";
            if (File.Exists(serialFilePath))
            {
                try
                {
                    string fileContent = File.ReadAllText(serialFilePath);
                    if (!string.IsNullOrEmpty(fileContent))
                    {
                        machineObject machObj = Newtonsoft.Json.JsonConvert.DeserializeObject<machineObject>(fileContent);
                        if (machObj != null)
                        {
                            serialKey = machObj.OutletId;
                            shareAccountToken = machObj.Token;
                            screenType = machObj.ScreenType;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // 處理讀取檔案時可能發生的錯誤 (例如，檔案被佔用、沒有權限等)
                    MessageBox.Show("讀取檔案時發生錯誤：" + ex.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            if (File.Exists(promotionFilePath))
            {
                try
                {
                    promotionCode = File.ReadAllText(promotionFilePath);
                }
                catch (Exception)
                {
                    // 讀取優惠券檔案發生錯誤時不阻斷啟動流程
                }
            }

            InitializeComponent();

            // paraName holds the event URL; nothing shown here reads it.
            paraName = eventUrl;

            // Created with an empty address; eventUrl is loaded further down, once the handlers
            // are set.
            webview = new ChromiumWebBrowser(string.Empty, requestContext: null);


            Controls.Add(webview);
            this.WindowState = FormWindowState.Maximized;
            this.FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;

            // 設定webview
            webview.MenuHandler = new MenuHandler();
            webview.DragHandler = new DragHandler();
            webview.JsDialogHandler = new DialogHandler();
            webview.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            // This window gets its own JsHandler2, built from this form.
            this.jsHandler = new JsHandler2(this);

            // 設定為 Fill，讓瀏覽器控制項充滿整個剩餘空間
            webview.Dock = System.Windows.Forms.DockStyle.Fill;
            // Loaded before the script objects below are registered.
            webview.Load(eventUrl);


            webview.JavascriptObjectRepository.Register("jsHandler", this.jsHandler, isAsync: true, BindingOptions.DefaultBinder);
            BoundObject boundObjForm = new BoundObject(webview);
            webview.JavascriptObjectRepository.Register("bound", boundObjForm, isAsync: true, BindingOptions.DefaultBinder);
            // Form1's handler, built with the parent form, so back/forward navigation is blocked
            // and a render crash loads Form1's mainScreenUrl into this browser.
            webview.RequestHandler = new Form1.MyRequestHandler(parentForm);

            webview.LoadError += webview_OnLoadError;

            // 瀏覽器初始化完成後重新計算大小
            webview.IsBrowserInitializedChanged += (sender, args) =>
            {
                var chromiumWebBrowser = (ChromiumWebBrowser)sender;
                if (chromiumWebBrowser.IsBrowserInitialized)
                {
                    chromiumWebBrowser.GetBrowser().GetHost().WasResized();
                }
            };


        }

        /// <summary>
        /// JsHandler2.SendEnableMusic 呼叫：交給 Form1（openSound、form1JsCallback），在 Form1 的 UI 執行緒執行。
        /// </summary>
        public void form2PlayMusicCallback()
        {
            // BeginInvoke runs the update on Form1's UI thread without waiting for it.
            parentForm.BeginInvoke((MethodInvoker)(() =>
            {
                parentForm.openSound = true;
                parentForm.form1JsCallback("playMusic");
            }));
        }

        /// <summary>
        /// Returns early for aborted loads and for unknown-scheme errors whose frame URL starts
        /// with mailto; other errors are not shown either.
        /// </summary>
        private void webview_OnLoadError(object sender, LoadErrorEventArgs e)
        {
            // 忽略網路錯誤時的顯示處理
            if (e.ErrorCode == CefErrorCode.Aborted)
            {
                return;
            }
            if (e.ErrorCode == CefErrorCode.UnknownUrlScheme && e.Frame.Url.StartsWith("mailto"))
            {
                return;
            }
            // https://developer.chrome.com/docs/chromium/net-error-codes
            // https://source.chromium.org/chromium/chromium/src/+/main:net/base/net_error_list.h
        }

    }
}
