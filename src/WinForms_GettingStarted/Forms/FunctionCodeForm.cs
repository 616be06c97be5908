/*
 * Builds a numeric keypad dialog entirely in code and checks the entered digits in one of three
 * ways chosen by KeypadMode. LocalVerify compares the entry with the expected string. The other
 * two modes post it to a server path, sending Form1's shareAccountToken and the app version.
 * Success stores a KeypadResult and closes the form. Failures show a message in _lblMsg and keep
 * the dialog open for another attempt.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using WinForms_GettingStarted.Util;

namespace WinForms_GettingStarted.Forms
{
    /// <summary>
    /// 數字密碼鍵盤。Result 在成功時才設定；未成功就關閉時維持 null。
    /// VerifyPassword 和 SetNewPassword 向遊戲伺服器驗證/設定，LocalVerify 只和 expected 比對。
    /// </summary>
    internal class FunctionCodeForm : Form
    {
        private static readonly Color Green = Color.FromArgb(0, 221, 164);
        private static readonly Color Yellow = Color.FromArgb(251, 195, 35);

        private readonly KeypadMode _mode;
        private readonly string _expected;
        private readonly Form1 _form1;
        /// <summary>
        /// Display only: the box is read-only and skipped by Tab, so digits arrive only through the
        /// keypad buttons.
        /// </summary>
        private readonly TextBox _txtPass;
        private readonly Label _lblMsg;
        private readonly TableLayoutPanel _keys;

        public KeypadResult Result { get; private set; }

        public FunctionCodeForm(KeypadMode mode, string expected, Form1 form1)
        {
            _mode = mode;
            _expected = expected;
            _form1 = form1;

            this.Text = mode == KeypadMode.SetNewPassword ? "設定新密碼" : "輸入密碼";
            this.ClientSize = new Size(360, 540);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;

            Label lblTitle = new Label()
            {
                Text = mode == KeypadMode.SetNewPassword ? "目前為預設密碼，請設定新密碼" : "請輸入功能密碼",
                Location = new Point(20, 15),
                Size = new Size(320, 30),
                Font = new Font("Microsoft JhengHei", 12, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };

            _txtPass = new TextBox()
            {
                Location = new Point(20, 50),
                Width = 320,
                ReadOnly = true,
                TabStop = false,
                BackColor = Color.White,
                PasswordChar = '●',
                TextAlign = HorizontalAlignment.Center,
                Font = new Font("Microsoft JhengHei", 18, FontStyle.Regular)
            };

            _lblMsg = new Label()
            {
                Location = new Point(20, 95),
                Size = new Size(320, 40),
                ForeColor = Color.Red,
                Font = new Font("Microsoft JhengHei", 10, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // 1-9, then 清除 0 確定.
            _keys = new TableLayoutPanel()
            {
                Location = new Point(20, 140),
                Size = new Size(320, 320),
                ColumnCount = 3,
                RowCount = 4
            };
            // Three 33.33% columns and four 25% rows make a 3×4 grid. Added controls fill it left
            // to right, row by row, so the order of the Add calls sets the key layout.
            for (int i = 0; i < 3; i++) _keys.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            for (int i = 0; i < 4; i++) _keys.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            for (int d = 1; d <= 9; d++) _keys.Controls.Add(CreateDigitButton(d.ToString()));
            Button btnClear = CreateButton("清除", Yellow, Color.Black);
            btnClear.Click += (s, e) => { _txtPass.Clear(); _lblMsg.Text = ""; };
            Button btnOk = CreateButton("確定", Green, Color.White);
            // The async lambda awaits SubmitAsync, so the click handler returns to the message
            // loop while the server request runs.
            btnOk.Click += async (s, e) => await SubmitAsync();
            _keys.Controls.Add(btnClear);
            _keys.Controls.Add(CreateDigitButton("0"));
            _keys.Controls.Add(btnOk);

            Button btnCancel = CreateButton("取消", Color.FromArgb(220, 220, 220), Color.Black);
            // CreateButton docks buttons to fill grid cells. The cancel button sits outside the
            // grid, so docking is turned off before it is placed by Location and Size.
            btnCancel.Dock = DockStyle.None;
            btnCancel.Location = new Point(20, 475);
            btnCancel.Size = new Size(320, 50);
            btnCancel.Click += (s, e) => this.Close();

            this.Controls.Add(lblTitle);
            this.Controls.Add(_txtPass);
            this.Controls.Add(_lblMsg);
            this.Controls.Add(_keys);
            this.Controls.Add(btnCancel);
        }

        private Button CreateDigitButton(string digit)
        {
            Button btn = CreateButton(digit, Color.FromArgb(240, 240, 240), Color.Black);
            // Each button's closure keeps its own digit; pressing it appends that digit and clears
            // any earlier error message.
            btn.Click += (s, e) => { _txtPass.AppendText(digit); _lblMsg.Text = ""; };
            return btn;
        }

        private static Button CreateButton(string text, Color back, Color fore)
        {
            Button btn = new Button()
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                Font = new Font("Microsoft JhengHei", 16, FontStyle.Bold)
            };
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        private async System.Threading.Tasks.Task SubmitAsync()
        {
            string entered = _txtPass.Text;
            // An empty entry only shows a prompt and never contacts the server.
            if (entered.Length == 0)
            {
                _lblMsg.Text = "請輸入密碼";
                return;
            }

            if (_mode == KeypadMode.LocalVerify)
            {
                // Exact ordinal comparison: with expected "1234", an entry of "01234" fails. A
                // match reports Type "Keypad".
                if (entered == _expected)
                {
                    Succeed("Keypad", entered);
                }
                else
                {
                    _lblMsg.Text = "密碼錯誤";
                    _txtPass.Clear();
                }
                return;
            }

            string path = _mode == KeypadMode.SetNewPassword ? "/gc/machine/setKeypadPassword" : "/gc/machine/verifyKeypadPassword";
            // Input stays disabled while the request runs; cancel remains available.
            _keys.Enabled = false;
            _lblMsg.Text = "處理中…";
            string error;
            try
            {
                // Posts {"password": entered}; the token is null when no Form1 was passed in.
                var http = await HttpUtil.PostJsonWithStatusAsync(
                    AppGlobals.InitSettingObj.apiUrl + path,
                    new { password = entered },
                    _form1?.shareAccountToken,
                    AppGlobals.Version);
                // Cancelled while waiting: the dialog is already gone.
                if (IsDisposed) return;
                // A transport error means no usable HTTP reply came back, so there is no body to
                // parse.
                if (http.IsTransportError)
                {
                    error = "網路連線失敗：" + http.ErrorMessage;
                }
                else
                {
                    // The body is parsed whatever the status code. Malformed JSON throws and ends
                    // in the catch below.
                    JObject resp = JObject.Parse(http.Body);
                    // State is compared case-insensitively, so "success" also passes.
                    if (string.Equals((string)resp["State"], "Success", StringComparison.OrdinalIgnoreCase))
                    {
                        // IsDefault counts only in VerifyPassword mode. For example,
                        // {"State":"Success","Content":{"IsDefault":true}} gives Type "default",
                        // while a missing Content or IsDefault gives null and therefore "Keypad".
                        bool isDefault = _mode == KeypadMode.VerifyPassword && (bool?)resp["Content"]?["IsDefault"] == true;
                        Succeed(isDefault ? "default" : "Keypad", entered);
                        return;
                    }
                    error = (string)resp["Message"];
                    // The server's Message is preferred; when it is empty, a fixed text for the
                    // current mode is shown instead.
                    if (string.IsNullOrEmpty(error)) error = _mode == KeypadMode.SetNewPassword ? "設定密碼失敗" : "密碼錯誤";
                }
            }
            catch (Exception ex)
            {
                // The catch checks disposal too, so the controls of a form cancelled during the
                // request are never touched.
                if (IsDisposed) return;
                error = "伺服器回應異常：" + ex.Message;
            }
            // Only failure paths reach this point; success returns early because the form is
            // closing, so the keys are re-enabled here for a retry.
            _keys.Enabled = true;
            _lblMsg.Text = error;
            _txtPass.Clear();
        }

        private void Succeed(string type, string entered)
        {
            // Result is set before Close, so whoever reads it after the dialog closes sees the
            // outcome.
            Result = new KeypadResult { Success = true, Type = type, EnteredPass = entered };
            this.Close();
        }
    }
}
