/*
 * Holds process-wide settings and the version in static properties, and keeps a form above other
 * processes' windows. TopMostKeeper polls on a WinForms timer. On each tick it walks up the
 * z-order from the form, skipping hidden and cloaked windows; when the first real window above
 * belongs to another process, it re-inserts the form at the top of the topmost band.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WinForms_GettingStarted
{
    public static class AppGlobals
    {
        /// <summary>
        /// Plain static properties with no locking; they read as null until something assigns them.
        /// </summary>
        public static initSetting InitSettingObj { get; set; }
        public static string Version { get; set; }
    }

    // TopMostKeeper
    // --------------------------------------------------------------
    // 依間隔（預設 1 秒）偵測視窗是否被其他行程的視窗蓋住，
    // 被覆蓋就用 SetWindowPos 把它再插回 topmost 最前。

    internal sealed class TopMostKeeper : IDisposable
    {
        /// <summary>
        /// SetWindowPos flags that keep the window's size and position and do not activate it, so
        /// focus is not taken from the window the user is in.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        /// <summary>
        /// GW_HWNDPREV makes GetWindow return the window just above in z-order; DWMWA_CLOAKED is
        /// the DWM attribute for windows the compositor hides even though they still report as
        /// visible.
        /// </summary>
        private const uint GW_HWNDPREV = 3;
        private const int DWMWA_CLOAKED = 14;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hWnd, int dwAttribute, out int pvAttribute, int cbAttribute);
        /// <summary>
        /// A window counts as cloaked only when the DWM call succeeds (returns 0) and reports a
        /// nonzero value; a failed call counts as not cloaked. The 4 is the size of the int being
        /// read.
        /// </summary>
        private static bool IsCloaked(IntPtr hWnd)
        {
            int v;
            return DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out v, 4) == 0 && v != 0;
        }

        private readonly Form _form;
        private readonly System.Windows.Forms.Timer _timer;
        private readonly int _myPid = Process.GetCurrentProcess().Id;
        private long _reassertCount;

        /// <summary>
        /// Must run on the UI thread, because the WinForms timer ticks on the thread that created
        /// it and Reassert touches the form there. Setting TopMost first puts the form in the
        /// topmost band before the first tick.
        /// </summary>
        public TopMostKeeper(Form form, int intervalMs = 1000)
        {
            _form = form;
            _form.TopMost = true;

            _timer = new System.Windows.Forms.Timer { Interval = intervalMs };
            _timer.Tick += (s, e) => Reassert();
            _timer.Start();
        }

        public long ReassertCount { get { return _reassertCount; } }
        private void Reassert()
        {
            // Ticks that arrive before the handle exists or after disposal do nothing, and the
            // timer keeps running until Dispose.
            if (_form.IsDisposed || !_form.IsHandleCreated) return;

            try
            {
                IntPtr myHwnd = _form.Handle;

                // 從本視窗往上找第一個「可見、非 cloaked」視窗，
                // 若屬於本行程則不處理
                IntPtr foreign = GetWindow(myHwnd, GW_HWNDPREV);
                int hops = 0;
                // The walk stops at the top (Zero), at a visible window that is not cloaked, or
                // after 200 hops, so a long chain of hidden windows cannot hold up the UI thread.
                while (foreign != IntPtr.Zero && (!IsWindowVisible(foreign) || IsCloaked(foreign)) && hops++ < 200)
                    foreign = GetWindow(foreign, GW_HWNDPREV);

                // Zero means nothing visible is above the form, so it already leads.
                if (foreign == IntPtr.Zero) return;

                int fPid;
                GetWindowThreadProcessId(foreign, out fPid);
                if (fPid == _myPid) return;     // 本行程視窗，不算外敵

                // 外部視窗浮在我們之上 → 用 TOPMOST 把自己插回來
                SetWindowPos(myHwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
                _reassertCount++;
                // Logging is throttled: the first 20 re-asserts are logged, then every 100th (100,
                // 200, ...).
                if (_reassertCount <= 20 || _reassertCount % 100 == 0)
                    Console.WriteLine(string.Format("[TopMostKeeper] re-asserted over hwnd=0x{0:X8} pid={1} (total={2})",
                        foreign.ToInt64(), fPid, _reassertCount));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[TopMostKeeper] " + ex.Message);
            }
        }

        /// <summary>
        /// Stops re-asserting the position but leaves the form's TopMost set.
        /// </summary>
        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
