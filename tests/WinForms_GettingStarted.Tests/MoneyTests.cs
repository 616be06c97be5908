using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WinForms_GettingStarted.Tests
{
    [Collection("app")]
    public class MoneyTests
    {
        private readonly AppFixture app;

        public MoneyTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>K then P on the side buttons: the uuid the page receives for a manual deposit.</summary>
        private string DepositUuid()
        {
            int mark = app.Mark;
            app.Page("key 75");
            app.Page("key 80");
            string line = app.WaitFor("handlePointKey('DEPOSIT_MANUAL'", mark);
            // Takes the first quoted run of 36 lowercase hex digits and dashes; if the line has
            // none, the group value is an empty string.
            return Regex.Match(line, "'([0-9a-f-]{36})'").Groups[1].Value;
        }

        [Fact]
        public void SendDepositWithUUID_CreditsTheMember_KeepsTheNewNonce_UuidIsOneShot()
        {
            app.FreshPage(app.Api + "/");
            // A uuid exists only after K then P, so each deposit first fetches a new one.
            string uuid = DepositUuid();
            int mark = app.Mark;
            JToken result = app.Call($"jsHandler.SendDepositWithUUID(101, 500, \"P1\", \"{uuid}\")");
            Assert.Equal("Success", (string)result["State"]);
            Assert.Equal(500m, (decimal)result["Content"]["Amount"]);
            Assert.Equal(500m, (decimal)result["Content"]["Balance"]);
            // After one use the form adopts the nonce from the reply and clears depositUuid.
            Assert.Equal((string)result["Content"]["Nonce"], app.Form.machineNonce);
            Assert.Equal("", app.Form.depositUuid);
            // The native stand-in computed an hwid from the nonce the server handed out.
            Assert.Matches("hwid=[0-9a-f]{64}", app.WaitFor("POST /gc/deposit/ManualCreate 200", mark));

            // Sending the same uuid again fails verification, so one uuid credits only once.
            JToken again = app.Call($"jsHandler.SendDepositWithUUID(101, 500, \"P1\", \"{uuid}\")");
            Assert.Equal("開分驗證失敗", (string)again["Message"]);
        }

        [Fact]
        public void SendDepositWithUUID_FailuresAreFailedResponses()
        {
            app.FreshPage(app.Api + "/");
            // An empty uuid fails verification before anything else.
            Assert.Equal("開分驗證失敗", (string)app.Call("jsHandler.SendDepositWithUUID(102, 1, \"\", \"\")")["Message"]);

            // With a valid uuid but no transactionKey, the reply is the missing-key message; the
            // key is put back in finally so a failed assertion can't leave it null.
            string key = app.Form.transactionKey;
            app.Form.transactionKey = null;
            try
            {
                Assert.Equal("尚未取得交易金鑰", (string)app.Call($"jsHandler.SendDepositWithUUID(102, 1, \"\", \"{DepositUuid()}\")")["Message"]);
            }
            finally
            {
                app.Form.transactionKey = key;
            }

            using (var html = new OneAnswerServer(200, "<html>"))
            using (var empty = new OneAnswerServer(200, ""))
            {
                // A 200 with HTML gives the parse-failure message, and an empty 200 gives the
                // empty-reply message.
                Assert.Equal("API 回傳格式非預期，無法解析", app.WithApi(html.Url, () => (string)app.Call($"jsHandler.SendDepositWithUUID(102, 1, \"\", \"{DepositUuid()}\")")["Message"]));
                Assert.Equal("API 回傳為空", app.WithApi(empty.Url, () => (string)app.Call($"jsHandler.SendDepositWithUUID(102, 1, \"\", \"{DepositUuid()}\")")["Message"]));
            }
            // A refused connection gives a message that starts with the deposit-failed prefix.
            string refused = app.WithApi("http://127.0.0.1:1", () => (string)app.Call($"jsHandler.SendDepositWithUUID(102, 1, \"\", \"{DepositUuid()}\")")["Message"]);
            Assert.StartsWith("開分失敗：", refused);
        }

        [Fact]
        public void SendWithdraw_DebitsTheBalance_BalanceTransferKeepsTheNonceFromThePage()
        {
            app.FreshPage(app.Api + "/");
            // A deposit of 300 and a withdrawal of 100 leave 200; a 1000 withdrawal then fails.
            app.Call($"jsHandler.SendDepositWithUUID(103, 300, \"\", \"{DepositUuid()}\")");
            JToken withdraw = app.Call("jsHandler.SendWithdraw(103, 100, \"\")");
            Assert.Equal("Success", (string)withdraw["State"]);
            Assert.Equal(200m, (decimal)withdraw["Content"]["Balance"]);
            Assert.Equal("Failed", (string)app.Call("jsHandler.SendWithdraw(103, 1000, \"\")")["State"]);

            // The transfer reply has a token and a null Nonce, yet machineNonce still changes.
            string nonce = app.Form.machineNonce;
            JToken transfer = app.Call("jsHandler.SendGetBalanceTransferRequest()");
            Assert.Equal("Success", (string)transfer["State"]);
            Assert.False(string.IsNullOrEmpty((string)transfer["Content"]["Token"]));
            Assert.Equal(JTokenType.Null, transfer["Content"]["Nonce"].Type);
            Assert.NotEqual(nonce, app.Form.machineNonce);
        }

        [Fact]
        public async Task BillEscrow_AcceptsOnSuccess_RejectsOnFailed_UnknownWithoutAnAnswer()
        {
            int mark = app.Mark;
            // memberToken picks the escrow outcome: set means accepted, empty means rejected, and
            // an unreachable API means unknown.
            app.Form.memberToken = "member-bill";
            await Program.OnBillEscrowed("tx-1", 100);
            Assert.Contains("\"amount\":100,\"apiState\":\"accepted\"", app.WaitFor("window.handleBillChangerMachine(", mark));

            mark = app.Mark;
            app.Form.memberToken = "";
            await Program.OnBillEscrowed("tx-2", 100);
            Assert.Contains("\"apiState\":\"rejected\"", app.WaitFor("window.handleBillChangerMachine(", mark));

            mark = app.Mark;
            // The call is waited on inside WithApi, up to 30 s, so the refused address stays in
            // place while it runs.
            app.WithApi("http://127.0.0.1:1", () => Program.OnBillEscrowed("tx-3", 100).Wait(30000));
            Assert.Contains("\"apiState\":\"unknown\"", app.WaitFor("window.handleBillChangerMachine(", mark));
        }

        [Fact]
        public async Task MachineApiService_AnswersAndItsErrorPaths()
        {
            Assert.Equal(app.Api + "/speedtest", await MachineApiService.GetSpeedTestUrlAsync());

            int mark = app.Mark;
            await MachineApiService.SendInitCompareAsync();
            // initCompare logs its bound-fingerprint line as success.
            app.WaitFor("[initCompare] 指紋已綁定，視為成功", mark);

            UploadResult ok = await MachineApiService.SendDeviceLogAsync("{}");
            Assert.True(ok.Success);
            // An empty log body and a missing zip are refused before any request, so Attempted is
            // false.
            Assert.False((await MachineApiService.SendDeviceLogAsync("")).Attempted);
            Assert.False((await MachineApiService.UploadDeviceLogZipAsync("/nonexistent.zip")).Attempted);

            string token = app.Form.shareAccountToken;
            // A wrong share token draws a 401, which comes back as a failed result carrying that
            // status.
            app.Form.shareAccountToken = "wrong";
            try
            {
                UploadResult unauthorized = await MachineApiService.SendDeviceLogAsync("{}");
                Assert.Equal(401, unauthorized.StatusCode);
                Assert.False(unauthorized.Success);
            }
            finally
            {
                app.Form.shareAccountToken = token;
            }

            // GetResult runs inside WithApi so the whole call sees the refused address: the upload
            // counts as attempted with status 0, and the speed-test lookup returns null.
            UploadResult offline = app.WithApi("http://127.0.0.1:1", () => MachineApiService.SendDeviceLogAsync("{}").GetAwaiter().GetResult());
            Assert.True(offline.Attempted);
            Assert.Equal(0, offline.StatusCode);
            Assert.Null(app.WithApi("http://127.0.0.1:1", () => MachineApiService.GetSpeedTestUrlAsync().GetAwaiter().GetResult()));
            using (var html = new OneAnswerServer(200, "<html>"))
            {
                // A 200 with an HTML body keeps status 200, and the message starts with the
                // unexpected-format text.
                UploadResult badBody = app.WithApi(html.Url, () => MachineApiService.SendDeviceLogAsync("{}").GetAwaiter().GetResult());
                Assert.Equal(200, badBody.StatusCode);
                Assert.StartsWith("回傳非預期格式", badBody.Message);
            }
        }

        [Fact]
        public void HardwareIdNative_FingerprintAndHwidAreHexDigests()
        {
            // The fingerprint is 64 lowercase hex digits; ComputeHwid gives the same value for the
            // same nonce, different values for different nonces, and throws on an empty one.
            Assert.Matches("^[0-9a-f]{64}$", HardwareIdNative.GetMachineFingerprint());
            Assert.Equal(HardwareIdNative.ComputeHwid("n1"), HardwareIdNative.ComputeHwid("n1"));
            Assert.NotEqual(HardwareIdNative.ComputeHwid("n1"), HardwareIdNative.ComputeHwid("n2"));
            Assert.Throws<ArgumentException>(() => HardwareIdNative.ComputeHwid(""));
        }
    }
}
