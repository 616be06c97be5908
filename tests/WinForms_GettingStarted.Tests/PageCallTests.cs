/*
 * Calls jsHandler entry points from the page through app.Call and checks what each one changes on
 * the form, in the server log, or in the windows it opens. The calls covered are app ready and
 * version, game code with mobile emulation, volume, speed test, navigation, invoice info, Windows
 * checks and log collection, retry, closing and the update check. Effects that happen later are
 * caught with WaitFor on log lines after a mark. Tests that move the page or change form fields
 * load the root page or restore the field afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.WinForms;
using Newtonsoft.Json.Linq;
using WinForms_GettingStarted.Forms;
using Xunit;

namespace WinForms_GettingStarted.Tests
{
    [Collection("app")]
    public class PageCallTests
    {
        private readonly AppFixture app;

        public PageCallTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void AppReadyVersionTokenKeyEnableAndSettingMenu()
        {
            int mark = app.Mark;
            // AppReady pushes the serial key to the page; the mark proves the line came from this
            // call.
            app.Call("jsHandler.AppReady()");
            app.WaitFor("window.handleSerialKey('A1'", mark);
            // SendToken echoes the token and stores it as memberToken.
            Assert.Equal("1.9.0", (string)app.Call("jsHandler.GetVersion()"));
            Assert.Equal("member-9", (string)app.Call("jsHandler.SendToken(\"member-9\")"));
            Assert.Equal("member-9", app.Form.memberToken);
            Assert.Equal("", (string)app.Call("jsHandler.OpenSettingMenu()"));

            // With keys disabled, E is consumed on down and up; keys are enabled again so later
            // tests get them.
            app.Call("jsHandler.SendKeyEnable(0)");
            Assert.EndsWith("RawKeyDown consumed, KeyUp consumed", app.Page("key 69"));
            app.Call("jsHandler.SendKeyEnable(1)");
            Assert.Equal(1, app.Form.isKeyboardAllow);
        }

        [Fact]
        public void SendGameCode_MobileTypeTurnsOnEmulation_TheLobbyClearsIt()
        {
            app.FreshPage(app.Api + "/");
            int mark = app.Mark;
            // useMobileType 1 makes the form send the emulation override, and the single space
            // point becomes one entry in gamePositionObj.space.
            app.Call("jsHandler.SendGameCode(\"RK5_Game\", \"{\\\"useMobileType\\\":1,\\\"space\\\":{\\\"x\\\":5,\\\"y\\\":6}}\")");
            app.WaitFor("Emulation.setDeviceMetricsOverride", mark);
            Assert.Equal("RK5_Game", app.Form.gameCode);
            Assert.Single(app.Form.gamePositionObj.space);

            // Loading the lobby clears the override; the 300 ms pause lets _isEmulationActive
            // update before it is read.
            app.Load(app.Api + "/lobby");
            app.WaitFor("Emulation.clearDeviceMetricsOverride", mark);
            Thread.Sleep(300);
            Assert.False(app.Form._isEmulationActive);
            app.FreshPage(app.Api + "/");
        }

        [Fact]
        public void SendVolume_SetsTheSystemVolume_AndAnswersTheLevel()
        {
            // vol-m sets the system volume to 0.5 and answers 50; vol-mute and "unknown" answer 0;
            // vol-max answers 100.
            Assert.Equal("50", (string)app.Call("jsHandler.SendVolume(\"vol-m\")"));
            Assert.Equal(0.5f, AudioApi.Volumn);
            Assert.Equal("0", (string)app.Call("jsHandler.SendVolume(\"vol-mute\")"));
            Assert.Equal("0", (string)app.Call("jsHandler.SendVolume(\"unknown\")"));
            Assert.Equal("100", (string)app.Call("jsHandler.SendVolume(\"vol-max\")"));
        }

        [Fact]
        public void SpeedTest_OpensTheServersSpeedTestPage()
        {
            // The call returns to the page only when the dialog closes if the URL came back at once.
            var call = Task.Run(() => app.Call("jsHandler.speedTest()"));
            var dialog = app.WaitForForm<UrlDialogForm>();
            // The dialog's only browser control must show the server's speed-test URL.
            var browser = app.OnUi(() => AppFixture.AllControls(dialog).OfType<ChromiumWebBrowser>().Single());
            Assert.Equal(app.Api + "/speedtest", browser.Address);
            dialog.Invoke((Action)dialog.Close);
            call.Wait();
            while (!app.OnUi(() => dialog.IsDisposed)) Thread.Sleep(50);

            // No speed-test URL from the server: a message instead of the dialog.
            int mark = app.Mark;
            // WaitFor runs inside WithApi so the refused address stays in place until the
            // speedTest log line appears.
            app.WithApi("http://127.0.0.1:1", () =>
            {
                call = Task.Run(() => app.Call("jsHandler.speedTest()"));
                return app.WaitFor("[speedTest] ", mark);
            });
            Thread.Sleep(500);
            app.OnUi(() => Assert.Empty(Application.OpenForms.OfType<UrlDialogForm>()));
            while (!call.Wait(200)) app.CloseDialogs();
        }

        [Fact]
        public void GoToIdlePage_BackHome_InvoiceStartPage_Navigate()
        {
            int mark = app.Mark;
            // GoToIdlePage loads WebUrl; WebUrl is cleared in finally.
            app.Form.WebUrl = app.Api + "/web";
            try
            {
                app.Call("jsHandler.GoToIdlePage()");
                app.WaitFor("偵測到路由變化: " + app.Api + "/web", mark);
            }
            finally
            {
                app.Form.WebUrl = null;
            }
            app.Call("jsHandler.InvoiceStartPage()");
            app.WaitFor("偵測到路由變化: " + app.Api + "/invoiceSetting", mark);
            app.Call("jsHandler.backHome()");
            app.WaitFor("偵測到路由變化: " + app.Api + "/", mark);
        }

        [Fact]
        public void SetInvoiceInfo_StoresValidInfoAndGoesToTheLobby_RejectsInvalid()
        {
            // CarrierType 1 with "abc" fails the phone-barcode check; broken JSON and null also
            // fail.
            JToken bad = app.Call("jsHandler.SetInvoiceInfo(\"{\\\"CarrierType\\\":1,\\\"CarrierValue\\\":\\\"abc\\\"}\")");
            Assert.Equal("Failed", (string)bad["State"]);
            Assert.StartsWith("手機條碼格式錯誤", (string)bad["Message"]);
            Assert.Equal("Failed", (string)app.Call("jsHandler.SetInvoiceInfo(\"{\")")["State"]);
            Assert.Equal("Failed", (string)app.Call("jsHandler.SetInvoiceInfo(\"null\")")["State"]);

            int mark = app.Mark;
            // A valid type-3 entry is stored with FreshWebview false even though true was sent,
            // and the form goes to the lobby.
            JToken ok = app.Call("jsHandler.SetInvoiceInfo(\"{\\\"CarrierType\\\":3,\\\"DonateOrganizationCode\\\":\\\"919\\\",\\\"Email\\\":\\\"a@b.c\\\",\\\"FreshWebview\\\":true}\")");
            Assert.Equal("Success", (string)ok["State"]);
            Assert.Equal("919", app.Form.invoiceInfo.DonateOrganizationCode);
            Assert.False(app.Form.invoiceInfo.FreshWebview);
            app.WaitFor("偵測到路由變化: " + app.Api + "/lobby", mark);
            // The lobby starts bill listening, so it is stopped and invoiceInfo cleared before the
            // root page is loaded again.
            Program._ba.StopBackgroundListening();
            app.Form.invoiceInfo = null;
            app.FreshPage(app.Api + "/");
        }

        [Fact]
        public void CheckWinSettings_RunsTheChecksAndUploadsTheResult()
        {
            int before = app.Server.DeviceStatusLogCount;
            JToken result = app.Call("jsHandler.CheckWinSettings()");
            // The Windows commands can't start here, so the steps fail, and the upload still happens.
            Assert.Equal("Failed", (string)result["State"]);
            // Every step reports exit code -1, and the upload succeeds anyway.
            Assert.All(result["Steps"], step => Assert.Equal(-1, (int)step["ExitCode"]));
            Assert.True((bool)result["Upload"]["Success"]);
            // The server's device-status log count grows by exactly one upload.
            Assert.Equal(before + 1, app.Server.DeviceStatusLogCount);

            int mark = app.Mark;
            // SendOneClickCheck logs its failure line with the upload marked successful; it gets
            // up to 60 s.
            app.Call("jsHandler.SendOneClickCheck()");
            Assert.Contains("上傳=成功", app.WaitFor("[oneClickCheck] ONE_CLICK_CHECK_FAIL", mark, 60000));
        }

        [Fact]
        public void SendCollectWinLogs_ZipsAndUploadsTheLogs_PurgesOldZips()
        {
            // An empty zip backdated 30 days sits in devicelogs so the collection has an expired
            // file to purge.
            string zips = Path.Combine(AppFixture.Dir, "devicelogs");
            Directory.CreateDirectory(zips);
            string old = Path.Combine(zips, "old.zip");
            File.WriteAllText(old, "");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-30));
            int before = app.Server.DeviceLogFileCount;
            int mark = app.Mark;

            app.Call("jsHandler.SendCollectWinLogs()");
            string done = app.WaitFor("[collectWinLogs] COLLECT_WIN_LOGS_DONE", mark, 120000);
            // The done line reports one purged file, one log file reaches the server, and the
            // folder ends empty, so the new zip is gone too.
            Assert.Contains("清理過期檔=1", done);
            Assert.Equal(before + 1, app.Server.DeviceLogFileCount);
            Assert.Empty(Directory.GetFiles(zips));
        }

        [Fact]
        public void BoundRetryReloadsTheLastMainUrl_FormObjIsResolvedOnDemand()
        {
            // Retry ignores its argument and reloads the last main-frame URL, here /other.
            app.Load(app.Api + "/other");
            int mark = app.Mark;
            app.Call("bound.Retry(\"ignored\")");
            app.WaitFor("GET /other 200", mark);

            // formObj resolves to a FormObj on demand; its ToString gives the type name.
            Assert.Equal("WinForms_GettingStarted.FormObj", (string)app.Call("formObj.ToString()"));
            app.Load(app.Api + "/");
        }

        [Fact]
        public void SendCloseApp_ClosesTheWindow()
        {
            // A separate Form1 is closed so app.Form stays open; "#id" targets that window's
            // browser.
            Form1 second = app.OnUi(() => new Form1(AppGlobals.InitSettingObj, 1, null));
            int id = second.webview.GetBrowser().Identifier;
            app.Call($"#{id} jsHandler.SendCloseApp()");
            Assert.True(app.OnUi(() => second.IsDisposed));
            app.OnUi(() => NetSignal.Start());
        }

        [Fact]
        public void SendCheckUpdateApp_OffersTheServersNewerVersion()
        {
            int mark = app.Mark;
            // The check fetches update.xml and logs 1.9.1 as latest; the dialog it opens is closed
            // after a short wait.
            app.Call("jsHandler.SendCheckUpdateApp()");
            app.WaitFor("latest 1.9.1", mark);
            app.WaitFor("GET /update/update.xml 200", mark);
            Thread.Sleep(500);
            app.CloseDialogs();
        }
    }
}
