/*
 * Implements the browser drag callbacks without any state; only OnDragEnter has an effect.
 */
using System.Collections.Generic;
using CefSharp;

namespace WinForms_GettingStarted
{
    /// <summary>
    /// 取消頁面內的拖曳。
    /// </summary>
    public class DragHandler : IDragHandler
    {
        public bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser, IDragData dragData, DragOperationsMask mask)
        {
            // The mask and drag data are never inspected, so every drag entering the page is
            // refused.
            return true;
        }

        public void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions)
        {
        }
    }
}
