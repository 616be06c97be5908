// Stand-in for the CefSharp library's public types (interfaces, enums, event args) that the
// program calls or implements. Values of the enums follow CEF's.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CefSharp.Callback;
using CefSharp.Event;
using CefSharp.ModelBinding;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    /// <summary>
    /// Each of these enums holds only a few of CEF's members.
    /// </summary>
    public enum KeyType { RawKeyDown = 0, KeyDown, KeyUp, Char }
    public enum KeyEventType { RawKeyDown = 0, KeyDown, KeyUp, Char }
    [Flags] public enum CefEventFlags { None = 0, LeftMouseButton = 16 }
    public enum MouseButtonType { Left = 0 }
    [Flags] public enum TransitionType : uint { LinkClicked = 0, Explicit = 1, ForwardBack = 0x01000000 }
    public enum CefReturnValue { Cancel = 0, Continue = 1 }
    public enum CefTerminationStatus { ProcessCrashed = 2 }
    public enum WindowOpenDisposition { NewForegroundTab = 3 }
    public enum CefMenuCommand { NotFound = -1, Back = 100, Forward = 101, Reload = 102 }
    public enum CefJsDialogType { Alert = 0, Confirm, Prompt }
    [Flags] public enum DragOperationsMask : uint { None = 0, Copy = 1, Link = 2, Generic = 4, Private = 8, Move = 16, Delete = 32, Every = uint.MaxValue }

    public enum CefErrorCode
    {
        None = 0,
        Aborted = -3,
        TimedOut = -7,
        ConnectionRefused = -102,
        ConnectionFailed = -104,
        NameNotResolved = -105,
        UnknownUrlScheme = -302,
    }

    /// <summary>
    /// Unlike CefSharp's KeyEvent, this one lacks the modifiers, the native key code and the
    /// character.
    /// </summary>
    public struct KeyEvent
    {
        public KeyEventType Type { get; set; }
        public int WindowsKeyCode { get; set; }
        public bool IsSystemKey { get; set; }
        public bool FocusOnEditableField { get; set; }
    }

    public struct DraggableRegion { }

    /// <summary>
    /// CefSharp's JavascriptResponse also has a Message property holding the error text.
    /// </summary>
    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
    }

    /// <summary>
    /// IWebBrowser, IBrowser, IBrowserHost and IFrame hold only a small subset of CefSharp's
    /// members.
    /// </summary>
    public interface IWebBrowser
    {
        void Load(string url);
        void ExecuteScriptAsync(string script);
    }

    public interface IBrowser
    {
        int Identifier { get; }
        IBrowserHost GetHost();
    }

    public interface IBrowserHost
    {
        void SendMouseMoveEvent(int x, int y, bool mouseLeave, CefEventFlags modifiers);
        void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers);
        void SendKeyEvent(KeyEvent keyEvent);
        void WasResized();
        IntPtr GetWindowHandle();
    }

    public interface IFrame
    {
        bool IsMain { get; }
        string Url { get; }
        void LoadUrl(string url);
        Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl, int startLine, TimeSpan? timeout, bool useImmediatelyInvokedFuncExpression);
    }

    public interface IRequest
    {
        /// <summary>
        /// Url is get-only here, while in CefSharp's IRequest it can also be set.
        /// </summary>
        string Url { get; }
        TransitionType TransitionType { get; }
        NameValueCollection Headers { get; set; }
    }

    public interface IRequestContext { }
    public interface IResponse { }
    public interface ISslInfo { }
    public interface ICallback : IDisposable { }
    public interface IAuthCallback : IDisposable { }
    public interface IRequestCallback : IDisposable { }
    public interface ISelectClientCertificateCallback : IDisposable { }
    public interface IContextMenuParams { }
    public interface IRunContextMenuCallback : IDisposable { }
    public interface IPopupFeatures { }
    public interface IWindowInfo { }
    public interface IBrowserSettings { }
    public interface IDragData { }

    public interface IMenuModel
    {
        int Count { get; }
        bool Clear();
        bool AddItem(CefMenuCommand commandId, string label);
    }

    public interface IJsDialogCallback : IDisposable
    {
        void Continue(bool success, string userInput = "");
    }

    public interface IRequestHandler
    {
        bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        void OnPluginCrashed(IWebBrowser chromiumWebBrowser, IBrowser browser, string pluginPath);
        bool OnQuotaRequest(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);
        void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage);
        bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
    }

    public interface IResourceRequestHandler
    {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
        IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request);
    }

    public interface IResourceHandler : IDisposable
    {
        bool Open(IRequest request, out bool handleRequest, ICallback callback);
        bool ProcessRequest(IRequest request, ICallback callback);
        void GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl);
        bool Skip(long bytesToSkip, out long bytesSkipped, IResourceSkipCallback callback);
        bool Read(Stream dataOut, out int bytesRead, IResourceReadCallback callback);
        bool ReadResponse(Stream dataOut, out int bytesRead, ICallback callback);
        void Cancel();
    }

    public interface IKeyboardHandler
    {
        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
        bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public interface IDragHandler
    {
        bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser, IDragData dragData, DragOperationsMask mask);
        void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions);
    }

    public interface IJsDialogHandler
    {
        bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage);
        bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback);
        void OnResetDialogState(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnDialogClosed(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public string Url { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public int HttpStatusCode { get; set; }
        public string Url { get; set; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public CefErrorCode ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public string FailedUrl { get; set; }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public string Address { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; set; }
    }

    /// <summary>How a bound object's arguments are converted; DefaultBinder converts JSON values.</summary>
    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions { Binder = new DefaultBinder() };
        public IBinder Binder { get; set; }
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    /// <summary>
    /// Objects the page can call by name. A name not registered yet raises ResolveObject once per
    /// lookup, then is looked up again.
    /// </summary>
    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, KeyValuePair<object, BindingOptions>> _objects = new Dictionary<string, KeyValuePair<object, BindingOptions>>();

        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        /// <summary>
        /// Raised here on every lookup of a name that is not yet registered, whereas CefSharp
        /// raises it when the page asks to bind an object it does not know.
        /// </summary>
        public event EventHandler<JavascriptBindingEventArgs> ResolveObject;

        /// <summary>
        /// isAsync is ignored here and a repeated name overwrites the earlier object, whereas
        /// CefSharp registers a sync or async binding by that flag and throws for a name already
        /// bound.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            lock (_objects)
            {
                _objects[name] = new KeyValuePair<object, BindingOptions>(objectToBind, options ?? BindingOptions.DefaultBinder);
            }
        }

        internal bool Has(string name)
        {
            lock (_objects)
            {
                return _objects.ContainsKey(name);
            }
        }

        internal bool TryResolve(string name, out object obj, out BindingOptions options)
        {
            if (!Has(name))
            {
                ResolveObject?.Invoke(this, new JavascriptBindingEventArgs { ObjectName = name, ObjectRepository = this });
            }
            lock (_objects)
            {
                bool found = _objects.TryGetValue(name, out var entry);
                obj = entry.Key;
                options = entry.Value;
                return found;
            }
        }
    }
}

namespace CefSharp.Event
{
    public class JavascriptBindingEventArgs : EventArgs
    {
        public string ObjectName { get; set; }
        public JavascriptObjectRepository ObjectRepository { get; set; }
    }
}

namespace CefSharp.ModelBinding
{
    public interface IBinder
    {
        object Bind(object obj, Type modelType);
    }

    /// <summary>Converts a JSON value from the page to the parameter type.</summary>
    public class DefaultBinder : IBinder
    {
        /// <summary>
        /// Converts through Newtonsoft's JToken, whereas CefSharp's DefaultBinder maps the
        /// dictionaries, lists and primitives in which the page's values arrive.
        /// </summary>
        public object Bind(object obj, Type modelType)
        {
            return obj == null ? null : JToken.FromObject(obj).ToObject(modelType);
        }
    }
}

namespace CefSharp.Callback
{
    public interface IResourceSkipCallback : IDisposable { }
    public interface IResourceReadCallback : IDisposable { }
}

namespace CefSharp.Handler
{
    /// <summary>Base resource-request handler: continues every request and serves it from the network.</summary>
    public class ResourceRequestHandler : IResourceRequestHandler
    {
        CefReturnValue IResourceRequestHandler.OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return OnBeforeResourceLoad(chromiumWebBrowser, browser, frame, request, callback);
        }

        IResourceHandler IResourceRequestHandler.GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return GetResourceHandler(chromiumWebBrowser, browser, frame, request);
        }

        /// <summary>
        /// CefSharp's base class also has virtual methods for cookies, redirects, responses and
        /// load completion, while this one has only these two.
        /// </summary>
        protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return CefReturnValue.Continue;
        }

        protected virtual IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return null;
        }
    }
}
