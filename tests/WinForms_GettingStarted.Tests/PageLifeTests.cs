/*
 * Checks how Form1 handles a page's life: load errors and 5xx answers, serving local resources,
 * back navigation and render crashes, the lobby idle timer and bill acceptor, the transition and
 * lock overlays, the network signal panel, Form2's calls back to Form1, the close snapshot and the
 * hidden home button's password flow. Private fields and handlers are reached by reflection
 * through AppFixture.Field, SetField and GetMethod. UI state is read with app.OnUi on the form's
 * thread. Tests that load other pages or open extra windows reload the root page or close the
 * window afterwards, and switches such as _enable502AutoRetry, WebUrl and _webUrl are reset in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using WinForms_GettingStarted.Forms;
using WinForms_GettingStarted.Services;
using Xunit;

namespace WinForms_GettingStarted.Tests
{
    [Collection("app")]
    public class PageLifeTests
    {
        private readonly AppFixture app;

        public PageLifeTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void MainFrameLoadError_ShowsTheDialog_RetryReloadsTheLastMainUrl()
        {
            // A refused address makes the main frame fail, which opens the error dialog.
            app.Page("load http://127.0.0.1:1/");
            var dialog = app.WaitForForm<CustomErrorDialog>();
            int mark = app.Mark;
            app.Click(dialog, "重新連線");
            // Retry loads LastMainUrl, here the failed address, which fails again into a new dialog.
            app.WaitFor("Load Error: URL=http://127.0.0.1:1/, Code=ConnectionRefused", mark);
            // Closes the dialog from the repeated failure on its own thread, then returns to the
            // root page.
            app.WaitForForm<CustomErrorDialog>().Invoke((Action)(() => Application.OpenForms.OfType<CustomErrorDialog>().First().Close()));
            app.Load(app.Api + "/");
        }

        [Fact]
        public void Status502OnTheMainFrame_ArmsTheRetryTimer_ElseShowsTheDialog()
        {
            // A 502 on the main frame arms the retry timer for that URL, with an interval from 10
            // to 30 s.
            app.Load(app.Api + "/status/502");
            Thread.Sleep(300);
            Assert.True(app.OnUi(() => app.Form._retry502Timer.Enabled));
            Assert.Equal(app.Api + "/status/502", app.Form._retry502Url);
            Assert.InRange(app.Form._retry502Timer.Interval, 10000, 30000);

            // With auto retry off, a 503 shows the dialog and the timer stays off; the switch is
            // restored in finally.
            Program._enable502AutoRetry = false;
            try
            {
                app.Load(app.Api + "/status/503");
                var dialog = app.WaitForForm<CustomErrorDialog>();
                Assert.False(app.OnUi(() => app.Form._retry502Timer.Enabled));
                dialog.Invoke((Action)dialog.Close);
            }
            finally
            {
                Program._enable502AutoRetry = true;
            }
            app.Load(app.Api + "/");
        }

        [Fact]
        public void LocalResources_WhitelistedVideoCampaignAndSoundComeFromResource_OthersFromTheNetwork()
        {
            // Writes one file of each whitelisted kind at a distinct size, so each reply shows
            // which file was served.
            Directory.CreateDirectory(Path.Combine(AppFixture.Dir, "Resource", "game_video"));
            File.WriteAllBytes(Path.Combine(AppFixture.Dir, "Resource", "game_video", "OKGO_SLOT05.mp4"), new byte[70000]);
            Directory.CreateDirectory(Path.Combine(AppFixture.Dir, "Resource", "campaigns", "spring sale"));
            File.WriteAllBytes(Path.Combine(AppFixture.Dir, "Resource", "campaigns", "spring sale", "a.png"), new byte[10]);
            Directory.CreateDirectory(Path.Combine(AppFixture.Dir, "Resource", "sounds"));
            File.WriteAllBytes(Path.Combine(AppFixture.Dir, "Resource", "sounds", "win.mp3"), new byte[20]);
            Directory.CreateDirectory(Path.Combine(AppFixture.Dir, "Resource", "images", "jackpot"));
            File.WriteAllBytes(Path.Combine(AppFixture.Dir, "Resource", "images", "jackpot", "jackpot-machine-logo.png"), new byte[30]);

            // The listed video, a campaign file (%20 matching the space in the folder name), an
            // existing sound, and the jackpot logo under any folder come from Resource. Files not
            // on disk go to the network.
            Assert.EndsWith("-> local 70000 bytes", app.Page($"fetch {app.Api}/machine/GameVideo/OKGO_SLOT05.mp4"));
            Assert.EndsWith("-> local 10 bytes", app.Page($"fetch {app.Api}/x/campaigns/spring%20sale/a.png"));
            Assert.EndsWith("-> local 20 bytes", app.Page($"fetch {app.Api}/x/sounds/win.mp3"));
            Assert.EndsWith("-> local 30 bytes", app.Page($"fetch {app.Api}/any/dir/jackpot-machine-logo.png"));
            Assert.Contains("-> network 200", app.Page($"fetch {app.Api}/machine/GameVideo/OTHER.mp4"));
            Assert.Contains("-> network 200", app.Page($"fetch {app.Api}/x/campaigns/spring%20sale/a.txt"));
            Assert.Contains("-> network 200", app.Page($"fetch {app.Api}/x/sounds/missing.mp3"));
            Assert.Contains("-> network 200", app.Page($"fetch {app.Api}/images/arcade/Game_Default.webm"));
        }

        [Fact]
        public void BackNavigationIsCancelled_RenderCrashReloadsTheMainScreen()
        {
            app.Load(app.Api + "/other");
            // Going back from /other is cancelled.
            Assert.EndsWith("-> cancelled", app.Page("back"));

            int mark = app.Mark;
            ChromiumWebBrowser browser = app.Form.webview;
            // Calls the request handler's crash callback directly; the form reloads the root page.
            browser.RequestHandler.OnRenderProcessTerminated(browser, browser.GetBrowser(), CefTerminationStatus.ProcessCrashed, 1, "crash");
            app.WaitFor("偵測到路由變化: " + app.Api + "/", mark);
        }

        [Fact]
        public void Lobby_StartsIdleTimerAndBillAcceptor_LeavingStops_IdleTimeoutGoesToTheIdlePage()
        {
            // WebUrl is the idle target and is cleared in finally.
            app.Form.WebUrl = app.Api + "/web";
            try
            {
                int mark = app.Mark;
                app.Load(app.Api + "/lobby");
                app.WaitFor("[IdleTimer] 進入大廳", mark);
                app.WaitFor("[BA] StartBackgroundListening", mark);
                // _idleTimer exists only while the lobby is shown.
                Assert.NotNull(AppFixture.Field<System.Windows.Forms.Timer>(app.Form, "_idleTimer"));

                app.Load(app.Api + "/game");
                app.WaitFor("[IdleTimer] 離開大廳", mark);
                Assert.Null(AppFixture.Field<System.Windows.Forms.Timer>(app.Form, "_idleTimer"));

                app.Load(app.Api + "/lobby");
                mark = app.Mark;
                // Backdating _lastActivity by two minutes and calling the private tick handler
                // fires the idle timeout at once: bill listening stops and the page goes to
                // WebUrl.
                AppFixture.SetField(app.Form, "_lastActivity", DateTime.Now.AddMinutes(-2));
                app.OnUi(() => app.Form.GetType().GetMethod("OnIdleTimerTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(app.Form, new object[] { null, EventArgs.Empty }));
                app.WaitFor("[BA] StopBackgroundListening", mark);
                app.WaitFor("偵測到路由變化: " + app.Api + "/web", mark);
            }
            finally
            {
                app.Form.WebUrl = null;
            }
            app.FreshPage(app.Api + "/");
        }

        [Fact]
        public void TransitionOverlay_ShowsOnAPageChange_HidesOnLoadEnd()
        {
            var overlay = AppFixture.Field<Panel>(app.Form, "pnlTransitionOverlay");
            // The overlay shown here is hidden by the next load end; the 300 ms pause lets that
            // happen.
            app.OnUi(() => app.Form.ShowTransitionOverlay());
            Assert.True(app.OnUi(() => overlay.Visible));
            app.FreshPage(app.Api + "/");
            Thread.Sleep(300);
            Assert.False(app.OnUi(() => overlay.Visible));
        }

        [Fact]
        public void LockAndUnlockFromThePage_ShowAndHideTheLockOverlay()
        {
            var overlay = AppFixture.Field<Panel>(app.Form, "pnlLockOverlay");
            int mark = app.Mark;
            // lockMachine shows the lock overlay and stops bill listening; unlockMachine hides it
            // and restarts listening, which is stopped at the end.
            app.Call("jsHandler.lockMachine()");
            Assert.True(app.OnUi(() => overlay.Visible));
            app.WaitFor("[BA] StopBackgroundListening", mark);
            app.Call("jsHandler.unlockMachine()");
            Assert.False(app.OnUi(() => overlay.Visible));
            app.WaitFor("[BA] StartBackgroundListening", mark);
            Program._ba.StopBackgroundListening();
        }

        [Fact]
        public void NetSignal_PingsTheGameServersHost_ThePanelOpensPingStatus()
        {
            app.OnUi(() => NetSignal.Start());
            var deadline = DateTime.Now.AddSeconds(10);
            while (NetSignal.Bars == 0 && DateTime.Now < deadline) Thread.Sleep(100);
            Assert.Equal("127.0.0.1", NetSignal.Host);
            Assert.InRange(NetSignal.Bars, 1, 4);

            var panel = AppFixture.Field<Panel>(app.Form, "_pnlNetSignal");
            // Invokes the panel's non-public OnClick through BeginInvoke so the test isn't blocked
            // while the status form opens; the form must name the host.
            app.Form.BeginInvoke((Action)(() => panel.GetType().GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(panel, new object[] { EventArgs.Empty })));
            var status = app.WaitForForm<PingStatusForm>();
            Assert.Contains(AppFixture.AllControls(status), c => c.Text.Contains("127.0.0.1"));
            status.Invoke((Action)status.Close);
        }

        [Fact]
        public void Form2_ForScreenType10_ItsSendEnableMusicReachesForm1()
        {
            // Form2 loads /event in its own browser; its SendEnableMusic call reaches Form1, which
            // calls into its page and sets openSound.
            Form2 form2 = app.OnUi(() => new Form2(app.Form, app.Api + "/event"));
            app.OnUi(() => form2.Show());
            app.WaitFor("GET /event 200");
            int id = form2.webview.GetBrowser().Identifier;
            int mark = app.Mark;
            app.Call($"#{id} jsHandler.SendEnableMusic()");
            app.WaitFor("webViewJSObj.formCallWebViewJS", mark);
            Assert.True(app.Form.openSound);
            app.OnUi(() => form2.Close());
        }

        [Fact]
        public void UserCloseAfterAppReady_WritesTheWindowMessageSnapshot()
        {
            // Deleting the log first means the text read later can only come from this close, made
            // after AppReadyCallback.
            File.Delete(WindowMessageRecorderService.LogPath);
            Form1 second = app.OnUi(() => new Form1(AppGlobals.InitSettingObj, 1, null));
            app.OnUi(() => second.AppReadyCallback());
            app.OnUi(() => second.Close());
            Assert.Contains("\"Reason\":\"FormClose:UserClosing\"", File.ReadAllText(WindowMessageRecorderService.LogPath));
            app.OnUi(() => NetSignal.Start());
        }

        [Fact]
        public void HiddenHomeButton_VerifiesThePassword_ReplacesTheDefault_ThenLoadsTheMainScreen()
        {
            // _webUrl is set only while the window is built, so the new Form1 loads /web as its
            // main screen.
            Program._webUrl = app.Api + "/web";
            Form1 second;
            try
            {
                second = app.OnUi(() => new Form1(AppGlobals.InitSettingObj, 1, null));
            }
            finally
            {
                Program._webUrl = null;
            }
            app.WaitFor("偵測到路由變化: " + app.Api + "/web");
            // The new window takes the main form's share token for the password calls.
            second.shareAccountToken = app.Form.shareAccountToken;
            var button = AppFixture.Field<Button>(second, "_hiddenHomeButton");
            second.BeginInvoke((Action)button.PerformClick);

            var verify = app.WaitForForm<FunctionCodeForm>();
            // Entering 0000 and confirming passes verification, after which a second
            // FunctionCodeForm asks for the new code.
            foreach (string key in new[] { "0", "0", "0", "0", "確定" }) app.Click(verify, key);
            app.WaitFor("POST /gc/machine/verifyKeypadPassword 200");
            Thread.Sleep(500);
            var change = app.WaitForForm<FunctionCodeForm>();
            Assert.NotSame(verify, change);
            int mark = app.Mark;
            // After the new code 1234 is confirmed, the root page loads, sessionKeypadPass holds
            // 1234, and the hidden button is no longer visible.
            foreach (string key in new[] { "1", "2", "3", "4", "確定" }) app.Click(change, key);
            app.WaitFor("偵測到路由變化: " + app.Api + "/", mark);
            Assert.Equal("1234", second.GetType().GetField("sessionKeypadPass", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(second));
            Assert.False(app.OnUi(() => button.Visible));
            app.OnUi(() => second.Close());
            app.OnUi(() => NetSignal.Start());
        }
    }
}
