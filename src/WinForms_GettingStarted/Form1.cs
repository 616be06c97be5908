/*
 * Runs a borderless full-screen window around a CefSharp browser that loads the start page and
 * exposes .NET objects to page script. On the first finished load after a navigation, it pushes
 * machine data read from machine.txt and promotion.txt into the page. The lobby, invoice, idle and
 * home helpers share alreadySendToken, _isInLobby, the idle timer and bill-acceptor listening, and
 * most of them rebuild the browser through NavigateToBrandNewPage, which runs WireUpWebView again.
 * Transition and lock panels are raised above the browser, and game keys become synthetic mouse
 * clicks at coordinates from a JSON layout. Selected media requests are answered from local
 * Resource folders. Main-frame 502/503/504 responses are either retried after a random delay or
 * shown in an error dialog.
 */
using AutoUpdaterDotNET;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.DevTools.Emulation;
using CefSharp.Handler;
using CefSharp.WinForms;
using CoreAudio;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using WinForms_GettingStarted;
using WinForms_GettingStarted.Forms;
using Timer = System.Threading.Timer;

namespace WinForms_GettingStarted
{
    public class Form1 : Form
    {
        /// <summary>
        /// The browser currently shown. NavigateToBrandNewPage disposes and replaces it, and
        /// OnFormClosing disposes it and sets it to null, so code that runs later or on another
        /// thread checks for null or IsDisposed before use. A reference kept from before a rebuild
        /// points at a disposed control.
        /// </summary>
        public ChromiumWebBrowser webview;
        private bool _browserDisposed;
        /// <summary>
        /// Secondary window. The constructor creates it and shows it right away only when its
        /// screenType argument is 10; otherwise it stays null and is handed to FormObj as null.
        /// </summary>
        public Form2 form2;

        // 當前遊戲代碼
        public string gameCode;
        /// <summary>
        /// Raw JSON click layout from the last form1GameCodeCallback. It is set back to null when
        /// it fails to parse, which makes form1GameCodeMouseClickAsync ignore keys.
        /// </summary>
        public string gameKeyPosition;

        /// <summary>
        /// Parsed click layout for the current game. form1GameCodeMouseClickAsync reads it for
        /// every key and clears its startgame point once that point has been clicked.
        /// </summary>
        public gamePosition gamePositionObj;


        /// <summary>
        /// Reset to false whenever a game is entered, and set to true by Form2's play-music
        /// callback.
        /// </summary>
        public bool openSound = false;
        // 當前螢幕尺寸寬
        public int screenFullWidth;
        // 當前螢幕尺寸高
        public int screenFullHeight;
        // 當前全螢幕設定的尺寸
        public int? screenType { get; set; }
        /// <summary>
        /// One-shot System.Threading timer, created disarmed; its callback runs on a thread-pool
        /// thread, not on the UI thread.
        /// </summary>
        private Timer reconnectTimer;
        private bool reconnecting = false;
        /// <summary>
        /// 計數input push key Code
        /// </summary>
        private int lastPressedKeyCode;

        /// <summary>
        /// 鍵盤Key Down 輸入進度
        /// </summary>
        public bool jiliProgressComplete = false;

        /// <summary>
        /// 限制key按下進入次數
        /// </summary>
        private DateTime lastKeyPressTime = DateTime.Now;
        private readonly TimeSpan minKeyPressInterval = TimeSpan.FromMilliseconds(2000); // 2s

        // token 更新計時器
        private Timer _tokenRefreshTimer;

        /// <summary>
        /// 存放機台序號檔名
        /// </summary>
        public string jsonMachine= "";
        /// <summary>
        /// 啟動遊戲時的會員token
        /// </summary>
        public string memberToken;

        /// <summary>
        /// 紙鈔最新一筆訂單交易編號
        /// </summary>
        public string transactionKey;
        public volatile string machineNonce;
        /// <summary>
        /// 502 / 503 / 504 自動重試計時器；只建一次，重試時重設 Interval 後 Start。
        /// </summary>
        internal System.Windows.Forms.Timer _retry502Timer;
        // 502 重試專用 RNG
        private static readonly Random _retry502Rng = new Random();

        /// <summary>
        /// TopMost 狀態守護。
        /// </summary>
        private TopMostKeeper _topMostKeeper;
        /// <summary>
        /// 觸控失活 → 自動恢復。
        /// </summary>
        private TouchWatchdog _touchWatchdog;

        /// <summary>
        /// 502 重試時要重新載入的網址。
        /// </summary>
        internal string _retry502Url;

        /// <summary>
        /// Account token taken from the Token field of machine.txt and passed as the second
        /// argument of window.handleSerialKey.
        /// </summary>
        public string shareAccountToken;
        /// <summary>
        /// Set only by RestartApp. OnFormClosing uses it to choose the flush reason, and
        /// OnFormClosed relaunches the executable when it is set.
        /// </summary>
        private bool _restartRequested;
        /// <summary>
        /// Set by AppReadyCallback. volatile makes a write on one thread visible to reads on
        /// another. OnFormClosing flushes the message recorder only when this is true.
        /// </summary>
        private volatile bool _frontendReady;

        /// <summary>
        /// 手動重啟 app：設定旗標後 Close()，
        /// OnFormClosed 收到旗標後起新 process 並 Environment.Exit(0)。
        /// </summary>
        public void RestartApp()
        {
            // The flag has to be set before Close, because OnFormClosing and OnFormClosed read it
            // while the close runs. Close called from code reports CloseReason.UserClosing, so the
            // flush in OnFormClosing still runs, with the restart reason.
            _restartRequested = true;
            Close();
        }
        /// <summary>
        /// Created once in the constructor and registered again by every WireUpWebView call, so
        /// each rebuilt browser binds this same instance under the name jsHandler.
        /// </summary>
        JsHandler jsHandler = null;


        /// <summary>
        /// 30-second monitor timer. AutoReset is off and the Elapsed handler restarts it at the end
        /// of each round, so rounds never overlap.
        /// </summary>
        private System.Timers.Timer _statsTimer;
        /// <summary>
        /// The monitor round returns at once while this is true.
        /// </summary>
        private bool _isCleaning = false;

        // Memory thresholds
        private readonly int maxHeapMB = 1400;
        private const double thresholdRatio = 0.70; // Cleanup when working set reaches 70% of max heap

        /// <summary>
        /// Recreated by each WireUpWebView for the new browser. The error dialogs and the reconnect
        /// timer call Retry and RestartApp on whichever instance is current when they run.
        /// </summary>
        public BoundObject boundObj;

        /// <summary>
        /// True while mobile emulation overrides are applied. EnableMobileEmulation and
        /// ClearEmulation reload the page only when they change this flag, and AddressChanged
        /// clears the emulation when the lobby is reached.
        /// </summary>
        public bool _isEmulationActive = false;
        /// <summary>
        /// Start page from the init settings. It is the startup page when no WebUrl is set, the
        /// target of the hidden home button, and the page reloaded after a render-process crash.
        /// </summary>
        public string mainScreenUrl = "";

        /// <summary>
        /// Holds 1 or 0, written by form1KeyEnableCallback; any value other than 1 is stored as 0.
        /// </summary>
        public int isKeyboardAllow = 1;

        /// <summary>
        /// OutletId from machine.txt, sent as the first argument of window.handleSerialKey.
        /// </summary>
        public string serialKey = "";
        /// <summary>
        /// Whole text of promotion.txt, unchanged, sent as the third argument of
        /// window.handleSerialKey; it keeps its previous value when the file cannot be read.
        /// </summary>
        public string promotionCode = "";

        // 備分 token argument
        internal string sessionKeypadPass;
        /// <summary>
        /// Replaced in the constructor by Program._enableManualDeposit and sent to the page as the
        /// seventh handleSerialKey argument, 1 or 0.
        /// </summary>
        internal bool EnableManualDeposit = true;

        public string depositUuid = "";
        /// <summary>
        /// Makes LoadingStateChanged send the machine data only once. Every navigation helper
        /// clears it before navigating, so the next finished load sends the data again; a plain
        /// in-page navigation does not.
        /// </summary>
        private bool alreadySendToken = false;
        public bool isKioskMode= true;

        /// <summary>
        /// Program._webUrl, or null when that is empty. When set, it becomes the startup page,
        /// enables the hidden home button and lets AddressChanged track lobby entry for the idle
        /// timer.
        /// </summary>
        internal string WebUrl;

        /// <summary>
        /// Invoice details of the current user. A blank Email means no invoice has been verified,
        /// and bill listening is then kept off; GoToInvoicePageCallback clears the whole object.
        /// </summary>
        internal JsHandler.InvoiceInfo invoiceInfo;

        /// <summary>
        /// Read only once, by InitNetSignalButton during construction; changing it later neither
        /// adds nor removes the button.
        /// </summary>
        public bool enableNetSignal = true;

        #region 合成滑鼠長按狀態
        /// <summary>
        /// True after a synthetic left press was sent with no release. ReleaseHeldSyntheticButton
        /// sends that release at _syntheticHeldX/_syntheticHeldY before any new synthetic click,
        /// browser rebuild, lock or lobby/invoice navigation, so a held button does not carry over.
        /// </summary>
        private bool _syntheticLeftHeld;
        private int _syntheticHeldX;
        private int _syntheticHeldY;
        /// <summary>
        /// Time the hold began. DateTime.MinValue means unknown and is logged as -1 seconds.
        /// </summary>
        private DateTime _syntheticHeldAt = DateTime.MinValue;
        /// <summary>
        /// Serializes the appends that SynLog makes to the shared daily log file across threads.
        /// </summary>
        private static readonly object _synLogLock = new object();
        #endregion

        #region 閒置偵測

        /// <summary>
        /// Recreated by every StartIdleTimer call and disposed by StopIdleTimer; null while idle
        /// detection is off.
        /// </summary>
        private System.Windows.Forms.Timer _idleTimer;
        /// <summary>
        /// True while the user is in the lobby. AddressChanged acts only when this flag changes,
        /// and OnIdleTimerTick does nothing while it is false.
        /// </summary>
        private bool _isInLobby;
        /// <summary>
        /// Time of the last user activity, updated by ResetIdleActivity and by StartIdleTimer.
        /// </summary>
        private DateTime _lastActivity = DateTime.Now;

        #endregion

        #region 可隱藏的Button HomeButton 最左鍵
        /// <summary>
        /// Created only when WebUrl is set. It is hidden after a successful password entry and
        /// shown again when returning to the idle or invoice page.
        /// </summary>
        private System.Windows.Forms.Button _hiddenHomeButton;
        #endregion

        #region 鎖機 overlay
        /// <summary>
        /// Black full-window panel that blocks the browser while the machine is locked.
        /// </summary>
        private System.Windows.Forms.Panel pnlLockOverlay;
        #endregion

        #region 過場遮罩（換頁視覺補償）
        // 換頁時在 webview 之上疊一層全黑過場遮罩，新頁就緒（或逾時兜底）再收掉。
        private System.Windows.Forms.Panel pnlTransitionOverlay;
        /// <summary>
        /// Safety timer that hides the transition panel when no finished load arrives within
        /// TransitionOverlayTimeoutMs.
        /// </summary>
        private System.Windows.Forms.Timer _transitionTimeoutTimer;
        private const int TransitionOverlayTimeoutMs = 8000;
        #endregion

        #region 網路訊號 button
        private System.Windows.Forms.Panel _pnlNetSignal;
        /// <summary>
        /// For these screen types the signal icon is 48 px, placed top-left 96 px from the left
        /// edge; every other type gets a 24 px icon anchored top-right.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> NetSignalTopLeftScreenTypes = new System.Collections.Generic.HashSet<int> { 2, 6, 7, 9, 10 };
        #endregion

        #region Local 圖片/影片白名單 constant

        /// <summary>
        /// Game video base names, without extension and compared case-insensitively, that may be
        /// served from Resource\game_video.
        /// </summary>
        private static readonly string[] GameVideoWhiteList =
        {
            "OKGO_SLOT05",
        };

        /// <summary>
        /// Extensions, compared case-insensitively, that may be served from Resource\campaigns;
        /// files with any other extension are fetched from the network.
        /// </summary>
        private static readonly string[] CampaignMediaExtensions =
        {
            ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".webm",
        };

        /// <summary>
        /// Extensions that may be served from Resource\sounds.
        /// </summary>
        private static readonly string[] SoundsMediaExtensions =
        {
            ".mp3",
        };

        #endregion

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The constructor works in a fixed order. It places the window and starts the TopMost
        /// keeper, builds the browser with its handlers, loads the starting URL, and adds the
        /// optional home button, the overlay panels and the signal icon. The form is shown before
        /// the constructor returns, and the memory monitor starts last.
        /// </summary>
        [Obsolete]
        public Form1(initSetting initSettingObj, int screenType, string eventUrl)
        {
            InitializeComponent();

            // 502（/ 503 / 504）自動重試 timer：只建一次
            _retry502Timer = new System.Windows.Forms.Timer();
            // The Tick handler is attached only here. Webview_FrameLoadEnd just changes Interval
            // and restarts the same timer, so retries never stack handlers.
            _retry502Timer.Tick += Retry502Timer_Tick;
            // Runs before the browser exists: it picks the screen, sets borderless bounds and
            // starts the TopMost and touch helpers.
            initForm();
            // Force 輸入法為英文，避免影響密碼等英數輸入
            ForceInputLanguageToEnglish();

            // The int parameter screenType shadows the nullable screenType property here; the
            // property is filled later from machine.txt.
            if (screenType == 10)
            {
                form2 = new Form2(this, eventUrl);
            }
            mainScreenUrl = initSettingObj.mainScreenUrl;

            // Created with an empty address and loaded further down, after WireUpWebView has
            // attached the handlers and bound objects.
            webview = new ChromiumWebBrowser(string.Empty, requestContext: null);
            // Has to exist before WireUpWebView runs, because that method registers it with the
            // browser.
            jsHandler = new JsHandler(this);
            WireUpWebView();

            this.Controls.Add(webview);

            WebUrl = string.IsNullOrEmpty(Program._webUrl) ? null : Program._webUrl;
            EnableManualDeposit = Program._enableManualDeposit;

            // WebUrl is loaded when set; otherwise mainScreenUrl is loaded.
            string startupUrl = !string.IsNullOrEmpty(WebUrl) ? WebUrl : mainScreenUrl;
            webview.Load(startupUrl);

            // Creates the reconnect timer in its disarmed state.
            SetupReconnectTimer();

            // 隱藏大廳按鈕（只有 WebUrl 下需要）
            if (!string.IsNullOrEmpty(WebUrl))
            {
                // Needed only in the WebUrl flow, where the button leads to mainScreenUrl behind a
                // password.
                InitHiddenHomeButton();
            }

            webview.Focus();
            if (form2 != null)
            {
                form2.Show();
            }

            // 鎖機遮罩 panel
            InitLockOverlayPanel();

            // 過場遮罩 panel（內建 8s 安全逾時）
            InitTransitionOverlayPanel();

            // 網路訊號 button
            InitNetSignalButton(screenType);


            // Shown from inside the constructor, so the window is visible before the caller
            // receives the instance.
            this.Show();
            // window resize event
            this.Resize += (s, e) =>
            {
                // The browser host exists only after initialization. Before that there is nothing
                // to resize, and IsBrowserInitializedChanged sends the resize instead.
                if (webview != null && webview.IsBrowserInitialized)
                {
                    webview.GetBrowser().GetHost().WasResized();
                }
            };
            // KeyDown 回報閒置 reset
            KeyPreview = true;
            // KeyPreview lets the form's KeyDown see keys sent to its focused WinForms child
            // controls. Both handlers only record activity for the idle check.
            this.KeyDown += (s, e) => ResetIdleActivity();
            this.MouseClick += (s, e) => ResetIdleActivity();

            // Starts the 30-second memory log of the browser subprocesses.
            StartMonitoring(this);
        }

        #region 換頁過場遮罩

        /// <summary>
        /// 滿版黑色過場遮罩。加進 Controls 後用 BringToFront 浮在 webview 上。
        /// </summary>
        private void InitTransitionOverlayPanel()
        {
            var lblMsg = new System.Windows.Forms.Label
            {
                Text = "載入中…",
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.Black,
                Font = new System.Drawing.Font("Microsoft JhengHei", 28f),
                Dock = System.Windows.Forms.DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            // Hidden until ShowTransitionOverlay is called; added to Controls once and reused for
            // every page change.
            pnlTransitionOverlay = new System.Windows.Forms.Panel
            {
                BackColor = System.Drawing.Color.Black,
                Dock = System.Windows.Forms.DockStyle.Fill,
                TabStop = false,
                Visible = false
            };
            pnlTransitionOverlay.Controls.Add(lblMsg);
            this.Controls.Add(pnlTransitionOverlay);

            // 兜底 timer：若沒收到載入完成，最多蓋住 8s 就主動收掉
            _transitionTimeoutTimer = new System.Windows.Forms.Timer
            {
                Interval = TransitionOverlayTimeoutMs
            };
            // Does not stop the timer itself; HideTransitionOverlay stops it on every call.
            _transitionTimeoutTimer.Tick += (s, e) =>
            {
                System.Console.WriteLine($"[TRANSITION] 遮罩逾時 {TransitionOverlayTimeoutMs}ms 未收到載入完成，強制收掉");
                HideTransitionOverlay();
            };
        }

        /// <summary>顯示過場遮罩（換頁開始時呼叫）。</summary>
        public void ShowTransitionOverlay()
        {
            // Returns without doing anything when called before InitTransitionOverlayPanel has
            // run.
            if (pnlTransitionOverlay == null) return;
            pnlTransitionOverlay.Visible = true;
            pnlTransitionOverlay.BringToFront();
            // Stop followed by Start restarts the full 8-second window, so a second page change
            // extends the cover instead of keeping the first deadline.
            _transitionTimeoutTimer.Stop();
            _transitionTimeoutTimer.Start();
        }

        /// <summary>
        /// 收掉過場遮罩（回主線程；鎖機正在顯示時把鎖機拉回前景）。
        /// </summary>
        public void HideTransitionOverlay()
        {
            // Does nothing before the panel exists, or once the form has no live handle, since
            // BeginInvoke needs a handle.
            if (pnlTransitionOverlay == null || IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                // Can be called from browser event threads or from the timer. The call is posted
                // back to the form's thread and returns at once.
                BeginInvoke(new MethodInvoker(HideTransitionOverlay));
                return;
            }
            // The timer is stopped even when the panel is already hidden, so a late load end also
            // cancels a pending timeout.
            _transitionTimeoutTimer.Stop();
            if (!pnlTransitionOverlay.Visible) return;
            pnlTransitionOverlay.Visible = false;
            // Showing the transition panel raised it above the lock panel, so the lock panel is
            // raised again. Focus goes back to the browser only when no lock is shown.
            if (pnlLockOverlay != null && pnlLockOverlay.Visible)
            {
                pnlLockOverlay.BringToFront();
            }
            else if (webview != null && !webview.IsDisposed)
            {
                webview.Focus();
            }
        }

        #endregion

        /// <summary>
        /// Adds a 53 px square button at the top-left corner; clicking it starts the password flow
        /// in OnHiddenHomeButtonClick.
        /// </summary>
        private void InitHiddenHomeButton()
        {
            _hiddenHomeButton = new System.Windows.Forms.Button();
            _hiddenHomeButton.Text = "🏠";
            _hiddenHomeButton.Width = 53;
            _hiddenHomeButton.Height = 53;
            _hiddenHomeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _hiddenHomeButton.FlatAppearance.BorderSize = 0;
            _hiddenHomeButton.BackColor = System.Drawing.Color.FromArgb(76, 175, 80);
            _hiddenHomeButton.ForeColor = System.Drawing.Color.White;
            _hiddenHomeButton.Font = new System.Drawing.Font("Segoe UI Emoji", 16f);
            _hiddenHomeButton.TabStop = false;
            _hiddenHomeButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            _hiddenHomeButton.Left = 0;
            _hiddenHomeButton.Top = 0;
            _hiddenHomeButton.Click += OnHiddenHomeButtonClick;

            this.Controls.Add(_hiddenHomeButton);
            // BringToFront keeps the button above the docked browser, which fills the whole client
            // area.
            _hiddenHomeButton.BringToFront();
        }

        /// <summary>
        /// 網路訊號 button：依 screenType 放在左上或右上，自繪訊號圖示，點擊開啟 ping 狀態視窗。
        /// </summary>
        private void InitNetSignalButton(int screenType)
        {
            // When disabled, no icon is created and NetSignal is not started.
            if (!enableNetSignal)
            {
                return;
            }
            _pnlNetSignal = new System.Windows.Forms.Panel();
            _pnlNetSignal.TabStop = false;
            _pnlNetSignal.Cursor = System.Windows.Forms.Cursors.Hand;

            if (NetSignalTopLeftScreenTypes.Contains(screenType))
            {
                _pnlNetSignal.Width = 48;
                _pnlNetSignal.Height = 48;
                _pnlNetSignal.BackColor = System.Drawing.Color.FromArgb(47, 40, 33);
                _pnlNetSignal.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
                _pnlNetSignal.Left = 96;
                _pnlNetSignal.Top = 0;
            }
            else
            {
                _pnlNetSignal.Width = 24;
                _pnlNetSignal.Height = 24;
                _pnlNetSignal.BackColor = System.Drawing.Color.FromArgb(48, 48, 48);
                _pnlNetSignal.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
                // Left is computed from the client width at creation; the right anchor then keeps
                // the icon at the right edge when the form is resized.
                _pnlNetSignal.Left = this.ClientSize.Width - _pnlNetSignal.Width;
                _pnlNetSignal.Top = 0;
            }

            // Paints from NetSignal.Bars on every repaint; OnNetSignalUpdated only asks for a
            // repaint.
            _pnlNetSignal.Paint += (s, e) => NetSignal.DrawWifiIcon(e.Graphics, _pnlNetSignal.ClientRectangle, NetSignal.Bars);
            _pnlNetSignal.Click += OnNetSignalClick;
            this.Controls.Add(_pnlNetSignal);
            _pnlNetSignal.BringToFront();
            // Subscribes to a static event. OnFormClosing unsubscribes and stops NetSignal, so the
            // closed form is no longer referenced from it.
            NetSignal.Updated += OnNetSignalUpdated;
            NetSignal.Start();
        }

        /// 網路狀態更新 → 重繪訊號圖示。
        private void OnNetSignalUpdated()
        {
            // Skips the repaint once the panel has been disposed.
            if (_pnlNetSignal != null && !_pnlNetSignal.IsDisposed)
            {
                _pnlNetSignal.Invalidate();
            }
        }

        /// <summary>
        /// Tapping the icon counts as activity and opens the ping status window modally; the using
        /// block disposes the window after it closes.
        /// </summary>
        private void OnNetSignalClick(object sender, EventArgs e)
        {
            ResetIdleActivity();
            using (var dlg = new PingStatusForm())
            {
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// 鎖機遮罩 panel 初始化。Visible=false 預設隱藏；
        /// ShowMachineLockOverlay 時拉到最上層蓋住 webview。
        /// </summary>
        private void InitLockOverlayPanel()
        {
            var lblMsg = new System.Windows.Forms.Label
            {
                Text = "鎖機，請聯繫現場人員",
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("微軟正黑體", 28f, System.Drawing.FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Dock = System.Windows.Forms.DockStyle.Fill,
                TabStop = false,
                BackColor = System.Drawing.Color.Black

            };

            var btnClose = new System.Windows.Forms.Button
            {
                Text = "關閉 APP",
                Width = 160,
                Height = 44,
                Anchor = System.Windows.Forms.AnchorStyles.None,
                TabStop = false,
                Font = new System.Drawing.Font("微軟正黑體", 14f),
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.Black,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat
            };
            btnClose.FlatAppearance.BorderColor = System.Drawing.Color.White;
            // Sends the close command through Program.jsHandler, not through this form's jsHandler
            // field; nothing happens when Program.jsHandler is null.
            btnClose.Click += (s, e) => Program.jsHandler?.SendCloseApp();

            // Three rows: the message fills the remaining height, the button gets an 80 px row,
            // and a 250 px bottom row stays empty, which lifts the message and button above the
            // center.
            var tlp = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                BackColor = System.Drawing.Color.Black,
                RowCount = 3,
                ColumnCount = 1
            };
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 80f));
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 250f));
            tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
            tlp.Controls.Add(lblMsg, 0, 0);
            tlp.Controls.Add(btnClose, 0, 1);

            pnlLockOverlay = new System.Windows.Forms.Panel
            {
                BackColor = System.Drawing.Color.Black,
                Dock = System.Windows.Forms.DockStyle.Fill,
                TabStop = false,
                Visible = false
            };
            // Swallows keys while the panel has focus; ShowMachineLockOverlay gives it focus for
            // this reason.
            pnlLockOverlay.KeyDown += (s, e) =>
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            };
            pnlLockOverlay.Controls.Add(tlp);
            this.Controls.Add(pnlLockOverlay);

            // Debug: 鎖機 overlay 測試按鈕 — 只在 Program.IsDebugMode 時顯示
            if (Program.IsDebugMode)
            {
                // Debug-only buttons for testing the lock. The lock button first stops bill
                // listening, then covers the screen.
                var btnTestLock = new System.Windows.Forms.Button
                {
                    Text = "[TEST] 鎖機",
                    Width = 100,
                    Height = 30,
                    Top = 100,
                    Left = 100,
                    TabStop = false
                };
                btnTestLock.Click += (s, e) =>
                {
                    Program._ba?.StopBackgroundListening();//鎖機時關閉硬幣連線
                    ShowMachineLockOverlay();
                };
                this.Controls.Add(btnTestLock);
                btnTestLock.BringToFront();

                var btnTestUnlock = new System.Windows.Forms.Button
                {
                    Text = "[TEST] 解鎖",
                    Width = 100,
                    Height = 30,
                    TabStop = false,
                    Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right
                };
                // The unlock button hides the panel and restarts bill listening only when the bill
                // acceptor is enabled.
                btnTestUnlock.Click += (s, e) => { 
                    HideMachineLockOverlay();
                    if (Program._enableBillAcceptor)
                    {
                        Program._ba?.StartBackgroundListening();
                    }
                
                };
                // Placed on the lock panel itself, so it stays clickable while the lock covers
                // everything else.
                pnlLockOverlay.Controls.Add(btnTestUnlock);
                btnTestUnlock.BringToFront();
            }

        }

        /// <summary>
        /// 顯示鎖機遮罩。
        /// </summary>
        public void ShowMachineLockOverlay()
        {
            // Invoke blocks the calling thread until the panel is shown.
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)(() => ShowMachineLockOverlay()));
                return;
            }

            // 鎖機前先放開合成的長按
            ReleaseHeldSyntheticButton();
            // Visibility, z-order and focus are set together. Without BringToFront other controls
            // could stay above the panel, and without focus its key swallowing would not apply.
            pnlLockOverlay.Visible = true;
            pnlLockOverlay.BringToFront();
            pnlLockOverlay.Focus();
        }

        /// <summary>
        /// 關閉鎖機遮罩。
        /// </summary>
        public void HideMachineLockOverlay()
        {
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)(() => HideMachineLockOverlay()));
                return;
            }
            // Only hides the panel; the caller restores bill listening and browser focus.
            pnlLockOverlay.Visible = false;
        }

        /// <summary>
        /// Runs only when the keypad is enabled and no password has been entered in this session.
        /// The idle timeout clears sessionKeypadPass and shows the button again.
        /// </summary>
        private async void OnHiddenHomeButtonClick(object sender, EventArgs e)
        {
            if (!Program._enableKeypad) return;
            if (sessionKeypadPass != null) return;

            // 1) 先驗證密碼
            using (var verifyForm = new FunctionCodeForm(KeypadMode.VerifyPassword, null, this))
            {
                verifyForm.ShowDialog(this);
                // A null Result means the dialog closed without an answer; that case and a failed
                // check both end the flow.
                if (verifyForm.Result == null || !verifyForm.Result.Success) return;

                // 2) 若是預設密碼，彈新密碼輸入
                if (string.Equals(verifyForm.Result.Type, "default", StringComparison.OrdinalIgnoreCase))
                {
                    // A result type of default, in any letter case, means the default password was
                    // entered. A new password must then be set, and that new one becomes the
                    // session password.
                    using (var changeForm = new FunctionCodeForm(KeypadMode.SetNewPassword, null, this))
                    {
                        changeForm.ShowDialog(this);
                        if (changeForm.Result == null || !changeForm.Result.Success) return;
                        sessionKeypadPass = changeForm.Result.EnteredPass;
                    }
                }
                else
                {
                    sessionKeypadPass = verifyForm.Result.EnteredPass;
                }
            }

            // 3) 隱藏大廳按鈕並導向 URL
            if (_hiddenHomeButton != null) _hiddenHomeButton.Visible = false;
            // The current browser is reused here, not rebuilt, so alreadySendToken keeps its
            // value.
            webview.Load(mainScreenUrl);
        }

        /// <summary>
        /// Escapes a value for use inside a single-quoted JavaScript literal in the handleSerialKey
        /// call; null becomes an empty string. For example, O'Neil becomes O\'Neil, so the quote
        /// cannot end the literal early.
        /// </summary>
        private static string JsStr(string value)
        {
            return System.Web.HttpUtility.JavaScriptStringEncode(value ?? "");
        }

        #region 處理 webview 相關事件
        /// <summary>
        /// 設定webview相關參數
        /// </summary>
        private void WireUpWebView()
        {
            // Runs for every new browser instance, from the constructor and from
            // NavigateToBrandNewPage, and attaches all handlers to the browser held in webview at
            // that moment. The machine and promotion files are read again on each first finished
            // load, so changes to them are picked up after the next navigation helper call.
            string curDir = AppDomain.CurrentDomain.BaseDirectory;
            string serialFileName = "machine.txt";
            string serialFilePath = Path.Combine(curDir, serialFileName);
            string promotionFileName = "promotion.txt";
            string promotionFilePath = Path.Combine(curDir, promotionFileName);

            webview.MenuHandler = new MenuHandler();
            // 設定LifeSpan Handler 它會開啟新的視窗在new webview
            webview.LifeSpanHandler = new LifeSpanHandler();
            // 設定滑鼠拖住移動視窗
            webview.DragHandler = new DragHandler();
            // 設定在webview使用 alert() 時。跳出對話窗，需要手動按ok
            webview.JsDialogHandler = new DialogHandler();

            webview.Dock = DockStyle.Fill;
            // Legacy binding exposes the registered objects to page script without an explicit
            // bind call.
            webview.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            // Registered as asynchronous, so page calls into it return promises.
            webview.JavascriptObjectRepository.Register("jsHandler", jsHandler, true, BindingOptions.DefaultBinder);
            boundObj = new BoundObject(webview);
            // A new BoundObject for this browser replaces the previous one in the boundObj field.
            webview.JavascriptObjectRepository.Register("bound", boundObj, true, null);
            // The request handler holds this form, so its crash reload always uses the current
            // mainScreenUrl.
            webview.RequestHandler = new MyRequestHandler(this);

            // When loading stops, the transition cover is hidden. If machine data has not been
            // sent since the last navigation helper call, the files are read and their values
            // pushed into the page.
            webview.LoadingStateChanged += async (obj, args) =>
            {
                if (!args.IsLoading)
                {
                    // 新頁就緒 → 收掉換頁過場遮罩
                    HideTransitionOverlay();

                    // 如果webview載入完成而且沒有送過token 就送token
                    if (!alreadySendToken)
                    {
                        if (File.Exists(serialFilePath))
                        {
                            try
                            {
                                // The raw text is kept in jsonMachine even when it does not parse.
                                jsonMachine = File.ReadAllText(serialFilePath);
                                if (!string.IsNullOrEmpty(jsonMachine))
                                {
                                    machineObject machObj = JsonConvert.DeserializeObject<machineObject>(jsonMachine);
                                    if (machObj != null)
                                    {
                                        serialKey = machObj.OutletId;
                                        // A transaction key already set at runtime is not replaced
                                        // by the one stored in the file.
                                        if (string.IsNullOrEmpty(transactionKey))
                                        {
                                            transactionKey = machObj.TransactionKey;
                                        }
                                        shareAccountToken = machObj.Token;

                                        // Sets the nullable property; while it stays null the page
                                        // receives 0.
                                        screenType = machObj.ScreenType;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A read or parse error shows a message box. The page still
                                // receives whatever values the fields already hold.
                                MessageBox.Show("讀取檔案時發生錯誤：" + ex.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        if (File.Exists(promotionFilePath))
                        {
                            try
                            {
                                // An unreadable promotion file is ignored, and promotionCode keeps
                                // its previous value.
                                promotionCode = File.ReadAllText(promotionFilePath);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // Argument order is serial, token, promotion, screenType (0 when null),
                        // then the bill acceptor, keypad and manual deposit flags as 1 or 0. With
                        // serial A1, token t, no promotion, no screen type and flags on, off, on,
                        // the script is window.handleSerialKey('A1','t','',0,1,0,1);
                        webview.ExecuteScriptAsync(
                        $"window.handleSerialKey('{JsStr(serialKey)}','{JsStr(shareAccountToken)}','{JsStr(promotionCode)}',{screenType ?? 0}," +
                       $"{(Program._enableBillAcceptor ? 1 : 0)}," +
                       $"{(Program._enableKeypad ? 1 : 0)}," +
                       $"{(EnableManualDeposit ? 1 : 0)});");
                        webview.ExecuteScriptAsync($"window.handleFeatureFlag('WITHDRAW_BTN_SHOW',{(Program._enableWithdrawBtn ? 1 : 0)});");
                        // Set right after the scripts are queued; ExecuteScriptAsync does not wait
                        // for them to run.
                        alreadySendToken = true;
                    }
                }
            };

            // Only http and https addresses are recorded. Main-frame loads update LastMainUrl and
            // subframe loads update LastIFrameUrl on the bound object.
            webview.FrameLoadStart += (s, e) =>
            {
                // 1. 過濾掉非網頁協定，避免載入 chrome://newtab 造成 404
                if (e.Url.StartsWith("http"))
                {
                    if (e.Frame.IsMain)
                    {
                        // 更新 C# 中的「主網頁」紀錄
                        boundObj.LastMainUrl = e.Url;
                    }
                    else
                    {
                        // 更新 C# 中的「內嵌網頁 (遊戲)」紀錄
                        boundObj.LastIFrameUrl = e.Url;
                    }
                }
            };

            // On every address change, the URL is recorded, lobby entry and exit are tracked for
            // idle detection and bill listening, and mobile emulation is dropped when the lobby is
            // reached.
            webview.AddressChanged += async (s, e) =>
            {
                // 只有在網址存在時才進行判斷
                if (e.Address.StartsWith("http"))
                {
                    // 1. 更新路由
                    boundObj.LastMainUrl = e.Address;
                    Console.WriteLine("偵測到路由變化: " + e.Address);

                    try
                    {
                        // Lobby means the path, trimmed of slashes, ends with lobby in any letter
                        // case. /app/Lobby/ gives app/Lobby and matches, /mylobby also matches,
                        // and /lobby/room does not.
                        var uri = new Uri(e.Address);

                        // 判斷是否到達大廳
                        bool isAtLobby = uri.AbsolutePath.Trim('/').EndsWith("lobby", StringComparison.OrdinalIgnoreCase);

                        // Lobby tracking applies only in the WebUrl flow or in invoice mode.
                        if (!string.IsNullOrEmpty(WebUrl) || Program._enabledInvoice)
                        {
                            // Acts only when the state changes. Entering sets _isInLobby, so
                            // further lobby addresses do nothing until the user leaves.
                            if (isAtLobby && !_isInLobby)
                            {
                                // 進大廳 → 啟動閒置計時 + 背景監聽點鈔機
                                _isInLobby = true;
                                // The WinForms timer has to be created on the UI thread, so the
                                // call is marshalled there with a blocking Invoke.
                                this.Invoke((MethodInvoker)(() => StartIdleTimer()));

                                if (!Program._enabledInvoice)
                                {
                                    if (Program._enableBillAcceptor)
                                    {
                                        Program._ba?.StartBackgroundListening();
                                    }
                                }
                                else
                                {
                                    // 發票模式：email 為空表示使用者未驗證發票，不開啟聽鈔
                                    bool emailIsNull = string.IsNullOrWhiteSpace(invoiceInfo?.Email);
                                    // In invoice mode, listening starts only when the acceptor is
                                    // enabled and an email is present. A blank email stops
                                    // listening even if it was running, and with an email present
                                    // but the acceptor disabled, listening is left as it is.
                                    if (Program._enableBillAcceptor && !emailIsNull)
                                    {
                                        Program._ba?.StartBackgroundListening();
                                    } else if (emailIsNull)
                                    {
                                        Program._ba?.StopBackgroundListening();
                                    }
                                    
                                }

                                Console.WriteLine($"[IdleTimer] 進入大廳，啟動閒置偵測");
                            }
                            else if (!isAtLobby && _isInLobby)
                            {
                                // 離開大廳 → 結束閒置計時
                                _isInLobby = false;
                                this.Invoke((MethodInvoker)(() => StopIdleTimer()));
                                Console.WriteLine($"[IdleTimer] 離開大廳，停止閒置偵測");
                            }
                        }

                        if (_isEmulationActive)
                        {
                            // Emulation is cleared on reaching the lobby in every mode.
                            // ClearEmulation reloads the page because the flag is still true at
                            // that point, and the flag is then set to false again.
                            if (isAtLobby)
                            {
                                Console.WriteLine($"偵測到回首頁，正在重設模擬設定...");
                                await ClearEmulation();
                                _isEmulationActive = false;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("解析網址發生錯誤: " + ex.Message);
                    }

                }
            };
            // Handles network-level load errors; HTTP error status codes are handled by
            // Webview_FrameLoadEnd.
            webview.LoadError += webview_OnLoadError;

            // 主頁面 502 / 503 / 504 偵測與重試
            webview.FrameLoadEnd += Webview_FrameLoadEnd;
            // 設定鍵盤事件
            webview.KeyboardHandler = new KeyboardHandler(this);
            webview.JavascriptObjectRepository.ResolveObject += (object sender, CefSharp.Event.JavascriptBindingEventArgs e) =>
            {
                // formObj is created only when page script asks for it, as a new FormObj wrapping
                // this form and form2, which may be null.
                if (e.ObjectName == "formObj")
                {
                    FormObj formObj = new FormObj(this, form2);
                    e.ObjectRepository.Register(e.ObjectName, formObj, isAsync: true, CefSharp.BindingOptions.DefaultBinder);
                }
            };

            // 瀏覽器初始化完成後登記視窗並重新計算大小
            webview.IsBrowserInitializedChanged += (sender, args) =>
            {
                var chromiumWebBrowser = (ChromiumWebBrowser)sender;
                // Registers the native browser window with the message recorder and sends
                // WasResized, so the browser picks up the size the control already has.
                if (chromiumWebBrowser.IsBrowserInitialized)
                {
                    // WindowMessageRecorder：登記此 CEF 主視窗給訊息記錄服務（診斷用）
                    var browser = chromiumWebBrowser.GetBrowser();
                    WinForms_GettingStarted.Services.WindowMessageRecorderService.TrackWindow(
                        browser.GetHost().GetWindowHandle(), "CEF", browser.Identifier);
                    browser.GetHost().WasResized();
                }
            };
        }
        #endregion
        /// <summary>
        /// Outside invoice mode, idle detection needs both WebUrl and the keypad; otherwise this
        /// returns without touching an existing timer.
        /// </summary>
        internal void StartIdleTimer()
        {
            // 非發票模式且沒有 WebUrl 或未啟用 keypad 時不啟動閒置計時
            if (!Program._enabledInvoice && (string.IsNullOrEmpty(WebUrl) || !Program._enableKeypad)) return;
            // Any previous timer is stopped first, so repeated calls never leave two timers
            // running.
            StopIdleTimer();
            _lastActivity = DateTime.Now;

            // Checks every 10 minutes (every minute in debug). A tick fires the timeout once at
            // least 1 minute has passed since the last activity. So in release mode, activity at 0
            // s leads to a timeout at 600 s, while activity at 599.5 s does not, and the next
            // chance is at 1200 s.
            _idleTimer = new System.Windows.Forms.Timer { Interval = Program.IsDebugMode ? 60000 : 600000 };
            _idleTimer.Tick += OnIdleTimerTick;
            _idleTimer.Start();
        }

        /// <summary>
        /// Does nothing when no timer exists; afterwards _idleTimer is null.
        /// </summary>
        private void StopIdleTimer()
        {
            if (_idleTimer != null)
            {
                _idleTimer.Stop();
                _idleTimer.Dispose();
                _idleTimer = null;
            }
        }

        /// <summary>
        /// Acts only while in the lobby. On timeout it stops the timer, clears the session password
        /// so the home button asks again, stops bill listening and goes to the idle page.
        /// </summary>
        private void OnIdleTimerTick(object sender, EventArgs e)
        {
            if (!_isInLobby) return;
            if ((DateTime.Now - _lastActivity).TotalMinutes >= 1)
            {
                StopIdleTimer();
                sessionKeypadPass = null;
                _isInLobby = false;

                //閒置離開監聽硬幣功能
                Program._ba?.StopBackgroundListening();

                GoToIdlePageCallback();
            }
        }

        /// <summary>
        /// 閒置時導回閒置頁面；發票模式下導回發票頁。
        /// </summary>
        public void GoToIdlePageCallback()
        {
            // In invoice mode this hands over to the invoice page; otherwise it rebuilds the
            // browser at WebUrl and shows the hidden home button again.
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)(() => GoToIdlePageCallback()));
                return;
            }
            if (Program._enabledInvoice)
            {
                GoToInvoicePageCallback();
                return;
            }
            // Cleared so the rebuilt page receives handleSerialKey on its first finished load.
            alreadySendToken = false;
            NavigateToBrandNewPage(WebUrl);
            if (_hiddenHomeButton != null) _hiddenHomeButton.Visible = true;
        }

        
        /// <summary>
        /// 導回發票頁面，並清除發票資訊、停止閒置計時與聽鈔。
        /// </summary>
        public void GoToInvoicePageCallback(bool freshWebview = false)
        {
            // Clearing invoiceInfo makes later lobby entries see a blank email, which keeps bill
            // listening off until a new invoice is verified. freshWebview false reuses the current
            // browser behind the transition cover; true rebuilds it.
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)(() => GoToInvoicePageCallback(freshWebview)));
                return;
            }

            // 先放開合成的長按
            ReleaseHeldSyntheticButton();
            invoiceInfo = null;
            _isInLobby = false;
            StopIdleTimer();

            //回到發票畫面就要關閉聽鈔機
            Program._ba?.StopBackgroundListening();

            alreadySendToken = false;
            if (freshWebview)
            {
                NavigateToBrandNewPage(Program._invoiceUrl);
            }
            else
            {
                ShowTransitionOverlay();
                webview.Load(Program._invoiceUrl);
                webview.Focus();
            }

            if (_hiddenHomeButton != null) _hiddenHomeButton.Visible = true;
        }

        /// <summary>
        /// 導向大廳。
        /// </summary>
        /// <param name="freshWebview">true 時重建 webview 後導向，false 時在原 webview 載入。</param>
        public void GoToLobbyCallback(bool freshWebview = true)
        {
            // Posts with BeginInvoke, so a call from another thread returns before the navigation
            // happens. Nothing is done when no lobby URL is configured.
            if (this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)(() => GoToLobbyCallback(freshWebview)));
                return;
            }
            if (string.IsNullOrEmpty(Program._lobbyUrl)) return;

            // 先放開合成的長按
            ReleaseHeldSyntheticButton();
            // The flag is set before navigating, so AddressChanged sees no lobby entry for this
            // navigation; the idle timer is started at the end of this method instead.
            _isInLobby = true;
            alreadySendToken = false;

            // 發票模式下 email 為空表示使用者未驗證發票，關閉聽鈔功能
            bool isEmailNull = Program._enabledInvoice && string.IsNullOrWhiteSpace(invoiceInfo?.Email);
            // A blank email counts only in invoice mode. Listening starts when the acceptor is
            // enabled and the email check passes, stops when the email is blank, and is left
            // unchanged otherwise.
            if (Program._enableBillAcceptor && !isEmailNull)
            {
                Program._ba?.StartBackgroundListening();
            } else if (isEmailNull)
            {
                Program._ba?.StopBackgroundListening();
            }

            if (freshWebview)
            {
                NavigateToBrandNewPage(Program._lobbyUrl);
            }
            else
            {
                ShowTransitionOverlay();
                webview.Load(Program._lobbyUrl);
                webview.Focus();
            }

            // StartIdleTimer applies its own mode checks and may not start anything.
            StartIdleTimer();
        }

        /// <summary>
        /// 返回登入畫面（mainScreenUrl），以重建 webview 方式導向。
        /// </summary>
        public void BackHomeCallback()
        {
            // Takes the home URL from AppGlobals.InitSettingObj, not from the mainScreenUrl field,
            // and does nothing when it is empty.
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)(() => BackHomeCallback()));
                return;
            }
            string home = AppGlobals.InitSettingObj?.mainScreenUrl;
            if (string.IsNullOrEmpty(home)) return;
            alreadySendToken = false;
            NavigateToBrandNewPage(home);
        }



        /// <summary>
        /// Replaces the browser with a new one at url instead of navigating the old one. The old
        /// control is removed and disposed, and the new one gets all handlers through
        /// WireUpWebView. The transition cover hides the switch until the new page finishes loading
        /// or 8 seconds pass.
        /// </summary>
        public void NavigateToBrandNewPage(string url)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => NavigateToBrandNewPage(url)));
                return;
            }
            // 換新 webview 前先放開合成的長按
            ReleaseHeldSyntheticButton();
            // 導向頁面前先顯示過場遮罩
            ShowTransitionOverlay();
            // Layout is suspended while the controls are swapped, so the form is not laid out
            // while it has no browser.
            this.SuspendLayout();
            if (webview != null)
            {
                Controls.Remove(webview);
                webview.Dispose();
                webview = null;
            }

            // The address is passed to the constructor, so the new browser loads url when it is
            // created.
            webview = new ChromiumWebBrowser(url, requestContext: null);
            WireUpWebView();

            Controls.Add(webview);
            // Keeps the browser below the panels and buttons added before it.
            webview.SendToBack();
            webview.Focus();
            this.ResumeLayout(true);
        }

        /// <summary>
        /// Feeds the idle check. Only key presses seen by the form, clicks on the form surface and
        /// the signal icon call it.
        /// </summary>
        private void ResetIdleActivity()
        {
            _lastActivity = DateTime.Now;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Registers the form's own window with the message recorder, passing -1 where browser
            // windows pass their browser identifier.
            WinForms_GettingStarted.Services.WindowMessageRecorderService.TrackWindow(this.Handle, "WinForms", -1);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Base handlers run first; if any of them cancelled the close, nothing is torn down.
            base.OnFormClosing(e);
            if (e.Cancel) return;

            // The recorder is flushed only for a user-initiated or RestartApp close after the page
            // reported ready. The reason text tells a restart apart from a plain close.
            if (_frontendReady && e.CloseReason == CloseReason.UserClosing)
            {
                WinForms_GettingStarted.Services.WindowMessageRecorderService.FlushBeforeExit(
                    _restartRequested ? "FormRestart" : "FormClose:" + e.CloseReason.ToString());
            }
            // Detaches the static NetSignal event and stops NetSignal before the form goes away.
            NetSignal.Updated -= OnNetSignalUpdated;
            NetSignal.Stop();
            // The browser is disposed here, while the form is closing, not in Dispose.
            if (webview != null && !webview.IsDisposed)
            {
                Controls.Remove(webview);
                webview.Dispose();
                webview = null;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The TopMost keeper and the touch watchdog are disposed once the form has closed.
            if (_topMostKeeper != null)
            {
                _topMostKeeper.Dispose();
                _topMostKeeper = null;
            }
            if (_touchWatchdog != null)
            {
                _touchWatchdog.Dispose();
                _touchWatchdog = null;
            }
            if (_restartRequested)
            {
                // For a restart, a new instance of the same executable is started, and this
                // process then ends at once with exit code 0; no code after this call runs.
                Process.Start(Application.ExecutablePath);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// 將輸入法切換為英文；沒有英文輸入法時關閉 IME。
        /// </summary>
        private void ForceInputLanguageToEnglish()
        {
            // Picks the first installed input language whose two-letter code is en. With none
            // installed, IME is turned off on the form and on the child controls present at that
            // moment. The constructor calls this before adding the browser and panels, so those
            // controls are not included. Errors are only logged.
            try
            {
                InputLanguage english = InputLanguage.InstalledInputLanguages
                    .Cast<InputLanguage>()
                    .FirstOrDefault(l => l.Culture.TwoLetterISOLanguageName == "en");
                if (english != null)
                {
                    InputLanguage.CurrentInputLanguage = english;
                }
                else
                {
                    this.ImeMode = ImeMode.Off;
                    foreach (Control control in this.Controls)
                    {
                        control.ImeMode = ImeMode.Off;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("切換輸入法時發生錯誤: " + ex.Message);
            }
        }

        #region Memory cleanup

        /// <summary>
        /// Trigger .NET GC and V8 Garbage Collection via DevTools.
        /// </summary>
        private async Task ClearMemoryAsync()
        {
            // 1. .NET GC
            Console.WriteLine("C# GC.Collect()");
            // Requests a non-blocking, optimized collection of all .NET generations. When the
            // browser is initialized, it then asks V8 for a collection through the DevTools heap
            // profiler, enabled only for the call. DevTools failures are logged and ignored.
            GC.Collect(2, GCCollectionMode.Optimized, blocking: false);

            if (webview != null && webview.IsBrowserInitialized)
            {
                // 2. V8 Garbage Collection via DevTools
                try
                {
                    DevToolsClient devTools = webview.GetDevToolsClient();
                    await devTools.HeapProfiler.EnableAsync();
                    await devTools.HeapProfiler.CollectGarbageAsync();
                    await devTools.HeapProfiler.DisableAsync();
                    Console.WriteLine("V8 GC triggered.");

                }
                catch (Exception ex)
                {
                    Console.WriteLine($"DevTools GC failed: {ex.Message}");
                }
            }
        }

        #endregion

        /// <summary>
        /// 監控 CefSharp 子程序記憶體使用（每 30 秒一輪，只記錄不清理）
        /// </summary>
        public void StartMonitoring(Form1 parentForm)
        {
            // Every 30 seconds, on a thread-pool thread, reads and logs the private memory of each
            // process named CefSharp.BrowserSubprocess. A process over maxHeapMB (1400) ends the
            // scan with needCleanup true, which is only logged. The timer restarts in finally, so
            // each round starts 30 seconds after the previous one ends, until the form is
            // disposed.
            _statsTimer = new System.Timers.Timer(30000);
            _statsTimer.AutoReset = false; // 本輪結束才 Start 下一輪
            _statsTimer.Elapsed += async (s, e) =>
            {
                try
                {
                    if (_isCleaning) return;

                    // 在背景執行緒掃子程序記憶體，避免卡住 UI
                    bool needCleanup = await Task.Run(() =>
                    {
                        foreach (var proc in Process.GetProcessesByName("CefSharp.BrowserSubprocess"))
                        {
                            // A process that exits during the scan makes the read throw; the error
                            // is ignored and the scan moves on.
                            try
                            {
                                // Converts bytes to whole megabytes, rounding down. For example,
                                // 1,572,864,000 bytes gives 1500 MB, which is above the 1400 MB
                                // limit.
                                long memMB = proc.PrivateMemorySize64 / 1024 / 1024;
                                Console.WriteLine($"[Monitor] Proc: {proc.Id} Memory: {memMB}MB");

                                if (memMB > maxHeapMB)
                                {
                                    Console.WriteLine($"[Memory Guard] Threshold Exceeded: {memMB}MB. Initiating GC... this version will not GC");
                                    return true;
                                }
                            }
                            catch { }
                        }
                        return false;
                    });
                    Console.WriteLine($"[needCleanup] needCleanup: {needCleanup}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Critical] Monitor Loop Error: {ex.Message} this version will not GC");
                    _isCleaning = false;
                }
                finally
                {
                    // 本輪結束才 Start 下一輪，不會重疊
                    if (_statsTimer != null && !parentForm.IsDisposed)
                        _statsTimer.Start();
                }
            };
            _statsTimer.Start();
        }




        /// <summary>
        /// Gives keyboard focus to the current browser; webview must not be null at this point.
        /// </summary>
        public void setWebViewFocus()
        {
            Console.WriteLine("Form1 設定 webView Focus");
            webview.Focus();
        }

        private void webview_GotFocus(object sender, EventArgs e)
        {
            Console.WriteLine("form1 webview 被焦點了");
        }




        /// <summary>
        /// 主頁面載入錯誤時顯示錯誤對話框，可選擇重試或重啟
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void webview_OnLoadError(object sender, LoadErrorEventArgs args)
        {
            // Handles network-level failures. Aborted loads and mailto links with an unknown
            // scheme are ignored, and subframe failures are only logged. For the main frame, the
            // transition cover is removed and a dialog offers to retry the failed URL or restart
            // the app.
            Console.WriteLine(string.Format("Load Error: URL={0}, Code={1}, Text={2}", args.FailedUrl, args.ErrorCode, args.ErrorText));

            if (args.ErrorCode == CefErrorCode.Aborted)
            {
                return;
            }
            if (args.ErrorCode == CefErrorCode.UnknownUrlScheme && args.FailedUrl.StartsWith("mailto"))
            {
                return;
            }

            // 錯誤碼參考連結:https://developer.chrome.com/docs/chromium/net-error-codes
            // https://source.chromium.org/chromium/chromium/src/+/main:net/base/net_error_list.h
            if (args.Frame.IsMain)
            {
                HideTransitionOverlay();
                string displayMsg = $"網路連線失敗\n(錯誤碼: {args.ErrorCode})";
                // The message and URL are copied into locals, so the posted dialog code does not
                // read the event arguments after the handler returns.
                string failedUrl = args.FailedUrl;
                // BeginInvoke shows the modal dialog later on the UI thread without blocking the
                // thread that raised the event.
                BeginInvoke((MethodInvoker)(() =>
                {
                    using (var dlg = new CustomErrorDialog(displayMsg))
                    {
                        dlg.ShowDialog(this);
                        if (dlg.SelectedAction == ErrorAction.Retry)
                        {
                            boundObj.Retry(failedUrl);
                        }
                        else if (dlg.SelectedAction == ErrorAction.Restart)
                        {
                            boundObj.RestartApp();
                        }
                    }
                }));
            }
        }

        private void SetupReconnectTimer()
        {
            // Created with both due time and period infinite, so it does not fire until
            // StartReconnectTimer arms it.
            reconnectTimer = new Timer(ReconnectTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        private void StartReconnectTimer()
        {
            reconnecting = true;
            // Fires once, 5 seconds from now; with no period it does not repeat.
            reconnectTimer.Change(5000, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a thread-pool thread and reloads mainScreenUrl through the current BoundObject.
        /// </summary>
        private void ReconnectTimerCallback(object state)
        {
            boundObj.Retry(mainScreenUrl);
            reconnecting = false;
        }

        /// <summary>
        /// Request handler used by the browsers of both forms. It blocks history back/forward
        /// navigation and reloads Form1's start page after a render-process crash. It gives each
        /// resource request its own MyResourceRequestHandler. Authentication, certificate-error,
        /// quota and client-certificate requests are answered by disposing the callback and
        /// returning false.
        /// </summary>
        public class MyRequestHandler : IRequestHandler
        {
            private readonly Form1 _ui;
            public MyRequestHandler(Form1 form)
            {
                this._ui = form;
            }
            public void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage)
            {
                if (_ui == null || _ui.IsDisposed) return;

                    // Marshalled to the form's thread. The crashed browser, which may be Form2's,
                    // is then pointed at Form1's mainScreenUrl.
                    _ui.BeginInvoke((MethodInvoker)(() =>
                    {
                        Console.WriteLine($"[CEF] Render crashed: {status}, code={errorCode}, msg={errorMessage}");
                        chromiumWebBrowser.Load(_ui.mainScreenUrl);
                    }));
                
            }

            public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
            {
                callback.Dispose();
                return false;
            }

            /// <summary>
            /// 攔截上一頁/下一頁導航（ForwardBack transition）。
            /// </summary>
            public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
            {
                // Tests the ForwardBack qualifier bit. Returning true cancels the navigation, so
                // back/forward history moves never happen while other navigations go through.
                if ((request.TransitionType & TransitionType.ForwardBack) != 0)
                {
                    Console.WriteLine($"[NAV] 攔截上一頁/下一頁: {request.TransitionType} {request.Url}");
                    return true;
                }
                return false;
            }

            public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
            {
                // A new handler is created for every request; the handler holds no state.
                return new MyResourceRequestHandler();
            }

            public bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
            {
                return false;
            }

            /// <summary>
            /// Returning false cancels the request that hit the certificate error.
            /// </summary>
            public bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
            {
                callback.Dispose();
                return false;
            }

            public void OnPluginCrashed(IWebBrowser chromiumWebBrowser, IBrowser browser, string pluginPath)
            {
            }

            public void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
            {
            }

            public bool OnQuotaRequest(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
            {
                callback.Dispose();
                return false;
            }

            public void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser)
            {
            }

            public bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
            {
                callback.Dispose();
                return false;
            }
        }


        /// <summary>
        /// webview 資源攔截：部分影片/圖片/音效改由本機 Resource 資料夾提供
        /// </summary>
        public class MyResourceRequestHandler : ResourceRequestHandler
        {
            /// <summary>
            /// Rebuilds the header collection from a copy and assigns it back unchanged; every
            /// request continues.
            /// </summary>
            protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
            {
                NameValueCollection headers = new NameValueCollection(request.Headers);
                request.Headers = headers;
                return CefReturnValue.Continue;
            }



            /// <summary>
            /// Tries local folders in order: game videos, campaign media, sounds, then a set of
            /// logo and jackpot files. The first matching category decides. A request that matches
            /// but is not allowed, or has no local file, is fetched from the network. Paths are
            /// rooted at the process current directory, not the application base directory.
            /// </summary>
            protected override IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
            {
                // 遊戲影片：白名單內且本機有檔案時改用本機檔
                if (request.Url.IndexOf("machine/GameVideo/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    request.Url.IndexOf("machine/G13_GameVideo/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Only the last URL segment is used. .../machine/GameVideo/OKGO_SLOT05.mp4
                    // gives OKGO_SLOT05.mp4 with base name OKGO_SLOT05, which is listed, so
                    // Resource\game_video\OKGO_SLOT05.mp4 is served if it exists.
                    Uri url = new Uri(request.Url);
                    string fileNameWithExtension = url.Segments.LastOrDefault();
                    string gameVideoBaseName = Path.GetFileNameWithoutExtension(fileNameWithExtension);

                    bool isGameVideoInWhiteList = GameVideoWhiteList.Any(g => string.Equals(g, gameVideoBaseName, StringComparison.OrdinalIgnoreCase));
                    if (isGameVideoInWhiteList)
                    {
                        string resourcesFolderPath = $"{Directory.GetCurrentDirectory()}\\Resource\\game_video\\{fileNameWithExtension}";
                        if (File.Exists(resourcesFolderPath))
                        {
                            return new MyResourceHandler(resourcesFolderPath);
                        }
                    }

                    return base.GetResourceHandler(chromiumWebBrowser, browser, frame, request);
                }


                if (request.Url.IndexOf("/campaigns/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string path = new Uri(request.Url).AbsolutePath;
                    int markerIndex = path.IndexOf("/campaigns/", StringComparison.OrdinalIgnoreCase);
                    if (markerIndex >= 0)
                    {
                        // Takes everything after the first /campaigns/ in the path, URL-decoded
                        // and with backslashes. /cdn/campaigns/spring%20sale/a.png becomes spring
                        // sale\a.png, and Resource\campaigns\spring sale\a.png is served if it
                        // exists.
                        string relative = Uri.UnescapeDataString(path.Substring(markerIndex + "/campaigns/".Length))
                                              .Replace('/', '\\');
                        string ext = Path.GetExtension(relative);

                        bool isAllowed = CampaignMediaExtensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
                        // A decoded path that contains .. is not served locally and is fetched
                        // from the network.
                        if (isAllowed && relative.IndexOf("..", StringComparison.Ordinal) < 0)
                        {
                            string resourcesFolderPath = $"{Directory.GetCurrentDirectory()}\\Resource\\campaigns\\{relative}";
                            if (File.Exists(resourcesFolderPath))
                            {
                                return new MyResourceHandler(resourcesFolderPath);
                            }
                        }
                    }

                    return base.GetResourceHandler(chromiumWebBrowser, browser, frame, request);
                }

                if (request.Url.IndexOf("/sounds/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string path = new Uri(request.Url).AbsolutePath;
                    int markerIndex = path.IndexOf("/sounds/", StringComparison.OrdinalIgnoreCase);
                    if (markerIndex >= 0)
                    {
                        // Same rules as for campaigns, under Resource\sounds and for .mp3 only.
                        string relative = Uri.UnescapeDataString(path.Substring(markerIndex + "/sounds/".Length))
                                              .Replace('/', '\\');
                        string ext = Path.GetExtension(relative);

                        bool isAllowed = SoundsMediaExtensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
                        if (isAllowed && relative.IndexOf("..", StringComparison.Ordinal) < 0)
                        {
                            string resourcesFolderPath = $"{Directory.GetCurrentDirectory()}\\Resource\\sounds\\{relative}";
                            if (File.Exists(resourcesFolderPath))
                            {
                                return new MyResourceHandler(resourcesFolderPath);
                            }
                        }
                    }

                    return base.GetResourceHandler(chromiumWebBrowser, browser, frame, request);
                }

                // These are substring checks on the whole URL, so a match anywhere, including the
                // query string, selects this branch.
                if (
                   request.Url.Contains("logo_ani_duck_60") ||
                   request.Url.Contains("logoImageVideo") ||
                   request.Url.Contains("images/jackpot/jackpot-anim.webm") ||
                   request.Url.Contains("jackpot-machine-logo.png") ||
                   request.Url.Contains("images/arcade/Game_Default.webm")
                   )
                {
                    string localResourcePath = null;
                    string curDir = AppDomain.CurrentDomain.BaseDirectory;
                    Uri url = new Uri(request.Url);
                    // Takes the first path segment without its slash. For
                    // /images/jackpot/jackpot-anim.webm the segments are /, images/, jackpot/ and
                    // jackpot-anim.webm, which gives images.
                    string baseDirPath = url.Segments[1].TrimEnd('/');

                    if (request.Url.Contains("images/machine/g13/logo") && baseDirPath == "images")
                    {
                        baseDirPath = "logo_ani_duck_60";
                        localResourcePath = $"{Directory.GetCurrentDirectory()}\\Resource\\{baseDirPath}\\{url.Segments.LastOrDefault()}";
                    }

                    if (request.Url.Contains("images/machine/dls/logo") && baseDirPath == "images")
                    {
                        baseDirPath = "logo_dls";
                        localResourcePath = $"{Directory.GetCurrentDirectory()}\\Resource\\{baseDirPath}\\{url.Segments.LastOrDefault()}";
                    }

                    localResourcePath = $"{Directory.GetCurrentDirectory()}\\Resource\\{baseDirPath}\\{url.Segments.LastOrDefault()}";

                    // 同名檔案放在各自子資料夾，路徑加上 URL 第二層目錄
                    if (request.Url.Contains("images/jackpot/jackpot-anim.webm"))
                    {
                        // For jackpot-anim.webm the second segment is added, so
                        // /images/jackpot/jackpot-anim.webm maps to
                        // Resource\images\jackpot\jackpot-anim.webm.
                        localResourcePath = $"{Directory.GetCurrentDirectory()}\\Resource\\{baseDirPath}\\{url.Segments[2].TrimEnd('/')}\\{url.Segments.LastOrDefault()}";
                    }
                    if (request.Url.Contains("jackpot-machine-logo.png"))
                    {
                        // jackpot-machine-logo.png always maps to one fixed file, whatever its URL
                        // path.
                        localResourcePath = $"{Directory.GetCurrentDirectory()}\\Resource\\images\\jackpot\\jackpot-machine-logo.png";
                    }
                    else if (request.Url.Contains("images/arcade/Game_Default.webm"))
                    {
                        // Game_Default.webm maps the same way, for example
                        // /images/arcade/Game_Default.webm to
                        // Resource\images\arcade\Game_Default.webm.
                        localResourcePath = $"{Directory.GetCurrentDirectory()}\\Resource\\{baseDirPath}\\{url.Segments[2].TrimEnd('/')}\\{url.Segments.LastOrDefault()}";
                    }
                    // A missing local file falls through to the network, as in the branches above.
                    if (File.Exists(localResourcePath))
                    {
                        return new MyResourceHandler(localResourcePath);
                    }
                }


                return base.GetResourceHandler(chromiumWebBrowser, browser, frame, request);
            }
        }

        /// <summary>
        /// Serves one local file as the response body. Open accepts the request immediately,
        /// GetResponseHeaders reads the whole file into memory and reports its length, and Read
        /// copies it out in chunks sized by the output stream. Each instance serves a single
        /// request.
        /// </summary>
        public class MyResourceHandler : IResourceHandler
        {
            private readonly string _localResourceFileName;
            /// <summary>
            /// Filled by GetResponseHeaders; Read relies on that call having happened first.
            /// </summary>
            private byte[] _localResourceData;
            /// <summary>
            /// Number of bytes already handed out by Read.
            /// </summary>
            private int _dataReadCount;

            public MyResourceHandler(string localResourceFileName)
            {
                _localResourceFileName = localResourceFileName;
                _dataReadCount = 0;
            }

            public void Dispose()
            {
            }

            public bool Open(IRequest request, out bool handleRequest, ICallback callback)
            {
                // handleRequest true together with a true result tells the browser to go straight
                // on to the headers, with no asynchronous callback.
                handleRequest = true;
                return true;
            }

            public bool ProcessRequest(IRequest request, ICallback callback)
            {
                // Open has already accepted the request, so this older entry point returns false.
                return false;
            }

            public void GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl)
            {
                // The file is read only here, so a file removed between the existence check and
                // this call makes this line throw.
                using (var fileStream = new FileStream(_localResourceFileName, FileMode.Open, FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    long fileLength = fileStream.Length;
                    _localResourceData = new byte[fileLength];
                    reader.Read(_localResourceData, 0, _localResourceData.Length);
                }
                responseLength = _localResourceData.Length;
                redirectUrl = null;
            }

            /// <summary>
            /// Reports skipping as not supported.
            /// </summary>
            public bool Skip(long bytesToSkip, out long bytesSkipped, CefSharp.Callback.IResourceSkipCallback callback)
            {
                bytesSkipped = -2;
                return false;
            }

            /// <summary>
            /// Copies up to dataOut.Length bytes per call and returns false once everything has
            /// been sent. A 100,000-byte file with a 65,536-byte buffer goes out as 65,536 and then
            /// 34,464 bytes, and the third call returns false with 0 bytes.
            /// </summary>
            public bool Read(Stream dataOut, out int bytesRead, CefSharp.Callback.IResourceReadCallback callback)
            {
                int remainingBytes = _localResourceData.Length - _dataReadCount;
                if (remainingBytes == 0)
                {
                    bytesRead = 0;
                    return false;
                }

                int bytesToRead = Math.Min((int)dataOut.Length, remainingBytes);
                dataOut.Write(_localResourceData, _dataReadCount, bytesToRead);

                _dataReadCount += bytesToRead;
                bytesRead = bytesToRead;
                return true;
            }

            /// <summary>
            /// Counterpart of ProcessRequest; Read delivers the body instead.
            /// </summary>
            public bool ReadResponse(Stream dataOut, out int bytesRead, ICallback callback)
            {
                bytesRead = 0;
                return false;
            }

            public void Cancel()
            {
            }
        }

        /// <summary>
        /// 502 / 503 / 504 重試：在主 frame 重新載入 _retry502Url。
        /// </summary>
        void Retry502Timer_Tick(object sender, EventArgs e)
        {
            // One-shot: the timer is stopped, then the saved URL is reloaded in the main frame if
            // there is one and the browser is still alive. If that load again ends with a
            // retryable status, Webview_FrameLoadEnd schedules the next attempt.
            _retry502Timer.Stop();
            if (!string.IsNullOrEmpty(_retry502Url) && webview != null && !webview.IsDisposed)
            {
                Console.WriteLine($"[web-502-retry] 重試 LoadUrl url={_retry502Url}");
                webview.GetMainFrame().LoadUrl(_retry502Url);
            }
        }

        /// <summary>
        /// 隨機重試延遲 [10000, 30001) ms。
        /// Random 非 thread-safe，需 lock。
        /// </summary>
        internal static int Retry502NextDelayMs()
        {
            // The upper bound of Next is exclusive, so the delay is 10000 to 30000 ms inclusive.
            // The generator is static and shared across callers, hence the lock.
            lock (_retry502Rng)
            {
                return _retry502Rng.Next(10000, 30001);
            }
        }

        /// <summary>可重試的主頁面狀態碼。</summary>
        static readonly int[] _retryableWebStatusCodes = new[] { 502, 503, 504 };

        /// <param name="code">請參考 <see cref="_retryableWebStatusCodes"/>。</param>
        private static bool IsRetryableWebStatus(int code)
        {
            // True only for 502, 503 and 504.
            return Array.IndexOf(_retryableWebStatusCodes, code) >= 0;
        }

        /// 狀態碼在提示 / log 中的名稱（僅限 _retryableWebStatusCodes）。
        private static string WebStatusReason(int code)
        {
            // Called only with retryable codes, so the default label covers 502.
            switch (code)
            {
                case 503: return "Service Unavailable";
                case 504: return "Gateway Timeout";
                default: return "Bad Gateway";
            }
        }

        /// <summary>
        /// 主頁面回應 502 / 503 / 504 時：
        /// 啟用自動重試則隨機延遲後重載，否則跳錯誤對話框。
        /// </summary>
        private void Webview_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Handles the main frame only. The status code and URL are captured before the work is
            // posted to the UI thread.
            if (!e.Frame.IsMain) return;
            int statusCode = e.HttpStatusCode;
            string url = e.Frame.Url;
            BeginInvoke((MethodInvoker)(() =>
            {
                // Every main-frame load end first cancels any pending retry, so a page that later
                // loads with a normal status is not reloaded again.
                _retry502Timer?.Stop();
                if (!IsRetryableWebStatus(statusCode)) return;

                if (Program._enable502AutoRetry)
                {
                    // 重試延遲隨機化，避免多台機台同時重試
                    int delay = Retry502NextDelayMs();
                    _retry502Url = url;
                    // Example: a 503 with a delay of 17423 sets Interval to 17423, and the reload
                    // happens about 17.4 seconds later.
                    _retry502Timer.Interval = delay;
                    _retry502Timer.Start();
                    Console.WriteLine($"[web-502-retry] 偵測到 {statusCode} url={url} mode=retry delay={delay}ms");
                    return;
                }

                // mode=dialog：錯誤提示 + 使用者按「重試」才 reload
                Console.WriteLine($"[web-502-retry] 偵測到 {statusCode} url={url} mode=dialog");
                // Without auto-retry, a modal dialog offers to retry the same URL or restart the
                // app; any other answer does nothing.
                using (var dlg = new CustomErrorDialog($"網路連線失敗\n(HTTP {statusCode} {WebStatusReason(statusCode)})"))
                {
                    dlg.ShowDialog(this);
                    if (dlg.SelectedAction == ErrorAction.Retry)
                    {
                        boundObj.Retry(url);
                    }
                    else if (dlg.SelectedAction == ErrorAction.Restart)
                    {
                        boundObj.RestartApp();
                    }
                }
            }));
        }

        // 用來被 Form2 呼叫
        public void form1JsCallback(string param)
        {
            // param is only logged, and the script is queued until the page has loaded.
            Console.WriteLine($"Form1 jsCallback param:{param}");
            webview.ExecuteScriptAsyncWhenPageLoaded("webViewJSObj.formCallWebViewJS('From Form1s Call please alert the notic','')");
        }
        /// <summary>
        /// 前端就緒時回呼，送出機台序號、token、優惠碼、screenType 與功能旗標。
        /// </summary>
        public void AppReadyCallback()
        {
            // Sends the same handleSerialKey call as the first finished load, from the current
            // field values. It neither reads the files again nor sends the feature flag. It marks
            // the frontend ready, which later allows the recorder flush on close, and leaves
            // alreadySendToken unchanged.
            webview.ExecuteScriptAsync(
                $"window.handleSerialKey('{JsStr(serialKey)}','{JsStr(shareAccountToken)}','{JsStr(promotionCode)}',{screenType ?? 0}," +
               $"{(Program._enableBillAcceptor ? 1 : 0)}," +
               $"{(Program._enableKeypad ? 1 : 0)}," +
               $"{(EnableManualDeposit ? 1 : 0)});");
            _frontendReady = true;
        }

        /// <summary>
        /// 啟動 CEF Mobile 模擬模式。
        /// </summary>
        public async Task EnableMobileEmulation()
        {
            // Overrides the user agent and the device metrics with the full screen size at scale 1
            // in portrait, then disposes the DevTools client. The page is reloaded only when
            // emulation was off, so repeated calls apply the overrides without reloading.
            using (DevToolsClient devToolsClient = webview.GetDevToolsClient())
            {
                await devToolsClient.Network.SetUserAgentOverrideAsync(
                    "Mozilla/5.0 (iPhone; CPU iPhone OS 13_2_3 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/13.0.3 Mobile/15E148 Safari/04.1");

                await devToolsClient.Emulation.SetDeviceMetricsOverrideAsync(this.screenFullWidth, this.screenFullHeight, 1, mobile: true, default(double?), screenWidth: this.screenFullWidth, screenHeight: this.screenFullHeight, default(int?), default(int?), default(bool?), new CefSharp.DevTools.Emulation.ScreenOrientation { Type = ScreenOrientationType.PortraitPrimary }, viewport: null, displayFeature: null, devicePosture: null, default(SetDeviceMetricsOverrideScrollbarType?), default(bool?));
            }
            if (!_isEmulationActive)
            {
                webview.Reload();
            }
            _isEmulationActive = true;
        }

        /// <summary>
        /// 清除 CEF Mobile 模式設定
        /// </summary>
        public async Task ClearEmulation()
        {
            // Removes the metrics and user-agent overrides and resets the page scale to 1; the
            // page is reloaded only if emulation had been active.
            using (DevToolsClient devToolsClient = webview.GetDevToolsClient())
            {
                await devToolsClient.Emulation.ClearDeviceMetricsOverrideAsync();
                await devToolsClient.Network.SetUserAgentOverrideAsync("");
                await devToolsClient.Emulation.SetPageScaleFactorAsync(1.0);
            }

            if (_isEmulationActive)
            {
                webview.Reload();
            }
            _isEmulationActive = false;
        }

        /// <summary>
        /// 接收遊戲代碼與按鍵座標設定，進入遊戲
        /// </summary>
        /// <param name="code">遊戲代碼</param>
        /// <param name="keyPosition">按鍵座標 JSON</param>
        public async Task form1GameCodeCallback(string code, string keyPosition)
        {
            // 離開大廳（進入遊戲）→ 停閒置計時
            _isInLobby = false;
            // Called when a game starts. It leaves the lobby state, stops idle detection on the UI
            // thread, resets the load-progress flag and parses the click layout. Invoke blocks
            // until the timer is stopped.
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)(() => StopIdleTimer()));
            }
            else
            {
                StopIdleTimer();
            }

            jiliProgressComplete = false;
            gameCode = code;
            gameKeyPosition = keyPosition;
            gamePositionObj = null;
            // An empty keyPosition leaves gamePositionObj null, so game keys are then ignored; a
            // layout with useMobileType 1 turns on mobile emulation.
            if (!string.IsNullOrEmpty(gameKeyPosition))
            {
                try
                {
                    gamePositionObj = JsonConvert.DeserializeObject<gamePosition>(gameKeyPosition);
                }
                catch (Exception ex)
                {
                    // 遊戲座標格式異常
                    gamePositionObj = null;
                    gameKeyPosition = null;
                    Console.WriteLine("gameKeyPosition 解析失敗: " + ex.Message);
                }

                if (gamePositionObj != null && gamePositionObj.useMobileType == 1)
                {
                    // A DevTools client is opened only to check that one is available, then
                    // disposed; EnableMobileEmulation opens its own.
                    using (var devTools = this.webview.GetDevToolsClient())
                    {
                        // 如果有devtool則開啟Mobile模擬
                        if (devTools != null)
                        {
                            await EnableMobileEmulation();
                        }
                    }
                }
            }

            openSound = false;
        }

        public void form1TokenCallback(string token)
        {
            memberToken = token;
        }
        /// <summary>
        /// Maps the page's volume keys to fixed levels: vol-s 25, vol-m 50, vol-l 75, vol-max 100
        /// and vol-mute 0. Any other string leaves the volume unchanged.
        /// </summary>
        public void form1VolumnCallback(string volumn)
        {
            if (volumn == "vol-s")
            {
                AudioApi.Volumn = 25f;
                return;
            }
            if (volumn == "vol-m")
            {
                AudioApi.Volumn = 50f;
                return;
            }
            if (volumn == "vol-l")
            {
                AudioApi.Volumn = 75f;
                return;
            }
            if (volumn == "vol-max")
            {
                AudioApi.Volumn = 100f;
                return;
            }
            if (volumn == "vol-mute")
            {
                AudioApi.Volumn = 0f;
                return;
            }
        }

        // 網速測試對話框的單次開啟保護
        private UrlDialogForm _speedTestDialog;

        /// <summary>
        /// 開啟網速測試對話框；已開啟時不重複開啟。
        /// </summary>
        /// <param name="url">非空時優先使用，否則向後台取得測速網址</param>
        public async void OpenSpeedTestDialog(string url = null)
        {
            // async void, so the caller cannot await this method or observe its errors. The check
            // here and the one inside the UI call allow only one dialog at a time, and
            // _speedTestDialog is cleared in finally after the dialog closes.
            if (_speedTestDialog != null)
            {
                return;
            }
            string targetUrl = url;
            if (string.IsNullOrEmpty(targetUrl))
            {
                // Without a URL argument, the address is fetched from the back office. An empty
                // result shows a message asking for the address to be configured.
                targetUrl = await MachineApiService.GetSpeedTestUrlAsync();
            }
            if (string.IsNullOrEmpty(targetUrl))
            {
                this.InvokeIfRequired(() =>
                {
                    MessageBox.Show(this, "請後台先設定測速網站位置", "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                });
                return;
            }
            this.InvokeIfRequired(() =>
            {
                // A second call may have opened its dialog while this one awaited the URL.
                if (_speedTestDialog != null) return;
                using (var dlg = new UrlDialogForm(targetUrl))
                {
                    _speedTestDialog = dlg;
                    try
                    {
                        dlg.ShowDialog(this);
                    }
                    finally
                    {
                        _speedTestDialog = null;
                    }
                }
            });
        }

        public void form1KeyEnableCallback(int isAllow)
        {
            if (isAllow == 1)
            {
                isKeyboardAllow = 1;
                return;
            }
            isKeyboardAllow = 0;
        }

        /// <summary>
        /// Turns a key code from the page into synthetic clicks at coordinates from
        /// gamePositionObj. Nothing happens until a game code, a layout string and a parsed layout
        /// are all present. An exception in any step ends the sequence and is only logged.
        /// </summary>
        public async Task form1GameCodeMouseClickAsync(int keyCode)
        {
            try
            {
                if (string.IsNullOrEmpty(gameCode) || string.IsNullOrEmpty(gameKeyPosition) || gamePositionObj == null)
                {
                    return;
                }
                //gameCode.Split('_')[0] 會是遊戲商代碼
                string providerCode = gameCode.Split('_')[0];

                // The provider code is the text before the first underscore, so ABC_SLOT01 gives
                // ABC. For codes outside the listed ones, a startgame point is clicked on the
                // first key press and then cleared, which uses up that key; after that, each key
                // first clicks (10,10) to give the game focus.
                if (providerCode != "RK5" && providerCode != "CQ9" && gameCode != "BE_GINKGO01" && providerCode != "DG" && providerCode != "MT")
                {
                    if (gamePositionObj?.startgame != null && gamePositionObj?.startgame?.x > 0)// 有開始遊戲座標時先點開始遊戲
                    {
                        await MouseLeftDown(gamePositionObj.startgame.x, gamePositionObj.startgame.y);
                        gamePositionObj.startgame = null;
                        return;
                    }
                    await MouseLeftDown(10, 10);//先點 (10,10) 取得遊戲畫面焦點
                }


         
                switch (keyCode)
                {
                    // U: an optional menu click and a 500 ms wait. For the listed codes the page
                    // then gets handleKeyDown(999); otherwise the up point is clicked, followed by
                    // the close point with a 100 ms hold.
                    case 85://Menu key「U」
                        if (gamePositionObj?.menu != null && gamePositionObj?.menu?.x > 0)
                        {
                            await MouseLeftDown(gamePositionObj.menu.x, gamePositionObj.menu.y);
                            await Task.Delay(500);
                        }

                        if (providerCode== "JILISW" || gameCode== "BE_GINKGO01"||gameCode== "DG_Lobby")
                        {
                            this.webview.ExecuteScriptAsync("window.handleKeyDown(999);");
                            break;
                        }

                        if (gamePositionObj?.up != null)
                        {
                            await MouseLeftDown(gamePositionObj.up.x, gamePositionObj.up.y);
                        }
                        if (gamePositionObj?.close != null && gamePositionObj?.close?.x > 0)
                        {
                            await MouseLeftDownDelay(gamePositionObj.close.x, gamePositionObj.close.y, 100);
                        }
                        break;

                    // D: same as U, with the down point.
                    case 68://Menu key「D」
                        if (gamePositionObj?.menu != null && gamePositionObj?.menu?.x > 0)
                        {
                            await MouseLeftDown(gamePositionObj.menu.x, gamePositionObj.menu.y);
                            await Task.Delay(500);
                        }
                        if (providerCode == "JILISW" || gameCode == "BE_GINKGO01" || gameCode== "DG_Lobby")
                        {
                            this.webview.ExecuteScriptAsync("window.handleKeyDown(999);");
                            break;
                        }

                        if (gamePositionObj?.down != null)
                        {
                            await MouseLeftDown(gamePositionObj.down.x, gamePositionObj.down.y);
                        }
                        if (gamePositionObj?.close != null && gamePositionObj?.close?.x > 0)
                        {
                            await MouseLeftDownDelay(gamePositionObj.close.x, gamePositionObj.close.y, 100);
                        }
                        break;

                    // A: clicks each autospin point whose x is above 0. With noNeedAutoSpinKeyUp
                    // set to 1 the button stays held, with clickCount 3 when longClickAutoSpin is
                    // also 1, and the next synthetic click releases it. Between points it waits
                    // that point's delay, or 200 ms, and never after the last point. Points with
                    // delays none, 300 and none therefore wait 200 ms, then 300 ms.
                    case 65://Menu key「A」
                        if (gamePositionObj?.autospin != null && gamePositionObj?.autospin.Count > 0)
                        {
                            List<position> autospins = gamePositionObj.autospin;
                            for (int i = 0; i < autospins.Count; i++)
                            {
                                position autospin = autospins[i];
                                if (autospin != null && autospin?.x > 0)
                                {
                                    if (gamePositionObj?.noNeedAutoSpinKeyUp == 1 && gamePositionObj?.longClickAutoSpin == 1)
                                    {
                                        await MouseLeftLongDownWithoutKeyUp(autospin.x, autospin.y);
                                    }
                                    else if (gamePositionObj?.noNeedAutoSpinKeyUp == 1)
                                    {
                                        await MouseLeftDownWithoutKeyUp(autospin.x, autospin.y);
                                    }
                                    else
                                    {
                                        await MouseLeftDown(autospin.x, autospin.y);
                                    }

                                    if (autospins.Count > 1 && autospins.Count - 1 > i)
                                    {
                                        if (autospin?.delay > 0)
                                        {
                                            await Task.Delay(TimeSpan.FromMilliseconds(autospin.delay.Value));
                                        }
                                        else
                                        {
                                            await Task.Delay(200);
                                        }
                                    }
                                }
                            }
                        }

                        break;

                    // S: clicks each closeautospin point. Between points it waits
                    // closeautospindelay when positive plus a fixed 200 ms, so a delay of 300
                    // gives 500 ms.
                    case 83://Menu key「S」
                        if (gamePositionObj?.closeautospin != null && gamePositionObj?.closeautospin.Count > 0)
                        {
                            List<position> closeautospins = gamePositionObj.closeautospin;
                            for (int i = 0; i < closeautospins.Count; i++)
                            {
                                position closeautospin = closeautospins[i];
                                if (closeautospin != null && closeautospin?.x > 0)
                                {
                                    await MouseLeftDown(closeautospin.x, closeautospin.y);

                                    if (closeautospins.Count > 1 && closeautospins.Count - 1 > i)
                                    {
                                        if (gamePositionObj?.closeautospindelay > 0)
                                        {
                                            await Task.Delay(TimeSpan.FromMilliseconds(gamePositionObj.closeautospindelay.Value));
                                        }
                                        await Task.Delay(200);
                                    }
                                }
                            }
                        }
                        break;

                    case 32://Menu key「空白鍵」
                        if (gamePositionObj?.space != null && gamePositionObj?.space.Count > 0)
                        {
                            List<position> spaces = gamePositionObj.space;
                            for (int i = 0; i < spaces.Count; i++)
                            {
                                position space = spaces[i];
                                if (space != null && space.x > 0)
                                {
                                    await MouseLeftDown(space.x, space.y);

                                    if (spaces.Count > 1 && spaces.Count - 1 > i)
                                    {

                                        await Task.Delay(200);
                                    }
                                }
                            }
                        }
                        break;

                    case 69://Menu key「E」
                        if (gamePositionObj?.banker != null && gamePositionObj?.banker.Count > 0)
                        {
                            List<position> banker = gamePositionObj.banker;
                            for (int i = 0; i < banker.Count; i++)
                            {
                                position bankerSingle = banker[i];
                                if (bankerSingle != null && bankerSingle.x > 0)
                                {
                                    await MouseLeftDown(bankerSingle.x, bankerSingle.y);

                                    if (banker.Count > 1 && banker.Count - 1 > i)
                                    {

                                        await Task.Delay(200);
                                    }
                                }
                            }
                        }
                        break;

                    case 70://Menu key「F」
                        if (gamePositionObj?.player != null && gamePositionObj?.player.Count > 0)
                        {
                            List<position> player = gamePositionObj.player;
                            for (int i = 0; i < player.Count; i++)
                            {
                                position playerSingle = player[i];
                                if (playerSingle != null && playerSingle.x > 0)
                                {
                                    await MouseLeftDown(playerSingle.x, playerSingle.y);

                                    if (player.Count > 1 && player.Count - 1 > i)
                                    {

                                        await Task.Delay(200);
                                    }
                                }
                            }
                        }
                        break;

                    case 71://Menu key「G」
                        if (gamePositionObj?.tie != null && gamePositionObj?.tie.Count > 0)
                        {
                            List<position> ties = gamePositionObj.tie;
                            for (int i = 0; i < ties.Count; i++)
                            {
                                position tie = ties[i];
                                if (tie != null && tie.x > 0)
                                {
                                    await MouseLeftDown(tie.x, tie.y);

                                    if (ties.Count > 1 && ties.Count - 1 > i)
                                    {

                                        await Task.Delay(200);
                                    }
                                }
                            }
                        }
                        break;

                    case 72://Menu key「H」
                        if (gamePositionObj?.bankerPair != null && gamePositionObj?.bankerPair.Count > 0)
                        {
                            List<position> bankerPair = gamePositionObj.bankerPair;
                            for (int i = 0; i < bankerPair.Count; i++)
                            {
                                position bankerPairSingle = bankerPair[i];
                                if (bankerPairSingle != null && bankerPairSingle.x > 0)
                                {
                                    await MouseLeftDown(bankerPairSingle.x, bankerPairSingle.y);

                                    if (bankerPair.Count > 1 && bankerPair.Count - 1 > i)
                                    {

                                        await Task.Delay(200);
                                    }
                                }
                            }
                        }
                        break;

                    case 73://Menu key「I」
                        if (gamePositionObj?.playerPair != null && gamePositionObj?.playerPair.Count > 0)
                        {
                            List<position> playerPair = gamePositionObj.playerPair;
                            for (int i = 0; i < playerPair.Count; i++)
                            {
                                position playerPairSingle = playerPair[i];
                                if (playerPairSingle != null && playerPairSingle.x > 0)
                                {
                                    await MouseLeftDown(playerPairSingle.x, playerPairSingle.y);

                                    if (playerPair.Count > 1 && playerPair.Count - 1 > i)
                                    {

                                        await Task.Delay(200);
                                    }
                                }
                            }
                        }
                        break;

                    // J: a single click at baccLobby, with no check on its coordinates.
                    case 74://Menu key「J」
                        if (gamePositionObj?.baccLobby != null)
                        {
                            await MouseLeftDown(gamePositionObj.baccLobby.x, gamePositionObj.baccLobby.y);
                        }
                        break;
                }
            }
            catch (Exception)
            {
                Console.WriteLine($"沒有定義按鍵");
            }
        }

        // ─── 合成 CEF 滑鼠左鍵（點擊 / 長按）───
        private IBrowserHost TryGetBrowserHost()
        {
            // Returns null instead of throwing when the browser is missing, disposed or not yet
            // initialized, or when getting the host fails.
            try
            {
                ChromiumWebBrowser browser = webview;
                if (browser == null || browser.IsDisposed || !browser.IsBrowserInitialized)
                {
                    return null;
                }
                return browser.GetBrowserHost();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Appends one timestamped line to logs\machine-&lt;yyyyMMdd&gt;.log under the application
        /// directory, giving one file per local day, and echoes the line to the console. Logging
        /// failures are swallowed.
        /// </summary>
        private static void SynLog(string msg)
        {
            try
            {
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(logDir);
                string logFile = Path.Combine(logDir, "machine-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                string line = DateTime.Now.ToString("HH:mm:ss.fff") + " [MOUSE_SYN] " + msg;
                lock (_synLogLock)
                {
                    File.AppendAllText(logFile, line + Environment.NewLine, Encoding.UTF8);
                }
                Console.WriteLine(line);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 送出合成左鍵：先 move，延遲後 down，再延遲後依 sendUp 放開或保持長按。
        /// </summary>
        private async Task SendSyntheticLeftClickAsync(int x, int y, int delay, bool sendUp, int clickCount)
        {
            // Sequence: release any held button, move to (x,y), wait delay, press, wait delay,
            // then release or record a hold. Releasing first means a held press is always let go
            // before the next click. MouseLeftDown, with delay 50, takes about 100 ms. If the move
            // or the press throws, no release is sent and no hold is recorded.
            ReleaseHeldSyntheticButton();
            IBrowserHost host = TryGetBrowserHost();
            if (host == null)
            {
                SynLog($"host 取不到，放棄合成點擊 ({x},{y}) game={gameCode}");
                return;
            }
            bool downSent = false;
            try
            {
                host.SendMouseMoveEvent(x, y, false, CefEventFlags.None);
                await Task.Delay(delay);
                host.SendMouseClickEvent(x, y, MouseButtonType.Left, false, clickCount, CefEventFlags.LeftMouseButton);
                downSent = true;
                await Task.Delay(delay);
            }
            catch (Exception ex)
            {
                SynLog($"送出 move/down 失敗 ({x},{y}) game={gameCode}: {ex.Message}");
            }
            finally
            {
                if (downSent)
                {
                    if (sendUp)
                    {
                        try
                        {
                            host.SendMouseClickEvent(x, y, MouseButtonType.Left, true, clickCount, CefEventFlags.LeftMouseButton);
                        }
                        catch (Exception ex)
                        {
                            SynLog($"送出 up 失敗 ({x},{y}) game={gameCode}: {ex.Message}");
                        }
                    }
                    else
                    {
                        // A press with no release is recorded, so ReleaseHeldSyntheticButton can
                        // later send the matching release at the same point.
                        _syntheticLeftHeld = true;
                        _syntheticHeldX = x;
                        _syntheticHeldY = y;
                        _syntheticHeldAt = DateTime.Now;
                        SynLog($"進入長按 ({x},{y}) clickCount={clickCount} game={gameCode}");
                    }
                }
            }
        }

        /// <summary>
        /// 若有合成長按尚未放開，於原座標送出放開事件。
        /// </summary>
        private void ReleaseHeldSyntheticButton()
        {
            // Clears the flag before sending, so a failed release is logged once and not retried.
            // The release always uses clickCount 1 at the stored point.
            if (!_syntheticLeftHeld) return;
            _syntheticLeftHeld = false;
            double heldSeconds = _syntheticHeldAt == DateTime.MinValue ? -1 : (DateTime.Now - _syntheticHeldAt).TotalSeconds;
            IBrowserHost host = TryGetBrowserHost();
            if (host == null)
            {
                SynLog($"釋放長按時 host 已消失，按住 {heldSeconds:F1}s");
                return;
            }
            try
            {
                host.SendMouseClickEvent(_syntheticHeldX, _syntheticHeldY, MouseButtonType.Left, true, 1, CefEventFlags.LeftMouseButton);
                SynLog($"釋放長按 ({_syntheticHeldX},{_syntheticHeldY}) 按住 {heldSeconds:F1}s");
            }
            catch (Exception ex)
            {
                SynLog($"釋放長按失敗 ({_syntheticHeldX},{_syntheticHeldY}) 按住 {heldSeconds:F1}s: {ex.Message}");
            }
        }

        /// <summary>
        /// 合成左鍵點擊（按住 50 ms 後放開）。
        /// </summary>
        public Task MouseLeftDown(int x, int y)
        {
            return SendSyntheticLeftClickAsync(x, y, 50, true, 1);
        }

        public Task MouseLeftDownDelay(int x, int y, int delay)
        {
            return SendSyntheticLeftClickAsync(x, y, delay, true, 1);
        }

        /// <summary>合成左鍵按下後不放開（長按）。</summary>
        public Task MouseLeftDownWithoutKeyUp(int x, int y)
        {
            return SendSyntheticLeftClickAsync(x, y, 50, false, 1);
        }

        /// <summary>合成左鍵按下後不放開，clickCount=3。</summary>
        public Task MouseLeftLongDownWithoutKeyUp(int x, int y)
        {
            return SendSyntheticLeftClickAsync(x, y, 50, false, 3);
        }

        /// <summary>
        /// 於指定座標送出左鍵放開。
        /// </summary>
        public async Task MouseLeftUp(int x, int y)
        {
            // Clears the hold flag and sends a release at the given point rather than the stored
            // hold point, then waits 15 ms; send failures are ignored.
            _syntheticLeftHeld = false;
            IBrowserHost host = TryGetBrowserHost();
            if (host != null)
            {
                try
                {
                    host.SendMouseClickEvent(x, y, MouseButtonType.Left, true, 1, CefEventFlags.LeftMouseButton);
                }
                catch (Exception)
                {
                }
            }
            await Task.Delay(15);
        }

        /// <summary>
        /// Sends Enter (virtual key 13) down and then up through the browser host, 100 ms apart; x
        /// and y are not used.
        /// </summary>
        public async Task HitEnter(int x, int y)
        {
            KeyEvent keyEvent = new KeyEvent
            {
                WindowsKeyCode = 13,
                FocusOnEditableField = true,
                IsSystemKey = false,
                Type = KeyEventType.KeyDown
            };
            webview.GetBrowser().GetHost().SendKeyEvent(keyEvent);
            await Task.Delay(100);
            keyEvent = new KeyEvent
            {
                WindowsKeyCode = 13,
                FocusOnEditableField = true,
                IsSystemKey = false,
                Type = KeyEventType.KeyUp
            };
            webview.GetBrowser().GetHost().SendKeyEvent(keyEvent);
            await Task.Delay(100);

        }

        /// <summary>
        /// 反覆執行腳本檢查遊戲載入進度，有結果時點擊 continue / play 座標，
        /// 檢查超過 3 次後視為完成。
        /// </summary>
        public async void execAsyncScriptJILI(string script, IFrame frame)
        {
            // Polls the frame with the script until jiliProgressComplete is set. Each evaluation
            // that succeeds with a non-null result clicks continue, then waits 1 s, and clicks
            // play when set. The fourth such result marks completion, and null or failed results
            // wait 500 ms. form1GameCodeCallback resets the flag, and any exception ends polling
            // after a 5 s wait.
            int checkCount = 0;
            try
            {
                while (!jiliProgressComplete)
                {
                    JavascriptResponse response = await frame.EvaluateScriptAsync(script, "about:blank", 1, null, false);
                    if (response != null && response.Success && response.Result != null)
                    {
                        if (gamePositionObj?.continueClick != null && gamePositionObj?.continueClick?.x > 0)
                        {
                            await MouseLeftDown(gamePositionObj.continueClick.x, gamePositionObj.continueClick.y);
                            await Task.Delay(1000);
                        }
                        if (gamePositionObj?.playClick != null && gamePositionObj?.playClick?.x > 0)
                        {
                            await MouseLeftDown(gamePositionObj.playClick.x, gamePositionObj.playClick.y);
                        }
                        checkCount++;
                        if (checkCount > 3)
                        {
                            jiliProgressComplete = true;
                        }
                    }
                    else
                    {
                        await Task.Delay(500);
                    }
                }
            }
            catch (Exception)
            {
                await Task.Delay(5000);
            }
        }

        /// <summary>
        /// 反覆執行腳本，直到回傳的進度值大於 90。
        /// </summary>
        public async void execAsyncScript(string script, FrameLoadEndEventArgs frameLoadEndArgs)
        {
            // Polls until the script returns a number above 90, waiting 500 ms between tries, so
            // 90 keeps polling and 91 stops. A result that does not parse as an int throws, which
            // ends polling silently.
            bool isComplete = false;
            try
            {
                while (!isComplete)
                {
                    JavascriptResponse response = await frameLoadEndArgs.Frame.EvaluateScriptAsync(script, "about:blank", 1, null, false);
                    if (response != null && response.Success && response.Result != null)
                    {
                        if (int.Parse(response.Result.ToString()) > 90)
                        {
                            isComplete = true;
                        }
                        else
                        {
                            await Task.Delay(500);
                        }
                    }
                    else
                    {
                        await Task.Delay(500);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 列出所有螢幕資訊，回傳 1080x1920 螢幕的索引（找不到時為 0），
        /// 並將 screenFullWidth / screenFullHeight 設為所選螢幕的尺寸。
        /// </summary>
        public int DisplayScreenResolutions()
        {
            // Scans the screens in order and returns the index of the first one at exactly
            // 1080x1920. The loop writes each screen's size into screenFullWidth/Height as it
            // goes, and they are reset to screen 0 when nothing matches. With screens 1920x1080
            // and then 1080x1920, the result is 1 with a size of 1080x1920.
            int selectedScreenIndex = 0;

            for (int i = 0; i < Screen.AllScreens.Length; i++)
            {
                Screen s = Screen.AllScreens[i];
                int width = s.Bounds.Width;
                int height = s.Bounds.Height;

                screenFullWidth = width;
                screenFullHeight = height;

                int workWidth = s.WorkingArea.Width;
                int workHeight = s.WorkingArea.Height;
                string deviceName = s.DeviceName;
                bool primary = s.Primary;

                Console.WriteLine($"--- 螢幕 #{i} ({deviceName}) ---");
                Console.WriteLine($"是否為主螢幕: {primary}");
                Console.WriteLine($"完整解析度: {width} x {height} 像素");
                Console.WriteLine($"工作區解析度: {workWidth} x {workHeight} 像素");

                // 找到直立 1080x1920 螢幕就選它
                if (width == 1080 && height == 1920)
                {
                    selectedScreenIndex = i;
                    return selectedScreenIndex;
                }

            }
            screenFullWidth = Screen.AllScreens[selectedScreenIndex].Bounds.Width;
            screenFullHeight = Screen.AllScreens[selectedScreenIndex].Bounds.Height;
               return selectedScreenIndex;
        }




        /// <summary>
        /// 設定全螢幕無邊框視窗並放到選定的螢幕上。
        /// </summary>
        private void initForm()
        {
            // Makes the window borderless and manually positioned, sized to the selected screen,
            // with its top fixed at 0 rather than at the screen's top edge. TopMost is set and a
            // TopMostKeeper maintains it, and a TouchWatchdog is created alongside.
            Console.WriteLine("initForm1:::::");
            this.BackColor = System.Drawing.Color.Black;
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            int selectedScreenIndex = DisplayScreenResolutions();
            Console.WriteLine($"--- 選擇螢幕 #{selectedScreenIndex} ---");
            Console.WriteLine($"--- 選擇解析度: {screenFullWidth} x {screenFullHeight} 像素");
            TopMost = true;
            _topMostKeeper = new TopMostKeeper(this, 1000);
            _touchWatchdog = new TouchWatchdog(this);
            this.Bounds = new System.Drawing.Rectangle(
                Screen.AllScreens[selectedScreenIndex].Bounds.Left, 0, screenFullWidth, screenFullHeight);
        }

        /// <summary>
        /// 暫時移除 TopMost（先停止 TopMostKeeper）。
        /// </summary>
        internal void SuspendKioskTopMost()
        {
            // The keeper is disposed before TopMost is cleared, so it cannot set TopMost again;
            // ResumeKioskTopMost reverses this.
            DisposeTopMostKeeper();
            this.TopMost = false;
        }

        /// <summary>
        /// 恢復 TopMost 並重新啟動 TopMostKeeper（見 <see cref="SuspendKioskTopMost"/>）。
        /// </summary>
        internal void ResumeKioskTopMost()
        {
            // Any existing keeper is disposed first, so only one keeper runs.
            DisposeTopMostKeeper();
            this.TopMost = true;
            _topMostKeeper = new TopMostKeeper(this, 1000);
        }

        private void DisposeTopMostKeeper()
        {
            if (_topMostKeeper != null)
            {
                _topMostKeeper.Dispose();
                _topMostKeeper = null;
            }
        }

        /// <summary>
        /// Disposes the designer container when it exists; the browser is disposed in OnFormClosing
        /// instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
