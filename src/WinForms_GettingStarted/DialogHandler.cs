/*
 * Handles JavaScript dialogs with modal WinForms message boxes for alert and confirm, and returns
 * false for every other dialog.
 */
using System.Windows.Forms;
using CefSharp;

namespace WinForms_GettingStarted
{
    /// <summary>
    /// alert() 跳出對話框，需手動按 OK 後頁面才繼續；confirm() 回傳使用者按下的按鈕。其他對話框交給預設處理。
    /// </summary>
    public class DialogHandler : IJsDialogHandler
    {
        public bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage)
        {
            if (dialogType == CefJsDialogType.Alert)
            {
                MessageBox.Show(messageText, "", MessageBoxButtons.OK);
                // Returning true claims the dialog, so the callback is resolved here once the box
                // closes; an alert only has OK, so it always continues with true.
                callback.Continue(true);
                return true;
            }
            if (dialogType == CefJsDialogType.Confirm)
            {
                // Continues with true only for OK; Cancel, or closing the box with its close
                // button, yields false.
                callback.Continue(MessageBox.Show(messageText, "", MessageBoxButtons.OKCancel) == DialogResult.OK);
                return true;
            }
            // Prompt dialogs reach this point, and false leaves them to the browser's default
            // handling.
            return false;
        }

        public bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback)
        {
            // Before-unload dialogs are also left to default handling.
            return false;
        }

        public void OnResetDialogState(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public void OnDialogClosed(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }
    }
}
