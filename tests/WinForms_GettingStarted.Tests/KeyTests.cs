/*
 * Drives keys into the main form through the fixture's page hook and checks where the keyboard
 * handling routes them: K then P and R then P side-button pairs, game keys turned into clicks at
 * positions sent with the game code, per-game throttling, F11, Esc and L on a second window, and
 * plain typing on the invoice page. Each test takes app.Mark before acting and then reads only
 * later log lines with WaitFor or LinesSince. That way, output left by earlier tests in the shared
 * "app" collection can't satisfy an assertion.
 */
using System.Threading;
using WinForms_GettingStarted.Forms;
using Xunit;

namespace WinForms_GettingStarted.Tests
{
    /// <summary>
    /// Shares one AppFixture with the other classes in the "app" collection, so xUnit runs them one
    /// after another against the same form and browser.
    /// </summary>
    [Collection("app")]
    public class KeyTests
    {
        private readonly AppFixture app;

        public KeyTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void SideButtons_KThenPIsTheManualDeposit_RThenPTheReport_OnlyWithin500ms()
        {
            app.FreshPage(app.Api + "/");
            int mark = app.Mark;
            app.Page("key 75");
            app.Page("key 80");
            // The expected call carries the form's current depositUuid, so the uuid is read when
            // the assertion runs rather than predicted.
            Assert.Contains($"window.handlePointKey('DEPOSIT_MANUAL', '{app.Form.depositUuid}');", app.WaitFor("handlePointKey", mark));

            app.Page("key 82");
            app.Page("key 80");
            // R then P produces the report call; the first mark still serves because both lines
            // come after it.
            app.WaitFor("window.handleReportKey();", mark);

            mark = app.Mark;
            app.Page("key 75");
            // A 600 ms gap is past the 500 ms window, so this K and P must not pair into a
            // deposit.
            Thread.Sleep(600);
            app.Page("key 80");
            // With manual deposit off, even a prompt K then P gives no deposit call; the flag is
            // turned back on before the assertion.
            app.Form.EnableManualDeposit = false;
            app.Page("key 75");
            app.Page("key 80");
            app.Form.EnableManualDeposit = true;
            Assert.DoesNotContain(app.LinesSince(mark), l => l.Contains("handlePointKey"));
        }

        [Fact]
        public void GameKeys_BecomeClicksAtTheGamesPositions_AndGoToThePage()
        {
            app.FreshPage(app.Api + "/");
            // One startgame point at (1,2) and two banker points; the JSON is escaped twice, for
            // the C# literal and for the JavaScript string.
            app.Call("jsHandler.SendGameCode(\"JILI_X\", \"{\\\"startgame\\\":{\\\"x\\\":1,\\\"y\\\":2},\\\"banker\\\":[{\\\"x\\\":100,\\\"y\\\":200},{\\\"x\\\":110,\\\"y\\\":210}]}\")");
            Thread.Sleep(350);
            int mark = app.Mark;
            // The first key only presses Start.
            app.Page("key 69");
            app.WaitFor("mouse up 1,2", mark);
            Thread.Sleep(400);
            mark = app.Mark;
            // The second E goes to the page as key down and key up, then clicks land at (10,10)
            // and at both banker points.
            Assert.EndsWith("RawKeyDown to page, KeyUp to page", app.Page("key 69"));
            app.WaitFor("window.handleKeyDown(69);", mark);
            app.WaitFor("mouse up 10,10", mark);
            app.WaitFor("mouse up 100,200", mark);
            app.WaitFor("mouse up 110,210", mark);
        }

        [Fact]
        public void Throttles_ASecondKeyWithin300msAndAWithin3sAreConsumed()
        {
            app.FreshPage(app.Api + "/");
            app.Call("jsHandler.SendGameCode(\"RK5_X\", \"\")");
            // A new handler lets A through only 3 s after it was made.
            Thread.Sleep(3100);
            Assert.StartsWith("RawKeyDown to page", Result(app.Page("key 70")));
            // G right after F is consumed.
            Assert.StartsWith("RawKeyDown consumed", Result(app.Page("key 71")));
            // L is passed on despite the short gap, so not every key is throttled.
            Assert.StartsWith("RawKeyDown to page", Result(app.Page("key 76")));
            Thread.Sleep(350);
            // The first A passes, 350 ms after the last key.
            Assert.StartsWith("RawKeyDown to page", Result(app.Page("key 65")));
            Thread.Sleep(350);
            // A second A 350 ms later is still inside the 3 s window and is consumed on both key
            // down and key up.
            Assert.Equal("RawKeyDown consumed, KeyUp consumed", Result(app.Page("key 65")));
        }

        /// <summary>
        /// Keeps the text after the first " -&gt; " in the hook's reply; for "key 70 -&gt;
        /// RawKeyDown to page" it gives "RawKeyDown to page".
        /// </summary>
        private static string Result(string line) => line.Substring(line.IndexOf(" -> ") + 4);

        [Fact]
        public void EscThreeTimesCloses_Key76CountsReleasesWithin5s_F11TogglesKioskFocus()
        {
            // A separate Form1 lets Esc close a window without touching app.Form; the "#id" prefix
            // sends a command to that window's browser.
            Form1 second = app.OnUi(() => new Form1(AppGlobals.InitSettingObj, 1, null));
            int id = second.webview.GetBrowser().Identifier;

            // After one F11 key-up kiosk mode is off, and after two it is on.
            app.Page($"#{id} key 122 KeyUp");
            Assert.False(second.isKioskMode);
            app.Page($"#{id} key 122 KeyUp");
            Assert.True(second.isKioskMode);

            for (int i = 0; i < 7; i++) app.Page($"#{id} key 76 KeyUp");
            // The count is read by reflection from the handler's private field: seven L releases
            // give 7, and the window stays open.
            Assert.Equal(7, AppFixture.Field<int>(second.webview.KeyboardHandler, "currentForceReStartKeyPressCount"));
            Assert.False(second.IsDisposed);

            // Two Esc presses leave the window open; the third closes it.
            app.Page($"#{id} key 27 RawKeyDown");
            app.Page($"#{id} key 27 RawKeyDown");
            Assert.False(app.OnUi(() => second.IsDisposed));
            app.Page($"#{id} key 27 RawKeyDown");
            Assert.True(app.OnUi(() => second.IsDisposed));
            // Calls NetSignal.Start again on the UI thread once the extra window is gone, as the
            // other tests that close a second Form1 do.
            app.OnUi(() => NetSignal.Start());
        }

        [Fact]
        public void InvoicePage_GetsPlainTyping()
        {
            app.FreshPage(app.Api + "/invoiceSetting");
            int mark = app.Mark;
            // On /invoiceSetting, K reaches the page as ordinary key down and key up, and K then P
            // calls no page handler.
            Assert.EndsWith("RawKeyDown to page, KeyUp to page", app.Page("key 75"));
            app.Page("key 80");
            Assert.DoesNotContain(app.LinesSince(mark), l => l.Contains("handleKeyDown") || l.Contains("handlePointKey"));
            app.FreshPage(app.Api + "/");
        }
    }
}
