// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: a Control that shows its address, fetches
// pages over HTTP instead of rendering them, and prints what the page would receive.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.DevTools;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private static int _lastIdentifier;
        private static readonly List<ChromiumWebBrowser> _live = new List<ChromiumWebBrowser>();

        private readonly object _gate = new object();
        private readonly CefBrowser _browser;
        private string _pendingUrl;
        private string _previousAddress;
        private int _navigation;
        private IntPtr _hwnd;

        public ChromiumWebBrowser(string address, IRequestContext requestContext = null)
        {
            // The requestContext argument is ignored in this stub, while CefSharp uses it to
            // choose the browser's request context (cache and cookies).
            _browser = new CefBrowser(this, Interlocked.Increment(ref _lastIdentifier));
            _pendingUrl = address;
            BackColor = System.Drawing.Color.White;
            lock (_live)
            {
                _live.Add(this);
            }
        }

        public IContextMenuHandler MenuHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IDragHandler DragHandler { get; set; }
        public IJsDialogHandler JsDialogHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public bool IsBrowserInitialized { get; private set; }
        public string Address { get; private set; }

        public event EventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;

        /// <summary>Browsers not disposed yet, newest first.</summary>
        internal static List<ChromiumWebBrowser> Live
        {
            get
            {
                lock (_live)
                {
                    return Enumerable.Reverse(_live).ToList();
                }
            }
        }

        internal string PreviousAddress => _previousAddress;

        public IBrowser GetBrowser() => _browser;
        public IBrowserHost GetBrowserHost() => _browser;
        public IFrame GetMainFrame() => _browser;
        public DevToolsClient GetDevToolsClient() => new DevToolsClient(_browser.Identifier);

        public void Load(string url)
        {
            Navigate(url, TransitionType.Explicit);
        }

        public void Reload()
        {
            Load(Address);
        }

        /// <summary>
        /// This stub only prints the script; CefSharp runs it in the page's main frame.
        /// </summary>
        public void ExecuteScriptAsync(string script)
        {
            PageConsole.Print($"[page {_browser.Identifier}] {script}");
        }

        public void ExecuteScriptAsyncWhenPageLoaded(string script)
        {
            // Prints at once instead of waiting for the page to finish loading as CefSharp does.
            ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Starts a navigation on a CEF thread. The task ends with "cancelled", "error CODE" or
        /// the HTTP status; a navigation before the handle exists waits for it ("pending").
        /// </summary>
        internal Task<string> Navigate(string url, TransitionType transition)
        {
            if (string.IsNullOrEmpty(url) || IsDisposed)
            {
                return Task.FromResult("ignored");
            }
            lock (_gate)
            {
                if (!IsBrowserInitialized)
                {
                    _pendingUrl = url;
                    return Task.FromResult("pending");
                }
            }
            return Task.Run(() => RunNavigation(url, transition));
        }

        private string RunNavigation(string url, TransitionType transition)
        {
            var request = new Request { Url = url, TransitionType = transition };
            bool cancel = false;
            Cef.Run(() => cancel = RequestHandler != null && RequestHandler.OnBeforeBrowse(this, _browser, _browser, request, false, false));
            if (cancel)
            {
                return "cancelled";
            }
            // A later navigation that is not cancelled supersedes this one (Aborted).
            int navigation = Interlocked.Increment(ref _navigation);
            _browser.Url = url;
            Raise(LoadingStateChanged, new LoadingStateChangedEventArgs { IsLoading = true });
            Raise(FrameLoadStart, new FrameLoadStartEventArgs { Frame = _browser, Url = url });

            int status = 0;
            string finalUrl = url;
            // Only http and https load in this stub; other schemes Chromium opens, such as file or
            // data, end in UnknownUrlScheme here.
            CefErrorCode error = Regex.IsMatch(url, "^https?://", RegexOptions.IgnoreCase)
                ? HttpGet(url, out status, out long length, out finalUrl)
                : CefErrorCode.UnknownUrlScheme;
            if (navigation != _navigation)
            {
                error = CefErrorCode.Aborted;
            }
            if (error != CefErrorCode.None)
            {
                Raise(LoadError, new LoadErrorEventArgs { Frame = _browser, ErrorCode = error, ErrorText = ErrorText(error), FailedUrl = url });
                if (error != CefErrorCode.Aborted)
                {
                    Raise(LoadingStateChanged, new LoadingStateChangedEventArgs { IsLoading = false });
                }
                return "error " + error;
            }

            _previousAddress = Address;
            Address = finalUrl;
            _browser.Url = finalUrl;
            try
            {
                BeginInvoke((Action)Invalidate);
            }
            catch (Exception)
            {
                // The control was disposed meanwhile; there is nothing to repaint.
            }
            Raise(AddressChanged, new AddressChangedEventArgs { Address = finalUrl });
            Raise(FrameLoadEnd, new FrameLoadEndEventArgs { Frame = _browser, HttpStatusCode = status, Url = finalUrl });
            Raise(LoadingStateChanged, new LoadingStateChangedEventArgs { IsLoading = false });
            return status.ToString();
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler == null || IsDisposed)
            {
                return;
            }
            foreach (EventHandler<T> h in handler.GetInvocationList())
            {
                Cef.Run(() => h(this, args));
            }
        }

        /// <summary>GET over HTTP; any status counts as loaded. Returns None or the network error.</summary>
        internal static CefErrorCode HttpGet(string url, out int status, out long length, out string finalUrl)
        {
            status = 0;
            length = 0;
            finalUrl = url;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 30000;
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    response = (HttpWebResponse)ex.Response;
                }
                using (response)
                using (Stream body = response.GetResponseStream())
                {
                    status = (int)response.StatusCode;
                    finalUrl = response.ResponseUri.AbsoluteUri;
                    var buffer = new byte[65536];
                    int read;
                    while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        length += read;
                    }
                }
                return CefErrorCode.None;
            }
            catch (Exception ex)
            {
                var web = ex as WebException;
                if (web?.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    return CefErrorCode.NameNotResolved;
                }
                if (web?.Status == WebExceptionStatus.Timeout)
                {
                    return CefErrorCode.TimedOut;
                }
                var socket = (ex.InnerException as SocketException) ?? (ex.InnerException?.InnerException as SocketException);
                return socket?.SocketErrorCode == SocketError.ConnectionRefused ? CefErrorCode.ConnectionRefused : CefErrorCode.ConnectionFailed;
            }
        }

        /// <summary>Chromium's name of the error, e.g. net::ERR_CONNECTION_REFUSED.</summary>
        private static string ErrorText(CefErrorCode code)
        {
            return "net::ERR_" + Regex.Replace(code.ToString(), "(?<!^)([A-Z])", "_$1").ToUpperInvariant();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _hwnd = Handle;
            string url;
            lock (_gate)
            {
                if (IsBrowserInitialized)
                {
                    return;
                }
                IsBrowserInitialized = true;
                url = _pendingUrl;
                _pendingUrl = null;
            }
            if (IsBrowserInitializedChanged != null)
            {
                Cef.Run(() => IsBrowserInitializedChanged(this, EventArgs.Empty));
            }
            Navigate(url, TransitionType.Explicit);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Address ?? "", Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            lock (_live)
            {
                _live.Remove(this);
            }
            base.Dispose(disposing);
        }

        /// <summary>The browser, its host and its main frame in one: a page that is only printed.</summary>
        private sealed class CefBrowser : IBrowser, IBrowserHost, IFrame
        {
            private readonly ChromiumWebBrowser _owner;

            public CefBrowser(ChromiumWebBrowser owner, int identifier)
            {
                _owner = owner;
                Identifier = identifier;
            }

            public int Identifier { get; }
            public bool IsMain => true;
            public string Url { get; set; }

            public IBrowserHost GetHost() => this;
            public IntPtr GetWindowHandle() => _owner._hwnd;

            /// <summary>
            /// Does nothing in this stub, unlike CefSharp, which tells the browser to resize.
            /// </summary>
            public void WasResized()
            {
            }

            public void LoadUrl(string url)
            {
                PageConsole.Print($"[page {Identifier}] LoadUrl {url}");
                _owner.Load(url);
            }

            public Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl, int startLine, TimeSpan? timeout, bool useImmediatelyInvokedFuncExpression)
            {
                PageConsole.Print($"[page {Identifier}] EvaluateScriptAsync {script}");
                // The script is never run, and the result is always Success false; CefSharp
                // returns the script's actual outcome.
                return Task.FromResult(new JavascriptResponse { Success = false });
            }

            public void SendMouseMoveEvent(int x, int y, bool mouseLeave, CefEventFlags modifiers)
            {
                // Only printed in this stub; CefSharp delivers the event to the page as input.
                PageConsole.Print($"[host {Identifier}] mouse move {x},{y}");
            }

            public void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers)
            {
                // Only printed in this stub; CefSharp delivers the click to the page.
                PageConsole.Print($"[host {Identifier}] mouse {(mouseUp ? "up" : "down")} {x},{y}");
            }

            public void SendKeyEvent(KeyEvent keyEvent)
            {
                // Only printed in this stub; CefSharp delivers the key to the page.
                PageConsole.Print($"[host {Identifier}] key {keyEvent.Type} {keyEvent.WindowsKeyCode}");
            }
        }
    }
}

namespace CefSharp
{
    internal sealed class Request : IRequest
    {
        public string Url { get; set; }
        public TransitionType TransitionType { get; set; }
        public NameValueCollection Headers { get; set; } = new NameValueCollection();
    }
}
