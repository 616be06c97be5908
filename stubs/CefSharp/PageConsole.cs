// Stand-in for the page and the person at the machine (no renderer runs): one command a line, from
// standard input or Execute, drives the browsers' bound objects and handlers; each prints its result.
//   [#N] name.Method(arg, ...)        call a bound object's method, arguments as JSON values
//   [#N] key CODE [RawKeyDown|KeyUp|Char]   load URL   back   fetch URL   alert TEXT   menu   popup URL   drag
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    public static class PageConsole
    {
        private static readonly object _outLock = new object();
        private static readonly Regex _target = new Regex(@"^#(\d+)\s+(.*)$");
        private static readonly Regex _call = new Regex(@"^(\w+)\.(\w+)\s*(?:\((.*)\))?$");

        /// <summary>Writes one whole line to standard output and returns it.</summary>
        internal static string Print(string line)
        {
            lock (_outLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
            return line;
        }

        internal static void ReadStandardInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                // Piped input may come before the first window: wait for a browser to exist.
                while (!ChromiumWebBrowser.Live.Any(b => b.IsBrowserInitialized))
                {
                    Thread.Sleep(100);
                }
                if (line.Trim().Length > 0)
                {
                    Execute(line);
                }
            }
        }

        /// <summary>Runs one command on a CEF thread, waits for it, and returns the line it printed.</summary>
        public static string Execute(string line)
        {
            line = line.Trim();
            int? id = null;
            Match target = _target.Match(line);
            if (target.Success)
            {
                id = int.Parse(target.Groups[1].Value);
                line = target.Groups[2].Value.Trim();
            }
            Match call = _call.Match(line);
            string[] words = line.Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";

            List<ChromiumWebBrowser> live = ChromiumWebBrowser.Live;
            ChromiumWebBrowser browser = id != null
                ? live.FirstOrDefault(b => b.GetBrowser().Identifier == id)
                : (call.Success ? live.FirstOrDefault(b => b.JavascriptObjectRepository.Has(call.Groups[1].Value)) : null) ?? live.FirstOrDefault();
            string prefix = $"[#{(browser == null ? id?.ToString() ?? "?" : browser.GetBrowser().Identifier.ToString())}] "
                + (call.Success ? call.Groups[1].Value + "." + call.Groups[2].Value : line);
            if (browser == null)
            {
                return Print(prefix + " !! no browser");
            }
            try
            {
                return Print(prefix + " -> " + Cef.RunAndWait(() => call.Success ? Call(browser, call) : Command(browser, words[0], arg)));
            }
            catch (Exception ex)
            {
                while ((ex is AggregateException || ex is TargetInvocationException) && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                return Print(prefix + " !! " + ex.Message);
            }
        }

        private static string Call(ChromiumWebBrowser browser, Match call)
        {
            string name = call.Groups[1].Value;
            if (!browser.JavascriptObjectRepository.TryResolve(name, out object target, out BindingOptions options))
            {
                throw new InvalidOperationException(name + " is not bound");
            }
            JArray args = JArray.Parse("[" + call.Groups[3].Value + "]");
            // Pages call camelCase or PascalCase names alike.
            MethodInfo method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => string.Equals(m.Name, call.Groups[2].Value, StringComparison.OrdinalIgnoreCase)
                    && m.GetParameters().Length >= args.Count && m.GetParameters().Count(p => !p.HasDefaultValue) <= args.Count)
                ?? throw new MissingMethodException($"{name}.{call.Groups[2].Value} with {args.Count} argument(s) not found");
            object[] values = method.GetParameters()
                .Select((p, i) => i < args.Count ? options.Binder.Bind(args[i], p.ParameterType) : p.DefaultValue)
                .ToArray();
            object result = method.Invoke(target, values);
            if (result is Task task)
            {
                task.GetAwaiter().GetResult();
                result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
            }
            return method.ReturnType == typeof(void) || method.ReturnType == typeof(Task) ? "undefined" : JsonConvert.SerializeObject(result);
        }

        private static string Command(ChromiumWebBrowser browser, string verb, string arg)
        {
            IBrowser b = browser.GetBrowser();
            IFrame frame = browser.GetMainFrame();
            switch (verb)
            {
                case "key":
                    return Key(browser, arg);
                case "load":
                    return Wait(browser.Navigate(arg, TransitionType.Explicit));
                case "back":
                    return Wait(browser.Navigate(browser.PreviousAddress ?? browser.Address, TransitionType.ForwardBack));
                case "fetch":
                    return Fetch(browser, arg);
                case "alert":
                    bool suppress = false;
                    bool handled = browser.JsDialogHandler?.OnJSDialog(browser, b, browser.Address, CefJsDialogType.Alert, arg, "", new DialogCallback(b.Identifier), ref suppress) ?? false;
                    return handled ? "handled" + (suppress ? ", suppressed" : "") : "default dialog";
                case "menu":
                    var model = new MenuModel();
                    model.AddItem(CefMenuCommand.Back, "Back");
                    model.AddItem(CefMenuCommand.Forward, "Forward");
                    model.AddItem(CefMenuCommand.Reload, "Reload");
                    // The context-menu parameters are null here and the model keeps only labels,
                    // whereas CEF passes real parameters and a full menu model.
                    browser.MenuHandler?.OnBeforeContextMenu(browser, b, frame, null, model);
                    return model.Count + " items left";
                case "popup":
                    bool noJavascriptAccess = false;
                    IWebBrowser popup = null;
                    // Popup features, window info and browser settings are null here, whereas CEF
                    // supplies all three to OnBeforePopup.
                    bool cancelPopup = browser.LifeSpanHandler != null && browser.LifeSpanHandler.OnBeforePopup(browser, b, frame, arg, "", WindowOpenDisposition.NewForegroundTab, true, null, null, null, ref noJavascriptAccess, out popup);
                    return cancelPopup ? "cancelled" : "allowed";
                case "drag":
                    // The drag data is null here, unlike CEF, which passes the dragged content to
                    // OnDragEnter.
                    return browser.DragHandler != null && browser.DragHandler.OnDragEnter(browser, b, null, DragOperationsMask.Every) ? "cancelled" : "allowed";
                default:
                    throw new ArgumentException("unknown command " + verb);
            }
        }

        /// <summary>OnPreKeyEvent, then OnKeyEvent unless consumed; no type means RawKeyDown then KeyUp.</summary>
        private static string Key(ChromiumWebBrowser browser, string arg)
        {
            string[] parts = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int code = int.Parse(parts[0]);
            KeyType[] types = parts.Length > 1
                ? new[] { (KeyType)Enum.Parse(typeof(KeyType), parts[1], true) }
                : new[] { KeyType.RawKeyDown, KeyType.KeyUp };
            IKeyboardHandler handler = browser.KeyboardHandler;
            var results = new List<string>();
            foreach (KeyType type in types)
            {
                bool shortcut = false;
                // The native key code is always 0, the modifiers are None and isSystemKey is false
                // here, unlike CEF, which takes these values from the real key event.
                string result = handler == null ? "to page"
                    : handler.OnPreKeyEvent(browser, browser.GetBrowser(), type, code, 0, CefEventFlags.None, false, ref shortcut) ? "consumed"
                    : handler.OnKeyEvent(browser, browser.GetBrowser(), type, code, 0, CefEventFlags.None, false) ? "handled"
                    : "to page";
                results.Add(type + " " + result + (shortcut ? " (shortcut)" : ""));
            }
            return string.Join(", ", results);
        }

        /// <summary>A sub-resource request: the handler's local bytes, else the network's.</summary>
        private static string Fetch(ChromiumWebBrowser browser, string url)
        {
            var request = new Request { Url = url, TransitionType = TransitionType.LinkClicked };
            IBrowser b = browser.GetBrowser();
            IFrame frame = browser.GetMainFrame();
            bool disableDefaultHandling = false;
            IResourceRequestHandler requestHandler = browser.RequestHandler?.GetResourceRequestHandler(browser, b, frame, request, false, false, browser.Address, ref disableDefaultHandling);
            if (requestHandler != null)
            {
                if (requestHandler.OnBeforeResourceLoad(browser, b, frame, request, null) == CefReturnValue.Cancel)
                {
                    return "cancelled";
                }
                IResourceHandler handler = requestHandler.GetResourceHandler(browser, b, frame, request);
                if (handler != null)
                {
                    using (handler)
                    {
                        // The resource handler gets null callbacks and a null response here, where
                        // CEF passes live ones to Open, Read and GetResponseHeaders.
                        handler.Open(request, out bool handleRequest, null);
                        handler.GetResponseHeaders(null, out long responseLength, out string redirectUrl);
                        var buffer = new MemoryStream(new byte[65536]);
                        long total = 0;
                        bool more;
                        do
                        {
                            buffer.Position = 0;
                            more = handler.Read(buffer, out int read, null);
                            total += Math.Max(read, 0);
                        }
                        while (more);
                        return $"local {total} bytes";
                    }
                }
            }
            CefErrorCode error = ChromiumWebBrowser.HttpGet(url, out int status, out long length, out string finalUrl);
            return error == CefErrorCode.None ? $"network {status} {length} bytes" : "error " + error;
        }

        private static string Wait(Task<string> navigation)
        {
            return navigation.Wait(TimeSpan.FromSeconds(60)) ? navigation.Result : "still loading";
        }

        /// <summary>
        /// Only keeps a list of labels, while CEF's menu model also offers removal, lookup and many
        /// other members.
        /// </summary>
        private sealed class MenuModel : IMenuModel
        {
            private readonly List<string> _items = new List<string>();

            public int Count => _items.Count;

            public bool Clear()
            {
                _items.Clear();
                return true;
            }

            public bool AddItem(CefMenuCommand commandId, string label)
            {
                _items.Add(label);
                return true;
            }
        }

        private sealed class DialogCallback : IJsDialogCallback
        {
            private readonly int _identifier;

            public DialogCallback(int identifier)
            {
                _identifier = identifier;
            }

            /// <summary>
            /// Only prints, whereas in CEF Continue ends the pending JavaScript dialog with the
            /// given result and input.
            /// </summary>
            public void Continue(bool success, string userInput = "")
            {
                Print($"[page {_identifier}] dialog Continue({success}, '{userInput}')");
            }

            public void Dispose()
            {
            }
        }
    }
}
