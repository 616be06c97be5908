/*
 * Integration tests that share one running application through the "app" collection fixture. They
 * check the machine file on disk, Program's static flags and the page-call lines the fixture logs.
 * The first two read the state left by startup. The third deletes machine.txt, opens a second
 * Form1, checks its calls and restores the file in a finally block.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using WinForms_GettingStarted.Forms;
using Xunit;

namespace WinForms_GettingStarted.Tests
{
    /// <summary>
    /// Tests in this collection share one AppFixture and run against the same started app.
    /// </summary>
    [Collection("app")]
    public class StartTests
    {
        private readonly AppFixture app;

        public StartTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void Start_RefreshesTheTokenAppliesFlagsAndOpensTheMainScreen()
        {
            var machine = JsonConvert.DeserializeObject<machineObject>(File.ReadAllText(Path.Combine(AppFixture.Dir, "machine.txt")));
            // The token on disk differs from the fixture's original, which shows startup rewrote
            // it while keeping the transaction key.
            Assert.NotEqual(AppFixture.MachineToken, machine.Token);
            Assert.Equal(AppFixture.TransactionKey, machine.TransactionKey);
            Assert.True(Program._enableKeypad && Program._enableBillAcceptor && Program._enableWithdrawBtn);
            Assert.False(Program._enabledInvoice);
            Assert.Equal("1.9.0", AppGlobals.Version);
            Assert.NotNull(Program._ba);
            Assert.Equal(app.Api + "/", app.Form.boundObj.LastMainUrl);
            Assert.False(string.IsNullOrEmpty(app.Form.machineNonce));
            // The Windows-only parts run and log their failure here.
            app.WaitFor("[TouchWatchdog] [Watchdog] [Watchdog] ERROR: Device not found.");
            app.WaitFor("[TopMostKeeper] ");
        }

        [Fact]
        public void FirstLoad_SendsSerialKeyAndWithdrawFlagOnce()
        {
            var machine = JsonConvert.DeserializeObject<machineObject>(File.ReadAllText(Path.Combine(AppFixture.Dir, "machine.txt")));
            // LinesSince(0) covers every logged line, so Assert.Single proves each call was made
            // exactly once.
            var lines = app.LinesSince(0);
            Assert.Single(lines, l => l == $"[page 1] window.handleSerialKey('A1','{machine.Token}','',1,1,1,1);");
            Assert.Single(lines, l => l == "[page 1] window.handleFeatureFlag('WITHDRAW_BTN_SHOW',1);");
            Assert.Equal(AppFixture.TransactionKey, app.Form.transactionKey);
        }

        [Fact]
        public void WithoutMachineFile_LoadAndAppReadySendScreenTypeZero()
        {
            string path = Path.Combine(AppFixture.Dir, "machine.txt");
            string saved = File.ReadAllText(path);
            File.Delete(path);
            try
            {
                // Mark records the current log position, so WaitFor matches only lines written
                // after it.
                int mark = app.Mark;
                Form1 second = app.OnUi(() => new Form1(AppGlobals.InitSettingObj, 1, null));
                int id = second.webview.GetBrowser().Identifier;
                // Without a machine file the fourth argument is 0, where the first-load test sees
                // 1.
                Assert.EndsWith("'',0,1,1,1);", app.WaitFor($"[page {id}] window.handleSerialKey(", mark));
                mark = app.Mark;
                // AppReady sends handleSerialKey again with the same 0.
                app.Call($"#{id} jsHandler.AppReady()");
                Assert.EndsWith("'',0,1,1,1);", app.WaitFor($"[page {id}] window.handleSerialKey(", mark));
                // The exit snapshot is written once per process; it is left to UserCloseAfterAppReady.
                AppFixture.SetField(second, "_frontendReady", false);
                app.OnUi(() => second.Close());
                app.OnUi(() => NetSignal.Start());
            }
            finally
            {
                // Restoring in finally keeps machine.txt for the other tests even when an
                // assertion fails.
                File.WriteAllText(path, saved);
            }
        }
    }
}
