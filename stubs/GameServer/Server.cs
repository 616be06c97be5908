// Plain stand-in for the game server: answers the program's /gc/ API, its pages and the update
// feed from memory, per run, on http://127.0.0.1:PORT/. It is not the real server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>
    /// config.json. A URL starting with "/" (speedTestUrl, webUrl) is resolved against the server's
    /// own address at run time.
    /// </summary>
    public class Config
    {
        public string MachineToken { get; set; }
        public string TransactionKey { get; set; }
        public int ScreenType { get; set; }
        public int EnableBillAcceptor { get; set; }
        public int EnableKeypad { get; set; }
        public int EnableManualDeposit { get; set; }
        public int ShowWithdraw { get; set; }
        public int EnabledInvoice { get; set; }
        public string WebUrl { get; set; }
        public int InitFingerprint { get; set; }
        public string SpeedTestUrl { get; set; }
        public string DefaultKeypadPassword { get; set; }
        public string UpdateVersion { get; set; }
    }

    /// <summary>
    /// Every /gc/ call needs "Authorization: Bearer &lt;token&gt;" with the machine token or one issued
    /// by refreshToken, else 401. Failures are HTTP 200 with State "Failed". Each request is logged
    /// on one line to stdout.
    /// </summary>
    public class Server : IDisposable
    {
        private class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json; charset=utf-8";
            public byte[] Body;
            public string Note;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Config config;
        private readonly object gate = new object();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly HashSet<string> fingerprints = new HashSet<string>();
        // "member:<id>" for ManualCreate / withdraw, "token:<memberToken>" for BillCreate.
        private readonly Dictionary<string, decimal> balances = new Dictionary<string, decimal>();
        private string keypadPassword;
        private bool keypadIsDefault = true;
        private int ticketSeq;

        public Server(int port, Config config)
        {
            this.config = config;
            Port = port;
            BaseUrl = "http://127.0.0.1:" + port;
            tokens.Add(config.MachineToken);
            keypadPassword = config.DefaultKeypadPassword;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public Server(int port, string configPath)
            : this(port, JsonConvert.DeserializeObject<Config>(File.ReadAllText(configPath)))
        {
        }

        public int Port { get; }
        public string BaseUrl { get; }
        public int DeviceStatusLogCount { get; private set; }
        public int DeviceLogFileCount { get; private set; }

        /// <summary>
        /// Usage: GameServer.exe PORT [config.json]; runs until killed.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            var server = new Server(port, path);
            server.Start();
            Console.WriteLine("GameServer listening on " + server.BaseUrl + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; }   // Stop() closed the listener
                    ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            byte[] body = new byte[0];
            Reply reply;
            try
            {
                using (var ms = new MemoryStream())
                {
                    req.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                reply = Route(req, body);
            }
            catch (Exception ex)
            {
                reply = Text(500, "text/plain; charset=utf-8", ex.Message);
            }
            Console.WriteLine("{0:HH:mm:ss} {1} {2} {3} in={4}B out={5}B v={6}{7}",
                DateTime.Now, req.HttpMethod, req.Url.AbsolutePath, reply.Status, body.Length, reply.Body.Length,
                req.Headers["X-Client-Version"] ?? "-", reply.Note == null ? "" : " " + reply.Note);
            try
            {
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.ContentType;
                ctx.Response.ContentLength64 = reply.Body.Length;
                ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }   // the client went away
        }

        private Reply Route(HttpListenerRequest req, byte[] body)
        {
            string path = req.Url.AbsolutePath;
            string lower = path.ToLowerInvariant();
            if (lower.StartsWith("/gc/"))
            {
                string auth = req.Headers["Authorization"] ?? "";
                lock (gate)
                {
                    if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7).Trim()))
                    {
                        var denied = Fail("Unauthorized");
                        denied.Status = 401;
                        return denied;
                    }
                    return Api(req, lower, body);
                }
            }
            if (req.HttpMethod != "GET")
            {
                return Text(405, "text/plain; charset=utf-8", "Method Not Allowed");
            }
            switch (lower)
            {
                case "/status/502":
                case "/status/503":
                case "/status/504":
                    string code = lower.Substring(8);
                    return Text(int.Parse(code), "text/html; charset=utf-8", "<html><body><h1>" + code + "</h1></body></html>");
                case "/update/update.xml":
                    return Text(200, "application/xml; charset=utf-8",
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><item><version>" + config.UpdateVersion +
                        "</version><url>" + BaseUrl + "/update/setup.exe</url></item>");
                case "/update/setup.exe":
                    return Text(200, "application/octet-stream", "MZ stand-in setup");
                default:
                    // main screen "/", "/lobby", "/invoiceSetting", "/event", "/speedtest" and any other page
                    string name = WebUtility.HtmlEncode(path);
                    return Text(200, "text/html; charset=utf-8", "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" +
                        name + "</title></head><body><h1>" + name + "</h1></body></html>");
            }
        }

        // Called under gate with a valid token; path is lower case.
        private Reply Api(HttpListenerRequest req, string path, byte[] body)
        {
            if (path == "/gc/system/codetyperedis")
            {
                if (req.QueryString["Category"] != "MACHINE" || req.QueryString["CodeType"] != "SPEEDTEST")
                {
                    return Fail("查無此代碼");
                }
                return Ok(new { CategroyType = "MACHINE", CodeType = "SPEEDTEST", CodeValue = Resolve(config.SpeedTestUrl), Status = "1" });
            }
            if (path == "/gc/machine/devicelogfile")
            {
                string fileName;
                int size = FilePartSize(req.ContentType, body, out fileName);
                if (size < 0)
                {
                    return Fail("缺少 file 欄位");
                }
                DeviceLogFileCount++;
                return Ok(null, "file=" + fileName + " size=" + size + "B");
            }
            JObject b;
            try { b = body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body)); }
            catch (JsonException) { return Fail("請求格式錯誤"); }
            switch (path)
            {
                case "/gc/machine/refreshtoken":
                    string token = NewId();
                    tokens.Add(token);
                    return Ok(new
                    {
                        Token = token,
                        config.ScreenType,
                        config.EnableBillAcceptor,
                        config.EnableKeypad,
                        config.EnableManualDeposit,
                        WebUrl = Resolve(config.WebUrl),
                        config.ShowWithdraw,
                        config.TransactionKey,
                        Nonce = NewId(),
                        config.InitFingerprint,
                        config.EnabledInvoice,
                    });
                case "/gc/deposit/manualcreate":
                    return Money(req, b, "deposit");
                case "/gc/withdraw/create":
                    return Money(req, b, "withdraw");
                case "/gc/deposit/billcreate":
                    return Money(req, b, "bill");
                case "/gc/machine/getbalancetransfertoken":
                    return Ok(new { Token = NewId(), Nonce = NewId() }, "hwid=" + ((string)b["hwid"] ?? "-"));
                case "/gc/machine/initcompare":
                    string fingerprint = (string)b["fingerprint"];
                    if (string.IsNullOrEmpty(fingerprint))
                    {
                        return Fail("fingerprint 不可為空");
                    }
                    return fingerprints.Add(fingerprint) ? Ok() : Fail("REALMACHINE_FINGERPRINT_ALREADY_EXISTS");
                case "/gc/machine/devicestatuslog":
                    string content = (string)b["content"];
                    if (string.IsNullOrEmpty(content))
                    {
                        return Fail("content 不可為空");
                    }
                    DeviceStatusLogCount++;
                    return Ok(null, "content=" + Encoding.UTF8.GetByteCount(content) + "B");
                case "/gc/machine/verifykeypadpassword":
                    if ((string)b["password"] != keypadPassword)
                    {
                        return Fail("密碼錯誤");
                    }
                    return Ok(new { IsDefault = keypadIsDefault });
                case "/gc/machine/setkeypadpassword":
                    string password = (string)b["password"];
                    if (string.IsNullOrEmpty(password))
                    {
                        return Fail("密碼不可為空");
                    }
                    keypadPassword = password;
                    keypadIsDefault = false;
                    return Ok();
                default:
                    var missing = Fail("Not Found");
                    missing.Status = 404;
                    return missing;
            }
        }

        /// <summary>
        /// ManualCreate and withdraw key the balance by the decrypted memberId, BillCreate by
        /// memberToken (MemberId 0 in the answer).
        /// </summary>
        private Reply Money(HttpListenerRequest req, JObject b, string kind)
        {
            decimal amount, memberId = 0;
            string promotionCode, account;
            try
            {
                amount = decimal.Parse(Decrypt(b, "amount"), NumberStyles.Number, CultureInfo.InvariantCulture);
                promotionCode = Decrypt(b, "promotionCode");
                if (kind == "bill")
                {
                    string memberToken = (string)b["memberToken"];
                    if (string.IsNullOrEmpty(memberToken))
                    {
                        return Fail("memberToken 不可為空");
                    }
                    account = "token:" + memberToken;
                }
                else
                {
                    memberId = decimal.Parse(Decrypt(b, "memberId"), NumberStyles.Number, CultureInfo.InvariantCulture);
                    account = "member:" + memberId;
                }
            }
            catch (FormatException ex)
            {
                return Fail("欄位無法解密或格式錯誤：" + ex.Message);
            }
            decimal balance;
            balances.TryGetValue(account, out balance);
            if (kind == "withdraw")
            {
                if (amount > balance)
                {
                    return Fail("餘額不足");
                }
                balance -= amount;
            }
            else
            {
                balance += amount;
            }
            balances[account] = balance;
            ticketSeq++;
            var now = DateTime.Now;
            return Ok(new
            {
                DepositTicketId = "T" + ticketSeq.ToString("D8"),
                MerchantTradeNo = "M" + now.ToString("yyyyMMddHHmmss") + ticketSeq.ToString("D4"),
                Amount = amount,
                MemberId = memberId,
                CreateDate = now.ToString("yyyy-MM-dd HH:mm:ss"),
                AccessIP = req.RemoteEndPoint.Address.ToString(),
                PromotionCode = promotionCode,
                Balance = balance,
                Nonce = NewId(),
            }, account + " hwid=" + ((string)b["hwid"] ?? "-"));
        }

        // AES-CBC, PKCS7, key = UTF-8 bytes of the transaction key, IV = its first 16 bytes, Base64.
        private string Decrypt(JObject b, string field)
        {
            try
            {
                byte[] key = Encoding.UTF8.GetBytes(config.TransactionKey);
                byte[] iv = new byte[16];
                Array.Copy(key, iv, 16);
                byte[] data = Convert.FromBase64String((string)b[field]);
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (var decryptor = aes.CreateDecryptor(key, iv))
                    {
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                    }
                }
            }
            catch (Exception)
            {
                throw new FormatException(field);
            }
        }

        /// <summary>
        /// Size of the multipart/form-data part named "file" (quoted or not), or -1 when missing.
        /// </summary>
        private static int FilePartSize(string contentType, byte[] body, out string fileName)
        {
            fileName = null;
            var boundary = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (!boundary.Success)
            {
                return -1;
            }
            // Latin-1 keeps one char per byte, so string lengths are byte counts.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            foreach (string part in text.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
            {
                int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headEnd < 0 || !part.EndsWith("\r\n"))
                {
                    continue;
                }
                string head = part.Substring(0, headEnd);
                var name = Regex.Match(head, "content-disposition:[^\r\n]*;\\s*name=\"?([^\";\r\n]*)", RegexOptions.IgnoreCase);
                if (!name.Success || name.Groups[1].Value != "file")
                {
                    continue;
                }
                fileName = Regex.Match(head, "filename=\"?([^\";\r\n]*)", RegexOptions.IgnoreCase).Groups[1].Value;
                return part.Length - headEnd - 4 - 2;
            }
            return -1;
        }

        private string Resolve(string url)
        {
            return url != null && url.StartsWith("/") ? BaseUrl + url : url;
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static Reply Ok(object content = null, string note = null)
        {
            object envelope = content == null
                ? (object)new { State = "Success", Message = (string)null }
                : new { State = "Success", Message = (string)null, Content = content };
            return new Reply { Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(envelope)), Note = note };
        }

        private static Reply Fail(string message)
        {
            var envelope = new { State = "Failed", Message = message, Content = (object)null };
            return new Reply { Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(envelope)), Note = message };
        }

        private static Reply Text(int status, string contentType, string text)
        {
            return new Reply { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
        }
    }
}
