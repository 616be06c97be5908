/*
 * Hosts a ChromiumWebBrowser above a bottom-docked close button in a window sized from the current
 * screen when it loads. The browser is disposed when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp.WinForms;

namespace WinForms_GettingStarted.Forms
{
    /// <summary>
    /// 以內嵌瀏覽器開啟指定網址（網速測試）的大視窗，佔螢幕 90% 置中；關閉時釋放瀏覽器。
    /// </summary>
    internal class UrlDialogForm : Form
    {
        private ChromiumWebBrowser _browser;

        public UrlDialogForm(string url)
        {
            this.Text = "網速測試";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.Manual;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;

            _browser = new ChromiumWebBrowser(url, requestContext: null);
            _browser.Dock = DockStyle.Fill;

            Button btnClose = new Button()
            {
                Text = "關閉",
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(0, 221, 164),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft JhengHei", 12, FontStyle.Bold)
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => this.Close();

            // The browser is added first so it docks last and fills what the button leaves.
            this.Controls.Add(_browser);
            this.Controls.Add(btnClose);
        }

        protected override void OnLoad(EventArgs e)
        {
            // 90% of the owner's screen, centered.
            Rectangle area = Screen.FromControl(Owner ?? (Control)this).Bounds;
            // Leaves a one-twentieth margin on each side. A 1920×1080 screen at (0,0) gives a
            // window at (96,54) sized 1728×972.
            this.Bounds = new Rectangle(area.X + area.Width / 20, area.Y + area.Height / 20, area.Width * 9 / 10, area.Height * 9 / 10);
            base.OnLoad(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_browser != null)
            {
                // Removing the browser from Controls before disposing it keeps the form's later
                // disposal from reaching it again; the null check makes a repeated close harmless.
                Controls.Remove(_browser);
                _browser.Dispose();
                _browser = null;
            }
            base.OnFormClosed(e);
        }
    }
}
