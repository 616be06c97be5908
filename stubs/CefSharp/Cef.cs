// Stand-in for CefSharp's Cef/CefSettings: Initialize starts the page console on standard input.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CefSharp
{
    public class CefSettings
    {
        public string CachePath { get; set; }
    }

    public static class Cef
    {
        private static int _started;

        public static bool Initialize(CefSettings settings)
        {
            if (Interlocked.Exchange(ref _started, 1) == 0)
            {
                new Thread(PageConsole.ReadStandardInput) { IsBackground = true, Name = "PageConsole" }.Start();
            }
            return true;
        }

        public static void Shutdown()
        {
        }

        /// <summary>
        /// Runs a callback of the program the way CEF does: on a thread of its own, not the UI
        /// thread. An exception, also one an async void handler throws later, is printed and
        /// does not end the process.
        /// </summary>
        internal static void Run(Action action)
        {
            SynchronizationContext old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(CefThreadContext.Instance);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                PageConsole.Print("[cef] handler threw " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(old);
            }
        }

        /// <summary>Runs <paramref name="func"/> on a CEF thread and waits for it; exceptions reach the caller.</summary>
        internal static T RunAndWait<T>(Func<T> func)
        {
            return Task.Run(() =>
            {
                SynchronizationContext.SetSynchronizationContext(CefThreadContext.Instance);
                try
                {
                    return func();
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(null);
                }
            }).GetAwaiter().GetResult();
        }

        /// <summary>Continuations of async handlers run on the pool, still under Run's guard.</summary>
        private sealed class CefThreadContext : SynchronizationContext
        {
            public static readonly CefThreadContext Instance = new CefThreadContext();

            public override void Post(SendOrPostCallback d, object state)
            {
                ThreadPool.QueueUserWorkItem(_ => Run(() => d(state)));
            }
        }
    }
}
