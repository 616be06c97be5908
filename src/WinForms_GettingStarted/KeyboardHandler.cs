/*
 * Routes every keyboard event from the embedded Chromium browser through kiosk-control hotkeys, a
 * two-key side-button sequence and per-game key throttling, then forwards surviving keys to the
 * form's game click handler and to the page's window.handleKeyDown. OnPreKeyEvent runs first;
 * returning true there consumes the key, and returning false lets it continue, where OnKeyEvent
 * performs the forwarding. The order of checks in OnPreKeyEvent decides which keys survive each
 * stage. All timestamps, counters and the sequence queue are instance fields shared across calls.
 * The sequence state is only touched under _rpLock.
 */
using AutoUpdaterDotNET;
using CefSharp;
using CefSharp.WinForms;
using CoreAudio;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using WinForms_GettingStarted.Forms;
using WinForms_GettingStarted.Util;
using static System.Net.WebRequestMethods;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;
using System.Diagnostics;


// 關閉 漏 await 警告
#pragma warning disable CS4014

namespace WinForms_GettingStarted
{
    public class KeyboardHandler : IKeyboardHandler
    {
        /// <summary>
        /// Owning form. Every UI action on it (restart, close) is marshalled through Invoke,
        /// because key callbacks can arrive off the UI thread.
        /// </summary>
        private Form1 form1;
        /// <summary>
        /// Together with the two fields below, a forced restart needs eight presses of key code 76
        /// within five seconds of the first press of the run.
        /// </summary>
        private TimeSpan maxForceReStartKeyPressInterval = TimeSpan.FromSeconds(5);

        private int maxForceReStartKeyPressCount = 8;

        /// <summary>
        /// 76 is 'L' under TryMapVkToChar's A–Z mapping. This key is also exempt from the general
        /// throttle in OnPreKeyEvent.
        /// </summary>
        private int forceReStartKeyCode = 76;
        private DateTime forceReStartKeyPressStartTime = DateTime.Now;
        /// <summary>
        /// Recomputed on every pre-event from form1.gamePositionObj.cantKeyEvent. When true,
        /// OnPreKeyEvent does the game forwarding itself and consumes the key.
        /// </summary>
        private bool CantCallKeyEvent;
        private int currentForceReStartKeyPressCount = 0;

        /// <summary>
        /// Three key code 27 presses within two seconds of the first one close the form.
        /// </summary>
        private TimeSpan maxEscExitKeyPressInterval = TimeSpan.FromSeconds(2);

        private int maxEscExitKeyPressCount = 3;
        private DateTime escExitKeyPressStartTime = DateTime.Now;
        private int currentEscExitKeyPressCount = 0;
        /// <summary>
        /// Baseline for the general throttle. It is updated by every accepted raw key-down and by
        /// every key-up that reaches the key-up exit.
        /// </summary>
        private DateTime lastKeyPressTime = DateTime.Now;
        private int lastPressedKeyCode;

        /// <summary>
        /// Time of the previous sequence key. A gap over 500 ms discards the partial sequence.
        /// </summary>
        private DateTime _sequenceLastKeyPressTime = DateTime.Now;
        /// <summary>
        /// Last accepted key code 65. Further presses of that key within minKeyPressAInterval (3 s)
        /// are swallowed.
        /// </summary>
        private DateTime lastKeyAKeyPressTime = DateTime.Now;

        /// <summary>
        /// Not constant: OnPreKeyEvent rewrites it per game code and key before the throttle check.
        /// </summary>
        private TimeSpan minKeyPressInterval = TimeSpan.FromMilliseconds(300);
        private TimeSpan minKeyPressAInterval = TimeSpan.FromMilliseconds(3000);
        /// <summary>
        /// Mirrors form1.isKioskMode and is flipped by key code 122. It starts true, so kiosk focus
        /// is on by default.
        /// </summary>
        private bool _alwaysFocus = true;

        private readonly HashSet<int> _pressedKeys = new HashSet<int>();
        private readonly Dictionary<int, DateTime> _lastPressedTime = new Dictionary<int, DateTime>();
  

      

        /// <summary>
        /// K followed by P fires the manual-deposit call. R followed by P, below, fires the report
        /// call.
        /// </summary>
        private readonly char[] _kpPattern = "KP".ToCharArray();

        private readonly char[] _rpPattern = "RP".ToCharArray();

        // 雙側按鍵
        private readonly string _sequenceChars = "KPR0123456789";

        // 側邊按鍵緩存及邏輯計數
        private readonly Queue<char> _lastKeys = new Queue<char>(5);

        private bool _devToolsOpened = false;

        /// <summary>
        /// Flipped by key code 113. While true, key code 114 shows the cursor's screen coordinates.
        /// </summary>
        private bool _isTrackerEnabled = false;

        /// <summary>
        /// Guards _lastKeys and the sequence timestamps across concurrent key callbacks.
        /// </summary>
        private readonly object _rpLock = new object();

        private bool _seqInProgress = false;

        private const int TAIL_FIX_4_MS = 60;

        private const int TAIL_FIX_3_MS = 30;

        private DateTime _lastSeqKeyTime = DateTime.MinValue;

        private DateTime _seqStartTime = DateTime.MinValue;

        public KeyboardHandler(Form1 form1)
        {
            this.form1 = form1;
        }
        /// <summary>
        /// Starts schtasks.exe with no window to run the named scheduled task. It does not wait for
        /// the process or check its exit code.
        /// </summary>
        public static void ForceGlobalRepair()
        {
            Console.WriteLine("強制執行修復任務：USB_Repair_Task");
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = "/run /TN \"USB_Repair_Task\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(psi);
        }

        /// <summary>
        /// Counts restart-key presses within a sliding start window. Example: a first press at t=0
        /// sets the count to 1, and presses up to t=4.9 s bring it to 8, which calls RestartApp. A
        /// press at t=5.1 s opens a new window with a count of 1. The count is not reset after
        /// triggering.
        /// </summary>
        private void checkReStart(IWebBrowser chromiumWebBrowser, int keyCode)
        {
            if (keyCode != forceReStartKeyCode)
            {
                return;
            }
            DateTime n = DateTime.Now;
            if (n.Subtract(forceReStartKeyPressStartTime).TotalSeconds < maxForceReStartKeyPressInterval.TotalSeconds)
            {
                currentForceReStartKeyPressCount++;
                if (currentForceReStartKeyPressCount >= maxForceReStartKeyPressCount)
                {
                    try
                    {
                        // Any exception from Invoke or RestartApp is swallowed, so the key handler
                        // never throws here.
                        form1.Invoke(new MethodInvoker(() =>
                        {

                            form1.RestartApp();
                            
                        }));
                  
                    }
                    catch
                    {

                    }
                 
                }
            }
            else
            {
                forceReStartKeyPressStartTime = n;
                currentForceReStartKeyPressCount = 1;
            }
        }





        /// <summary>
        /// Same windowing as checkReStart, but on triggering it resets the start time to MinValue
        /// and the count to 0, so the next press always opens a fresh window.
        /// </summary>
        private void CheckEscExit()
        {
            DateTime now = DateTime.Now;
            if (now.Subtract(escExitKeyPressStartTime) < maxEscExitKeyPressInterval)
            {
                currentEscExitKeyPressCount++;
                if (currentEscExitKeyPressCount >= maxEscExitKeyPressCount)
                {
                    escExitKeyPressStartTime = DateTime.MinValue;
                    currentEscExitKeyPressCount = 0;
                    form1.Invoke(new MethodInvoker(() =>
                    {

                        form1.Close();

                    }));
                  
                }
            }
            else
            {
                currentEscExitKeyPressCount = 1;
                escExitKeyPressStartTime = now;
            }
        }

        // 覆蓋物件按鈕
        public async Task OnKeyEventHandler(int windowsKeyCode)
        {
            // Runs from Task.Run in both key handlers, so the form's click method is awaited on a
            // thread-pool thread.
            await form1.form1GameCodeMouseClickAsync(windowsKeyCode);
        }


        /// <summary>
        /// Digits are accepted into the sequence even though no pattern contains them. A digit
        /// therefore breaks any pending pair.
        /// </summary>
        private bool IsSequenceKey(char ch) => _sequenceChars.Contains(ch);

        /// <summary>
        /// 發票設定頁（/invoiceSetting）需可打字，不可進網站側邊按鍵驅動的遊戲/開分流程。
        /// 依已繫結 webview 的目前網址判斷。
        /// </summary>
        private bool IsOnInvoicePage()
        {
            try
            {
                // Prefers the URL last reported through boundObj and falls back to the browser's
                // current address. Any exception counts as "not on the invoice page".
                string url = form1 == null ? null : (form1.boundObj == null ? null : form1.boundObj.LastMainUrl);
                if (string.IsNullOrEmpty(url))
                {
                    url = form1 == null || form1.webview == null ? null : form1.webview.Address;
                }
                return !string.IsNullOrEmpty(url) && url.IndexOf("/invoiceSetting", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only raw key-downs that map to a letter or digit reach the sequence machine. It always
        /// returns true, so the caller's early-return branch never fires.
        /// </summary>
        private bool HandleKeyPress(IWebBrowser chromiumWebBrowser, int windowsKeyCode, KeyType type)
        {
            if (type != KeyType.RawKeyDown) return true;
            if (!TryMapVkToChar(windowsKeyCode, out char ch)) return true;

            // ch 是 0..9 / A..Z
            ch = char.ToUpperInvariant(ch);

            // 如果是序列鍵，進入側邊兩按鍵序列狀態機
            if (IsSequenceKey(ch))
                TapSideTwoBtnSequence(chromiumWebBrowser, ch);

            return true;
        }

        /// <summary>
        /// Numpad keys are folded onto the same '0'–'9' chars as the top-row digits. Any other key
        /// code yields '\0' and false.
        /// </summary>
        private bool TryMapVkToChar(int vk, out char ch)
        {
            // A–Z
            if (vk >= 0x41 && vk <= 0x5A) { ch = (char)vk; return true; }
            // 0–9
            if (vk >= 0x30 && vk <= 0x39) { ch = (char)vk; return true; }
            // Numpad0–Numpad9
            if (vk >= 0x60 && vk <= 0x69) { ch = (char)('0' + (vk - 0x60)); return true; }
            ch = '\0'; return false;
        }
        /// <summary>
        /// True only when the queue is strictly shorter than the pattern and matches its start, so
        /// an empty queue is a prefix and a full match is not.
        /// </summary>
        private bool IsPrefix(Queue<char> input, char[] pattern)
        {
            if (input.Count >= pattern.Length) return false;
            int i = 0;
            foreach (var c in input)
            {
                if (c != pattern[i++])
                    return false;
            }
            return true;
        }

        private void FireManualDeposit(IWebBrowser chromiumWebBrowser)
        {
            // Both side-button actions are gated by the same EnableManualDeposit flag.
            if (!form1.EnableManualDeposit)
                return;

            Console.WriteLine("收到 開分訊號");
            // A new GUID per deposit is stored on form1.depositUuid, and the same value is passed
            // to the page's handlePointKey.
            var newUuid = Guid.NewGuid().ToString();
            form1.depositUuid = newUuid;

            chromiumWebBrowser.ExecuteScriptAsync(
                $"window.handlePointKey('DEPOSIT_MANUAL', '{newUuid}');"
            );
            Console.WriteLine("清除側邊按鍵序列緩存");
            _lastKeys.Clear();

        }

        private void FireReport(IWebBrowser chromiumWebBrowser)
        {
            if (!form1.EnableManualDeposit)
                return;

            Console.WriteLine("收到 報表訊號");
            chromiumWebBrowser.ExecuteScriptAsync("window.handleReportKey();");
            _lastKeys.Clear();
        }
        /// <summary>
        /// Exact match: same length and same chars in queue order.
        /// </summary>
        private bool IsMatch(Queue<char> input, char[] pattern)
        {
            if (input.Count != pattern.Length) return false;
            int i = 0;
            foreach (var c in input)
            {
                if (c != pattern[i++])
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Setting _sequenceLastKeyPressTime to MinValue makes the next key's gap exceed 500 ms,
        /// which triggers another harmless reset of the already-empty queue.
        /// </summary>
        private void ResetSeq()
        {
            _lastKeys.Clear();
            _seqInProgress = false;
            _seqStartTime = DateTime.MinValue;
            _lastSeqKeyTime = DateTime.MinValue;
            _sequenceLastKeyPressTime = DateTime.MinValue;
        }

        /// <summary>
        /// Example: K at 0 ms then P at 300 ms gives [K,P], which fires the deposit and resets. K
        /// at 0 ms then P at 600 ms resets on the gap, leaving [P]. K then 5 gives a mismatched
        /// pair and resets, so the 5 does not start a new pair.
        /// </summary>
        private void TapSideTwoBtnSequence(IWebBrowser chromiumWebBrowser, char ch)
        {
            lock (_rpLock)
            {
                var now = DateTime.Now;

                // ▼ 只看「相鄰兩鍵」的時間間隔，不再跟 _seqStartTime 比
                if ((now - _sequenceLastKeyPressTime).TotalMilliseconds > 500)
                {
                    ResetSeq();
                }

                // 記下第一鍵時間
                if (_lastKeys.Count == 0)
                {
                    _seqStartTime = now;
                    _seqInProgress = true;
                }

                _lastKeys.Enqueue(ch);
                _sequenceLastKeyPressTime = now;

                _lastSeqKeyTime = now;
                while (_lastKeys.Count > 2) _lastKeys.Dequeue();

                Console.WriteLine(new string(_lastKeys.ToArray()));
                Console.WriteLine(_lastKeys.Count);

                if (_lastKeys.Count == 2)
                {
                    if (IsMatch(_lastKeys, _kpPattern))
                    {
                        FireManualDeposit(chromiumWebBrowser);
                        ResetSeq();
                        return;
                    }

                    if (IsMatch(_lastKeys, _rpPattern))
                    {
                        FireReport(chromiumWebBrowser);
                        ResetSeq();
                        return;
                    }

                    Console.WriteLine("2 碼不匹配，重置序列");
                    ResetSeq();
                }
            }
        }



        /// <summary>
        /// Checks run in a fixed order: exit/shortcut/kiosk hotkeys, tracker keys, the
        /// keyboard-allow gate, invoice passthrough, sequence feeding, per-key throttles, Windows
        /// message preprocessing, key-up handling, the general throttle, then direct game
        /// forwarding.
        /// </summary>
        public bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
         

            if (type == KeyType.RawKeyDown && windowsKeyCode == 27)
            {
                CheckEscExit();
                return true;
            }

         
            // Key-up of code 123 is flagged as a shortcut and consumed, so the page never sees it.
            if (windowsKeyCode == 123 && type == KeyType.KeyUp)
            {
                isKeyboardShortcut = true;
                return true;
            }

     


            if (windowsKeyCode == 122 && type == KeyType.KeyUp)
            {
               
                if (_alwaysFocus)
                {
                    Console.WriteLine("Kiosk 模式：close (停止聚焦中)");
                    form1.isKioskMode = false;
                    _alwaysFocus = false;

                }
                else
                {
                    Console.WriteLine("Kiosk 模式：start (強制聚焦中)");
                    form1.isKioskMode = true;
                    _alwaysFocus = true;

                }

                return true;
            }


            // There is no event-type check, so the toggle and message box run for every event of
            // this key. The method does not return here and keeps processing the key.
            if (windowsKeyCode == 113)
            {
                _isTrackerEnabled = !_isTrackerEnabled;
                string status = _isTrackerEnabled ? "開啟" : "關閉";
                MessageBox.Show($"切換點擊追蹤器 {status}");
            }

            if (windowsKeyCode == 114 && _isTrackerEnabled)
            {
                int mouseX = Cursor.Position.X;
                int mouseY = Cursor.Position.Y;

                MessageBox.Show($"當前座標：X = {mouseX}, Y = {mouseY}");
            }

            // With keyboard input disabled, every key not handled above is consumed. Exit and
            // kiosk toggles still work.
            if (form1.isKeyboardAllow == 0)
            {
                return true;
            }

            // /invoiceSetting 須可打字：讓 key 事件原生送達頁面，不進側邊按鍵與遊戲按鍵流程。
            if (IsOnInvoicePage())
            {
                // Only the forced-restart counter keeps running on this page. Returning false
                // hands the key to the page untouched.
                if (type == KeyType.KeyUp)
                {
                    checkReStart(chromiumWebBrowser, windowsKeyCode); // 保留強制重啟逃生口
                }
                return false;
            }

            // 然後進行一般的序列處理
            if ((type == KeyType.RawKeyDown || type == KeyType.KeyUp) && !HandleKeyPress(chromiumWebBrowser, windowsKeyCode, type))
                return false;

            if (windowsKeyCode == 229)
            {
                return true;
            }

            // For PG games this value is always overwritten at the PG block further down before
            // the throttle reads it.
            if (!string.IsNullOrEmpty(form1.gameCode) && form1.gameCode.Split('_')[0] == "PG")
            {
                minKeyPressInterval = TimeSpan.FromMilliseconds(1000);
            }

            // Applies to every event type, so a key-up arriving within 3 s of an accepted key-down
            // is consumed here too.
            if (windowsKeyCode == 65)
            {
                DateTime now = DateTime.Now;
                if (now.Subtract(lastKeyAKeyPressTime).TotalMilliseconds < minKeyPressAInterval.TotalMilliseconds)
                {
                    return true;
                }
                lastKeyAKeyPressTime = now;
            }

            isKeyboardShortcut = false;

            // These five key codes bypass throttling and forwarding entirely and go straight to
            // the page.
            if (windowsKeyCode == 9 || windowsKeyCode == 37 || windowsKeyCode == 38 || windowsKeyCode == 40 || windowsKeyCode == 39)
            {
                return false;
            }

            bool passKeyEvent = false;
            Control control = chromiumWebBrowser as Control;
            int msgType = 0;
            // Builds the Windows message of the matching kind (down, up or char), using the
            // system-key variant when isSystemKey is set.
            switch (type)
            {
                case KeyType.RawKeyDown:
                    msgType = (isSystemKey ? 260 : 256);
                    break;
                case KeyType.KeyUp:
                    msgType = (isSystemKey ? 261 : 257);
                    break;
                case KeyType.Char:
                    msgType = (isSystemKey ? 262 : 258);
                    break;
                default:
                    Trace.Assert(condition: false);
                    break;
            }
            PreProcessControlState state = PreProcessControlState.MessageNotNeeded;
            // Runs on the control's UI thread. Application message filters get the first chance to
            // claim the message; otherwise the control's own preprocessing decides.
            control.Invoke((Action)(() =>
            {
                Message msg = new Message
                {
                    HWnd = control.Handle,
                    Msg = msgType,
                    WParam = new IntPtr(windowsKeyCode),
                    LParam = new IntPtr(nativeKeyCode)
                };
                if (Application.FilterMessage(ref msg))
                {
                    state = PreProcessControlState.MessageProcessed;
                }
                else
                {
                    state = control.PreProcessControlMessage(ref msg);
                }
            }));
            // MessageNeeded marks the key as a shortcut. MessageProcessed makes this method
            // consume the key through passKeyEvent.
            if (state == PreProcessControlState.MessageNeeded)
            {
                isKeyboardShortcut = true;
            }
            else if (state == PreProcessControlState.MessageProcessed)
            {
                passKeyEvent = true;
            }

            if (!string.IsNullOrEmpty(form1.gameCode) && form1.gamePositionObj?.cantKeyEvent == 1)
            {
                CantCallKeyEvent = true;
            }
            else
            {
                CantCallKeyEvent = false;
            }

            // Key-ups end here: they feed the restart counter, refresh the throttle baseline and
            // are never consumed.
            if (type == KeyType.KeyUp)
            {
                checkReStart(chromiumWebBrowser, windowsKeyCode);
                lastKeyPressTime = DateTime.Now;
                return false;
            }

            if (!string.IsNullOrEmpty(form1.gameCode))
            {
                // For these games, key codes 68 ('D') and 85 ('U') are throttled to one per 3 s,
                // and other keys to one per 300 ms.
                if (form1.gameCode.Split('_')[0] == "JILISW" || form1.gameCode == "BE_GINKGO01" || form1.gameCode == "DG_Lobby")
                {
                    if (windowsKeyCode == 68 || windowsKeyCode == 85)
                    {
                        minKeyPressInterval = TimeSpan.FromMilliseconds(3000);

                    }
                    else
                    {
                        minKeyPressInterval = TimeSpan.FromMilliseconds(300);
                    }
                }
            }

            if (!string.IsNullOrEmpty(form1.gameCode) && form1.gameCode.Split('_')[0] == "PG")
            {
                if (windowsKeyCode == 65)
                {
                    minKeyPressInterval = TimeSpan.FromMilliseconds(3000);
                }
                else
                {
                    minKeyPressInterval = TimeSpan.FromMilliseconds(300);
                }
            }


            TimeSpan sinceLastKeyPress = DateTime.Now.Subtract(lastKeyPressTime);
            // Both tests amount to type == RawKeyDown. Example: with 300 ms, a key-down 200 ms
            // after the last accepted one is consumed, unless it is code 76.
            if (type.ToString().Contains("Raw") || type.ToString().Contains("RawKeyDown"))
            {
                if (sinceLastKeyPress.TotalSeconds < minKeyPressInterval.TotalSeconds && windowsKeyCode != forceReStartKeyCode)
                {
                    return true;
                }
            }

            if (type.ToString().Contains("Raw") || type.ToString().Contains("RawKeyDown"))
            {
                lastKeyPressTime = DateTime.Now;
            }

            // Reached only for raw key-downs, so the inner key-up branches cannot fire. The key is
            // forwarded here and consumed, which keeps OnKeyEvent from forwarding it again.
            if (CantCallKeyEvent && type.ToString() == "RawKeyDown")
            {
                if (!string.IsNullOrEmpty(type.ToString()) )
                {
                    if (type.ToString().Contains("Raw") || (type.ToString().Contains("KeyUp") && windowsKeyCode == 32))
                    {
                        Task.Run(async () => { await OnKeyEventHandler(windowsKeyCode); });
                    }
                }

                if (type.ToString().Contains("Raw"))
                {
                    chromiumWebBrowser.ExecuteScriptAsync("window.handleKeyDown(" + windowsKeyCode.ToString() + ");");
                   
                }
                if (type.ToString().Contains("KeyUp") && windowsKeyCode == 32)
                {
                    chromiumWebBrowser.ExecuteScriptAsync("window.handleKeyDown(" + windowsKeyCode.ToString() + ");");
                }
               
                passKeyEvent = true;
                return true;
            }

            Console.WriteLine("OnPreKeyEvent: KeyType: {0} 0x{1:X} Modifiers: {2}", type, windowsKeyCode, modifiers);
            Console.WriteLine("OnPreKeyEvent PreProcessControlState: {0}", state);
            // True only when Windows preprocessing reported MessageProcessed.
            return passKeyEvent;
        }

        /// <summary>
        /// Receives keys the pre-handler let through. Raw key-downs and key-up of code 32 go to
        /// both the game click handler and window.handleKeyDown. It never consumes a key.
        /// </summary>
        public bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            bool passKeyEvent = false;

            // 發票設定頁：不送 OnKeyEventHandler（覆蓋物件按鈕）與 'window.handleKeyDown'。
            if (IsOnInvoicePage())
            {
                return false;
            }

            Console.WriteLine("OnKeyEvent=====: KeyType: {0} 0x{1:X} Modifiers: {2}", type, windowsKeyCode, modifiers);

            if (!string.IsNullOrEmpty(type.ToString()))
            {
                if (type.ToString().Contains("Raw") || (type.ToString().Contains("KeyUp") && windowsKeyCode == 32))
                {
                    Task.Run(async () => { await OnKeyEventHandler(windowsKeyCode); });
                }
              
            }

            if (type.ToString().Contains("Raw"))
            {
                chromiumWebBrowser.ExecuteScriptAsync("window.handleKeyDown(" + windowsKeyCode.ToString() + ");");
            }

            if (type.ToString().Contains("KeyUp") && windowsKeyCode == 32)
            {
                chromiumWebBrowser.ExecuteScriptAsync("window.handleKeyDown(" + windowsKeyCode.ToString() + ");");
            }


            return passKeyEvent;
        }
    }
}
