/*
 * Turns every popup request into a navigation of the browser that raised it, and otherwise leaves
 * the browser lifecycle to default behavior.
 */
using CefSharp;

namespace WinForms_GettingStarted
{
    /// <summary>
    /// 新視窗（window.open / target=_blank）改在同一個 webview 開啟，不產生 popup。
    /// </summary>
    public class LifeSpanHandler : ILifeSpanHandler
    {
        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // No popup host is created. targetFrameName and targetDisposition are ignored: the
            // target URL simply replaces the current page.
            newBrowser = null;
            chromiumWebBrowser.Load(targetUrl);
            // true 取消 popup 本身
            return true;
        }

        public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            // False lets a browser close proceed normally.
            return false;
        }

        public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }
    }
}
