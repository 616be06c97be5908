/*
 * Builds a fixed-size connection-error dialog with a centred message and two buttons. Each button
 * records the user's choice in SelectedAction and closes the form. The caller reads SelectedAction
 * once the form has closed; closing it any other way leaves the default, Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

public class CustomErrorDialog : Form
{
    /// <summary>
    /// Private set means only the button handlers change it, so Cancel remains when the user closes
    /// the window from the title bar or with Alt+F4.
    /// </summary>
    public ErrorAction SelectedAction { get; private set; } = ErrorAction.Cancel;

    public CustomErrorDialog(string errorMsg)
    {
        this.Text = "網路連線異常";
        // 400×220 is the outer window size; the label and buttons below are placed by hand to fit
        // it, so resizing the window means moving them too.
        this.Size = new Size(400, 220);
        // FixedDialog together with the disabled maximize and minimize boxes stops the user from
        // resizing away that layout.
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.StartPosition = FormStartPosition.CenterParent;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.BackColor = Color.White;

        Label lbl = new Label()
        {
            Text = errorMsg,
            Location = new Point(20, 30),
            Size = new Size(350, 60),
            Font = new Font("Microsoft JhengHei", 10, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleCenter
        };

        Button btnRetry = new Button()
        {
            Text = "重新連線",
            Location = new Point(40, 110),
            Size = new Size(140, 45),
            BackColor = Color.FromArgb(0, 221, 164),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft JhengHei", 10, FontStyle.Bold)
        };
        btnRetry.FlatAppearance.BorderSize = 0;
        // SelectedAction is set before Close, so the choice is already stored when the caller
        // resumes.
        btnRetry.Click += (s, e) => { SelectedAction = ErrorAction.Retry; this.Close(); };

        Button btnRestart = new Button()
        {
            Text = "重新啟動 APP",
            Location = new Point(200, 110),
            Size = new Size(140, 45),
            BackColor = Color.FromArgb(251, 195, 35),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft JhengHei", 10, FontStyle.Bold)
        };
        btnRestart.FlatAppearance.BorderSize = 0;
        btnRestart.Click += (s, e) => { SelectedAction = ErrorAction.Restart; this.Close(); };

        this.Controls.Add(lbl);
        this.Controls.Add(btnRetry);
        this.Controls.Add(btnRestart);
    }
}
