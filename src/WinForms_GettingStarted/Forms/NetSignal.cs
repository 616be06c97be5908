/*
 * Keeps a rolling record of ping round-trip times to the host in apiUrl and turns the latest one
 * into a 0–4 bar level. Start creates a WinForms Timer and runs one tick at once. Each tick
 * re-reads the host, pings it, appends the result to a history of at most ten entries, sets Bars
 * and raises Updated. Stop disposes the timer, and a ping finishing after Stop discards its
 * result. DrawWifiIcon renders any given bar count as a dot and three arcs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace WinForms_GettingStarted.Forms
{
    /// <summary>
    /// 每 3 秒 ping 遊戲伺服器主機（apiUrl 的 host），依最近一次延遲換算 0~4 格訊號。
    /// Timer 與 await 都在呼叫 Start 的 UI 執行緒上，Updated 也在該執行緒觸發。
    /// </summary>
    public static class NetSignal
    {
        private const int IntervalMs = 3000;
        private const int TimeoutMs = 1000;
        private const int HistorySize = 10;

        private static readonly List<long> _history = new List<long>();
        private static Timer _timer;
        private static bool _pinging;

        /// 每次 ping 結果出來後觸發。
        public static event Action Updated;

        public static int Bars { get; private set; }

        /// 最近一次 ping 的主機；apiUrl 未設定時為 null。
        public static string Host { get; private set; }

        /// 最近 10 次的往返時間（ms），-1 表示逾時或失敗；舊的在前。
        public static IReadOnlyList<long> Recent => _history.AsReadOnly();

        /// <summary>
        /// Integer percentage, truncated: 3 failures out of 10 gives 30, and 1 out of 3 gives 33.
        /// </summary>
        public static int LossPercent => _history.Count == 0 ? 0 : _history.Count(r => r < 0) * 100 / _history.Count;

        public static void Start()
        {
            // Calling Start again while running does nothing, so only one timer ever ticks.
            if (_timer != null) return;
            _timer = new Timer { Interval = IntervalMs };
            _timer.Tick += OnTick;
            _timer.Start();
            // The immediate tick fills Bars and the history without waiting the first 3 seconds.
            OnTick(null, EventArgs.Empty);
        }

        public static void Stop()
        {
            if (_timer == null) return;
            _timer.Stop();
            _timer.Dispose();
            _timer = null;
        }

        private static async void OnTick(object sender, EventArgs e)
        {
            // A ping still outstanding skips this tick.
            if (_pinging) return;
            _pinging = true;
            long rtt = -1;
            try
            {
                Uri uri;
                // The host is re-read on every tick. A missing or non-absolute apiUrl leaves Host
                // null and rtt at -1, which is recorded as a loss.
                Host = Uri.TryCreate(AppGlobals.InitSettingObj?.apiUrl, UriKind.Absolute, out uri) ? uri.Host : null;
                if (Host != null)
                {
                    using (var ping = new Ping())
                    {
                        PingReply reply = await ping.SendPingAsync(Host, TimeoutMs);
                        // Any non-success status, such as a timeout, keeps rtt at -1.
                        if (reply.Status == IPStatus.Success) rtt = reply.RoundtripTime;
                    }
                }
            }
            catch (Exception)
            {
                // DNS 失敗或無網路：記為遺失。
            }
            finally
            {
                _pinging = false;
            }
            // Stop was called while the ping was awaited, so nothing is recorded and Updated is
            // not raised.
            if (_timer == null) return;

            _history.Add(rtt);
            // Dropping the oldest entry keeps at most HistorySize entries, oldest first.
            if (_history.Count > HistorySize) _history.RemoveAt(0);
            // For example, 30 ms gives 4 bars, 120 ms gives 2, 250 ms gives 1, and -1 gives 0.
            Bars = rtt < 0 ? 0 : rtt < 50 ? 4 : rtt < 100 ? 3 : rtt < 200 ? 2 : 1;
            Updated?.Invoke();
        }

        /// <summary>
        /// 畫 wifi 圖示：底部圓點為第 1 格，往上三道弧線為第 2~4 格；亮的白色，暗的灰色。
        /// </summary>
        public static void DrawWifiIcon(Graphics g, Rectangle bounds, int bars)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = Math.Min(bounds.Width, bounds.Height);
            float cx = bounds.X + bounds.Width / 2f;
            // cy is the bottom of a square of side s centered in bounds, raised by 0.2·s. For
            // bounds (0,0,40,40), s = 40, cx = 20 and cy = 32.
            float cy = bounds.Y + (bounds.Height + s) / 2f - s * 0.2f;
            Color lit = Color.White;
            Color dim = Color.FromArgb(110, 110, 110);

            float dot = s * 0.08f;
            using (var brush = new SolidBrush(bars >= 1 ? lit : dim))
            {
                g.FillEllipse(brush, cx - dot, cy - dot, dot * 2, dot * 2);
            }
            for (int k = 1; k <= 3; k++)
            {
                // Radii grow evenly to 0.62·s; with s = 40 they are about 8.3, 16.5 and 24.8.
                float r = s * 0.62f * k / 3f;
                using (var pen = new Pen(bars >= k + 1 ? lit : dim, s * 0.09f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    // Starting at 225° and sweeping 90° draws the upper quarter circle around the
                    // dot. Arc k is lit once bars reaches k + 1.
                    g.DrawArc(pen, cx - r, cy - r, r * 2, r * 2, 225, 90);
                }
            }
        }
    }
}
