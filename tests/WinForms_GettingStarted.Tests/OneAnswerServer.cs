using System;
using System.Net;
using System.Text;
using System.Threading;

namespace WinForms_GettingStarted.Tests
{
    /// <summary>
    /// A 127.0.0.1 server that gives every request the same status and body, for the answers the
    /// game-server stand-in never gives (a 2xx that is not JSON, an empty 2xx).
    /// </summary>
    public sealed class OneAnswerServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public OneAnswerServer(int status, string body)
        {
            int port = GameServer.Server.FreePort();
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
