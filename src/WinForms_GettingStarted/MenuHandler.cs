/*
 * Removes every context menu item before display and leaves the remaining menu callbacks with no
 * effect.
 */
using CefSharp;

namespace WinForms_GettingStarted
{
    /// <summary>
    /// 機台不顯示右鍵選單：選單項目在顯示前全部清空。
    /// </summary>
    public class MenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // With the model empty, no menu is shown, so OnContextMenuCommand receives no
            // commands.
            model.Clear();
        }

        public bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // False keeps the default menu runner, which has nothing left to show.
            return false;
        }
    }
}
