using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WinForms_GettingStarted
{
    /// <summary>
    /// 觸控失活 → 自動恢復：以 USBWatchdog 監看觸控螢幕，裝置掉線或停用時觸發修復任務。
    /// </summary>
    internal sealed class TouchWatchdog : IDisposable
    {
        // 觸控控制器在 pnputil 裝置清單中的名稱片段
        private const string TouchKeyword = "Touch";

        private readonly USBWatchdog _watchdog = new USBWatchdog();
        private readonly Task _start;

        /// <summary>
        /// owner 只是擁有者（Form1 於 OnFormClosed 呼叫 Dispose），這裡不會存取它。
        /// </summary>
        public TouchWatchdog(Form owner)
        {
            _watchdog.OnLogMessage += line => Console.WriteLine("[TouchWatchdog] " + line);
            // pnputil / schtasks / WMI 可能耗時數秒，不佔用 UI 執行緒。
            _start = Task.Run(() => _watchdog.Start(TouchKeyword));
        }

        /// <summary>
        /// Start 還在跑時，等它結束後才停止，避免 Stop 之後才建立的 WMI 監看殘留；不阻塞呼叫端。
        /// </summary>
        public void Dispose()
        {
            _start.ContinueWith(t => _watchdog.Dispose());
        }
    }
}
