/*
 * Shows a text snapshot of NetSignal's host, bars, loss rate and recent round-trip times in one
 * label. The label is filled once in the constructor and rewritten on each NetSignal.Updated while
 * the form is open.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WinForms_GettingStarted.Forms
{
    /// <summary>
    /// 顯示 NetSignal 量到的主機、最近往返時間與遺失率；開啟期間隨 NetSignal.Updated 更新。
    /// </summary>
    internal class PingStatusForm : Form
    {
        private readonly Label _lblStatus;

        public PingStatusForm()
        {
            this.Text = "網路狀態";
            this.ClientSize = new Size(380, 420);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;

            _lblStatus = new Label()
            {
                Location = new Point(20, 20),
                Size = new Size(340, 320),
                Font = new Font("Microsoft JhengHei", 11, FontStyle.Regular)
            };

            Button btnClose = new Button()
            {
                Text = "關閉",
                Location = new Point(120, 355),
                Size = new Size(140, 45),
                BackColor = Color.FromArgb(0, 221, 164),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft JhengHei", 10, FontStyle.Bold)
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => this.Close();

            this.Controls.Add(_lblStatus);
            this.Controls.Add(btnClose);

            RefreshStatus();
            // Subscribing after the first fill means later pings only rewrite the label text.
            NetSignal.Updated += RefreshStatus;
        }

        private void RefreshStatus()
        {
            var recent = NetSignal.Recent;
            // Recent is oldest-first; LINQ Reverse lists the newest first without changing the
            // history, and -1 entries show as timeouts.
            string lines = recent.Count == 0
                ? "尚無資料"
                : string.Join(Environment.NewLine, recent.Reverse().Select(r => r < 0 ? "  逾時" : "  " + r + " ms"));
            // For example, Bars 3, LossPercent 10 and times 45 and 80 (newest first) produce four
            // header lines followed by "  45 ms" and "  80 ms".
            _lblStatus.Text =
                "主機：" + (NetSignal.Host ?? "（未設定）") + Environment.NewLine +
                "訊號：" + NetSignal.Bars + " / 4 格" + Environment.NewLine +
                "封包遺失：" + NetSignal.LossPercent + "%" + Environment.NewLine +
                "最近往返時間（新→舊）：" + Environment.NewLine + lines;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // NetSignal is static, so without unsubscribing its event would keep this closed form
            // referenced and keep calling RefreshStatus on it.
            NetSignal.Updated -= RefreshStatus;
            base.OnFormClosed(e);
        }
    }
}
