using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinForms_GettingStarted;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinForms_GettingStarted.Tests
{
    /// <summary>
    /// Test classes marked with the "app" collection share this one AppFixture instance, which
    /// xUnit creates before their first test and disposes after their last.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// The program as Program.Main starts it: the game-server stand-in on a free 127.0.0.1 port,
    /// initSetting.json and machine.txt beside the test assembly, Program.Start and Form1's message
    /// loop on an STA thread. Standard output is kept, since the stand-in browser prints there what
    /// the page receives.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        /// <summary>
        /// The same value is the token the server accepts and the Token written to machine.txt, so
        /// the program's Bearer header passes the server's check.
        /// </summary>
        public const string MachineToken = "machine-token-0001";
        /// <summary>
        /// The server's Decrypt uses the UTF-8 bytes of this key as the AES key (32 bytes here) and
        /// its first 16 bytes as the IV, so values the program encrypts must use the same key.
        /// </summary>
        public const string TransactionKey = "0123456789abcdefghijklmnopqrstuv";
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public readonly GameServer.Server Server;
        public readonly string Api;
        private readonly OutputLog _log;

        public AppFixture()
        {
            // Relative paths then resolve against the folder where initSetting.json and
            // machine.txt are written.
            Directory.SetCurrentDirectory(Dir);
            // SpeedTestUrl starts with "/", so the server answers it as BaseUrl + "/speedtest".
            // The keypad accepts "0000" until a setKeypadPassword call, after which IsDefault
            // stays false for the rest of the run.
            Server = new GameServer.Server(GameServer.Server.FreePort(), new GameServer.Config
            {
                MachineToken = MachineToken,
                TransactionKey = TransactionKey,
                ScreenType = 1,
                EnableBillAcceptor = 1,
                EnableKeypad = 1,
                EnableManualDeposit = 1,
                ShowWithdraw = 1,
                WebUrl = "",
                InitFingerprint = 1,
                SpeedTestUrl = "/speedtest",
                DefaultKeypadPassword = "0000",
                UpdateVersion = "1.9.1"
            });
            // The listener runs before the program starts, so the program's first requests reach
            // it.
            Server.Start();
            Api = Server.BaseUrl;
            File.WriteAllText(Path.Combine(Dir, "initSetting.json"), JsonConvert.SerializeObject(new initSetting
            {
                mainScreenUrl = Api + "/",
                apiUrl = Api,
                eventUrl = Api + "/event",
                lobbyUrl = Api + "/lobby",
                invoiceUrl = Api + "/invoiceSetting",
                updateXmlUrl = Api + "/update/update.xml",
                enable502AutoRetry = true
            }));
            File.WriteAllText(Path.Combine(Dir, "machine.txt"), JsonConvert.SerializeObject(new machineObject { OutletId = "A1", Token = MachineToken, ScreenType = 1 }));

            // Every character still reaches the original console. Swapping before Program.Start
            // lets lines printed during start-up count for the first WaitFor.
            _log = new OutputLog(Console.Out);
            Console.SetOut(_log);

            // Carries success or Program.Start's exception from the UI thread; GetResult rethrows
            // that exception here, failing the fixture.
            var started = new TaskCompletionSource<bool>();
            var ui = new Thread(() =>
            {
                try
                {
                    Program.Start();
                    started.SetResult(true);
                }
                catch (Exception ex)
                {
                    started.SetException(ex);
                    return;
                }
                // Blocks the UI thread in Form1's message loop until Dispose posts
                // Application.ExitThread.
                Application.Run(Program.form1);
            });
            // WinForms windows need a single-threaded apartment thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            started.Task.GetAwaiter().GetResult();
            // Mark 0 searches every line printed since the writer was swapped in.
            WaitFor("window.handleFeatureFlag");
        }

        public Form1 Form => Program.form1;

        /// <summary>
        /// Counts only completed lines; text after the last newline is not yet counted.
        /// </summary>
        public int Mark => _log.Count;

        /// <summary>Lines printed since mark.</summary>
        public List<string> LinesSince(int mark) => _log.Since(mark);

        /// <summary>The first line since mark that contains text; fails after the timeout.</summary>
        public string WaitFor(string text, int mark = 0, int timeoutMs = 10000)
        {
            // Polls every 20 ms. On timeout, the exception lists up to 60 lines after mark to show
            // what was printed instead.
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < deadline)
            {
                string line = _log.Since(mark).FirstOrDefault(l => l.Contains(text));
                if (line != null) return line;
                Thread.Sleep(20);
            }
            throw new TimeoutException("no line with: " + text + "\n" + string.Join("\n", _log.Since(mark).Take(60)));
        }

        /// <summary>One page-console command, as typed on the program's standard input.</summary>
        public string Page(string command) => PageConsole.Execute(command);

        /// <summary>A bound-object call from the page; the value it returned to the page.</summary>
        public JToken Call(string command)
        {
            // The returned value is parsed from the text after the first " -> ". For example, "...
            // -> {\"a\":1}" yields the object {"a":1}. A line with " !! " fails the test first.
            string line = Page(command);
            Assert.DoesNotContain(" !! ", line);
            return JToken.Parse(line.Substring(line.IndexOf(" -> ") + 4));
        }

        /// <summary>Form1 rebuilds its browser on url (a new browser and KeyboardHandler) and waits for the load.</summary>
        public void FreshPage(string url)
        {
            // Marking before the call means an older line for the same URL cannot end the wait
            // early.
            int mark = Mark;
            OnUi(() => Form.NavigateToBrandNewPage(url));
            WaitFor("偵測到路由變化: " + url, mark);
        }

        /// <summary>Loads url in Form1's current browser and waits until the load ends.</summary>
        public void Load(string url)
        {
            int mark = Mark;
            Page("load " + url);
            WaitFor("偵測到路由變化: " + url, mark);
        }

        /// <summary>
        /// Invoke blocks until the delegate has run on Form1's thread and hands back its result,
        /// cast here to T.
        /// </summary>
        public T OnUi<T>(Func<T> func) => (T)Form.Invoke(func);

        public void OnUi(Action action) => Form.Invoke(action);

        /// <summary>
        /// Only fields of the object's runtime type are searched, so a private field declared on a
        /// base class is not found. A missing name ends in a NullReferenceException.
        /// </summary>
        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        public static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

        /// <summary>The open form of type T, waiting for it to show.</summary>
        public T WaitForForm<T>(int timeoutMs = 10000) where T : Form
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < deadline)
            {
                // Runs on the UI thread and ignores hidden forms of type T; polls every 50 ms.
                T form = OnUi(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible));
                if (form != null) return form;
                Thread.Sleep(50);
            }
            throw new TimeoutException("no open " + typeof(T).Name);
        }

        /// <summary>Runs body with AppGlobals' apiUrl pointed elsewhere, then points it back.</summary>
        public T WithApi<T>(string api, Func<T> body)
        {
            // The finally block restores the fixture's own Api rather than whatever value was set
            // before, so nesting WithApi calls does not restore an outer override.
            AppGlobals.InitSettingObj.apiUrl = api;
            try
            {
                return body();
            }
            finally
            {
                AppGlobals.InitSettingObj.apiUrl = Api;
            }
        }

        /// <summary>Closes every open window but Form1 (dialogs and message boxes).</summary>
        public void CloseDialogs()
        {
            OnUi(() =>
            {
                // ToList copies the list first, because closing a form removes it from OpenForms
                // during the loop.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList()) dialog.Close();
            });
        }

        /// <summary>Clicks the button with this text on an open form.</summary>
        public void Click(Form form, string text)
        {
            // Searches nested controls too, and the text must match exactly. First throws
            // InvalidOperationException when no button matches.
            form.Invoke((Action)(() => AllControls(form).OfType<Button>().First(b => b.Text == text).PerformClick()));
        }

        /// <summary>
        /// Depth-first: each control comes before its own children.
        /// </summary>
        public static IEnumerable<Control> AllControls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        public void Dispose()
        {
            // BeginInvoke returns without waiting for the message loop to end. The server is then
            // closed, so any later request from the program fails.
            Form.BeginInvoke((Action)Application.ExitThread);
            Server.Dispose();
        }

        /// <summary>
        /// Splits everything written into lines at '\n' and drops a trailing '\r'. For example,
        /// writing "a\r\nb" records "a" and keeps "b" pending until the next newline. The lock is
        /// needed because the UI thread and the server's thread-pool threads can write at the same
        /// time.
        /// </summary>
        private sealed class OutputLog : TextWriter
        {
            private readonly TextWriter _inner;
            private readonly List<string> _lines = new List<string>();
            private readonly StringBuilder _current = new StringBuilder();

            public OutputLog(TextWriter inner)
            {
                _inner = inner;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public int Count
            {
                get { lock (_lines) return _lines.Count; }
            }

            public List<string> Since(int mark)
            {
                lock (_lines) return _lines.Skip(mark).ToList();
            }

            public override void Write(char value)
            {
                lock (_lines)
                {
                    if (value == '\n')
                    {
                        _lines.Add(_current.ToString().TrimEnd('\r'));
                        _current.Clear();
                    }
                    else
                    {
                        _current.Append(value);
                    }
                }
                // The console write sits outside the lock, so a slow console does not block Count
                // or Since.
                _inner.Write(value);
            }

            public override void Write(string value)
            {
                // A null string writes nothing.
                foreach (char c in value ?? "") Write(c);
            }

            public override void WriteLine(string value)
            {
                Write(value);
                Write('\n');
            }
        }
    }
}
