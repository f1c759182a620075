using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GalsaRo;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Program.Tests
{
    public sealed class ShopMainFormTests : IDisposable
    {
        /// <summary>
        /// The base of every expected address; the first page is Shop + "/quick-order".
        /// </summary>
        private const string Shop = "https://www.galtaria.example";
        private static readonly string WakeEventName = Ui.Get<string>(typeof(GalsaRo.Program), "WakeEventName");
        /// <summary>
        /// The orange that marks the selected tab and the pinned button.
        /// </summary>
        private static readonly Color Highlight = Color.FromArgb(243, 115, 33);
        private static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireDor");
        private ShopMainForm form;

        /// <summary>
        /// These properties look the values up afresh on each use, so they always reflect the
        /// current page and status.
        /// </summary>
        private WebView2 WebView => Ui.Get<WebView2>(form, "webView");
        private string Url => WebView.Source.AbsoluteUri;
        private string Status => Ui.Get<Label>(form, "lblStatusLeft").Text;

        /// <summary>Creates and shows the window as Program.Main does, and waits for the first page.</summary>
        private void Start(bool startInTray = false, bool waitForPage = true)
        {
            // A wake signal left by an earlier window would restore this one at once.
            using (var wake = new EventWaitHandle(false, EventResetMode.AutoReset, WakeEventName)) wake.Reset();
            // The form is given the wake event name that was reset above.
            form = new ShopMainForm(startInTray, WakeEventName);
            form.Show();
            // Source is null until the core is ready, so it is checked before AbsoluteUri is read.
            if (waitForPage) Ui.PumpUntil(() => WebView.Source != null && Url == Shop + "/quick-order");
        }

        /// <summary>
        /// Nothing is done when Start never ran or the form is already gone. Setting isRealExit
        /// first stops the close from being turned into a hide to the tray.
        /// </summary>
        public void Dispose()
        {
            if (form == null || form.IsDisposed) return;
            Ui.Set(form, "isRealExit", true);
            form.Close();
            form.Dispose();
        }

        private bool Key(Keys keys)
        {
            var message = new Message();
            // A blank Message is enough here. The result says whether the form handled the key,
            // for example false for Alt+Right at the end of history.
            return (bool)Ui.Call(form, "ProcessCmdKey", message, keys);
        }

        /// <summary>
        /// Single throws unless exactly one tab has the key.
        /// </summary>
        private Button Tab(string key) => Ui.Get<System.Collections.Generic.List<ShopNavItem>>(form, "navItems").Single(t => t.Key == key).NavButton;

        /// <summary>
        /// Matching is by substring, and Single requires exactly one menu item to match.
        /// </summary>
        private ToolStripItem TrayItem(string text) => Ui.Get<ContextMenuStrip>(form, "trayMenu").Items.Cast<ToolStripItem>().Single(i => i.Text.Contains(text));

        [Fact]
        public void StartShowsRibbonStatusBarAndQuickOrderPage()
        {
            Start();
            var tabs = Ui.Get<System.Collections.Generic.List<ShopNavItem>>(form, "navItems");
            // Seven tabs, in ribbon order.
            Assert.Equal(new[] { "/", "/quick-order", "/showroom", "/seller/sourcing", "/ai/prediction", "/cart", "/mypage" }, tabs.Select(t => t.Path));
            Assert.Equal(Highlight, Tab("quick").BackColor);
            Assert.Matches(@"^\d\d:\d\d:\d\d$", Ui.Get<Label>(form, "lblStatusClock").Text);
            Assert.Equal("100%", Ui.Get<Label>(form, "lblStatusZoom").Text);
            // The stand-in's page title is its URL.
            Assert.Equal(Shop + "/quick-order - dalriren 빠른발주 PC", form.Text);
            // The status starts with the title, then the URL in parentheses, then the F5 hint.
            Assert.StartsWith(Shop + "/quick-order (" + Shop + "/quick-order) · F5 새로고침", Status);
        }

        [Fact]
        public void TabClickNavigatesHighlightsAndUpdatesStatusAndCaption()
        {
            Start();
            string loading = null;
            WebView.NavigationStarting += (s, e) => loading = Status;
            Tab("cart").PerformClick();
            Assert.Equal(Shop + "/cart", Url);
            Assert.Equal("불러오는 중: " + Shop + "/cart", loading);
            Assert.Equal(Highlight, Tab("cart").BackColor);
            Assert.NotEqual(Highlight, Tab("quick").BackColor);
            Assert.StartsWith(Shop + "/cart (" + Shop + "/cart) · F5", Status);
            Assert.Equal(Shop + "/cart - dalriren 빠른발주 PC", form.Text);

            // Ctrl+Q goes back to the quick-order tab and returns true because it is handled.
            Assert.True(Key(Keys.Control | Keys.Q));
            Assert.Equal(Shop + "/quick-order", Url);
            Assert.Equal(Highlight, Tab("quick").BackColor);
        }

        [Fact]
        public void BackForwardAndReloadMoveThroughHistory()
        {
            Start();
            Tab("showroom").PerformClick();
            Tab("mypage").PerformClick();
            var back = Ui.Get<Button>(form, "btnBack");
            var forward = Ui.Get<Button>(form, "btnForward");
            // After two tab clicks the last page is current, so forward starts disabled.
            Assert.False(forward.Enabled);

            back.PerformClick();
            Assert.Equal(Shop + "/showroom", Url);
            Assert.True(forward.Enabled);
            forward.PerformClick();
            Assert.Equal(Shop + "/mypage", Url);
            Assert.True(Key(Keys.Alt | Keys.Left));
            Assert.Equal(Shop + "/showroom", Url);
            Assert.True(Key(Keys.Alt | Keys.Right));
            // At the end of history Alt+Right is not handled, so Key returns false.
            Assert.False(Key(Keys.Alt | Keys.Right));

            int reloads = 0;
            // Each of the three reload routes (F5, Ctrl+R and the button) must start exactly one
            // navigation to the current page.
            WebView.NavigationStarting += (s, e) => { if (e.Uri == Shop + "/mypage") reloads++; };
            Assert.True(Key(Keys.F5));
            Assert.True(Key(Keys.Control | Keys.R));
            Ui.Get<Button>(form, "btnReload").PerformClick();
            Assert.Equal(3, reloads);
            Assert.Equal(Shop + "/mypage", Url);
        }

        [Fact]
        public void ZoomKeysStepClampAndResetAndShowThePercent()
        {
            Start();
            var zoom = Ui.Get<Label>(form, "lblStatusZoom");
            Assert.True(Key(Keys.Control | Keys.Oemplus));
            // The step is 0.1. Comparing to 6 decimals absorbs double drift from repeated
            // additions.
            Assert.Equal(1.1, WebView.ZoomFactor, 6);
            Assert.Equal("110%", zoom.Text);
            for (int i = 0; i < 12; i++) Key(Keys.Control | Keys.Add);
            // Twelve more steps up from 1.1 would give 2.3, but the zoom stops at 2.0.
            Assert.Equal(2.0, WebView.ZoomFactor, 6);
            Assert.Equal("200%", zoom.Text);
            for (int i = 0; i < 20; i++) Key(Keys.Control | Keys.OemMinus);
            // Twenty steps down from 2.0 would reach 0.0, but the zoom stops at 0.5.
            Assert.Equal(0.5, WebView.ZoomFactor, 6);
            Assert.True(Key(Keys.Control | Keys.D0));
            Assert.Equal(1.0, WebView.ZoomFactor, 6);
            Assert.Equal("100%", zoom.Text);
        }

        [Fact]
        public void NewWindowRequestOpensPopupThatShowsThePageAndClosesOnWindowClose()
        {
            Start();
            // This imitates the page calling window.open.
            WebView.CoreWebView2.OpenWindow(Shop + "/mypage/print/7");
            ShopPopupForm popup = null;
            Ui.PumpUntil(() => (popup = Application.OpenForms.OfType<ShopPopupForm>().FirstOrDefault()) != null
                               && Ui.Get<bool>(popup, "deferralCompleted"));
            var popupView = Ui.Get<WebView2>(popup, "popupWebView");
            Assert.Equal(Shop + "/mypage/print/7", popupView.Source.AbsoluteUri);
            // Completing the deferral a second time would load the page again.
            Assert.False(popupView.CanGoBack);
            Assert.Equal(Shop + "/mypage/print/7", popup.Text);
            // The popup is owned by the main window.
            Assert.Same(form, popup.Owner);

            popupView.CoreWebView2.CloseWindow();
            Ui.PumpUntil(() => popup.IsDisposed || !popup.Visible);
            // Closing the popup leaves the main window on its page.
            Assert.Equal(Shop + "/quick-order", Url);
        }

        [Fact]
        public void EngineThatCannotStartShowsTheFallbackPanel()
        {
            string profile = Path.Combine(DataDir, "WebView2Profile");
            if (Directory.Exists(profile)) Directory.Delete(profile, true);
            Directory.CreateDirectory(DataDir);
            // A file stands where the WebView2Profile folder goes, so creating that folder fails.
            // The test expects the form to use this path as its user data folder.
            File.WriteAllText(profile, "not a folder");
            try
            {
                Start(waitForPage: false);
                var fallback = Ui.Get<Panel>(form, "pnlWebFallback");
                // Initialization is reported after it is posted, so this polls until the fallback
                // panel appears.
                Ui.PumpUntil(() => fallback.Visible);
                Assert.False(WebView.Visible);
                Assert.StartsWith("화면 구성요소 확인 필요: ", Status);
                // A failed start leaves the control without a core.
                Assert.Null(WebView.CoreWebView2);
            }
            finally { File.Delete(profile); }
        }

        [Fact]
        public void PinButtonAndCtrlTToggleTopMost()
        {
            Start();
            var pin = Ui.Get<Button>(form, "btnPinTopMost");
            pin.PerformClick();
            // The first click pins the window; Ctrl+T then unpins it, and both the button text and
            // the colour follow.
            Assert.True(form.TopMost);
            Assert.Equal("📌 고정됨", pin.Text);
            Assert.Equal(Highlight, pin.BackColor);
            Assert.True(Key(Keys.Control | Keys.T));
            Assert.False(form.TopMost);
            Assert.Equal("📌 항상 위", pin.Text);
        }

        [Fact]
        public void HideButtonAndUserCloseGoToTheTrayAndOtherClosesCleanUp()
        {
            Start();
            var tray = Ui.Get<NotifyIcon>(form, "trayIcon");
            int balloons = 0;
            tray.BalloonTipShown += delegate { balloons++; };
            var hide = Ui.Get<Panel>(form, "pnlRibbon").Controls.OfType<FlowLayoutPanel>()
                .SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == "트레이 숨김");
            hide.PerformClick();
            Ui.Pump(200);
            Assert.False(Ui.OnScreen(form));
            Assert.False(form.ShowInTaskbar);
            // Hiding with the button shows no balloon.
            Assert.Equal(0, balloons);

            // The window is restored and closed by the user twice.
            for (int i = 0; i < 2; i++)
            {
                Ui.Call(form, "RestoreFromTray");
                Ui.Pump(200);
                Assert.True(Ui.OnScreen(form));
                form.Close();
                Ui.Pump(200);
                Assert.False(Ui.OnScreen(form));
            }
            // Only one balloon appears across both closes. The form survives and its tray icon
            // stays.
            Assert.Equal(1, balloons);
            Assert.False(form.IsDisposed);
            Assert.True(tray.Visible);

            // On a Windows shutdown the close is not cancelled, and the tray icon is hidden.
            var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            Ui.Call(form, "OnShopFormClosing", form, shutdown);
            Assert.False(shutdown.Cancel);
            Assert.False(tray.Visible);
        }

        [Fact]
        public void TrayMenuRestoresNavigatesAndExits()
        {
            Start();
            Ui.Call(form, "MinimizeToTray", false);
            TrayItem("빠른발주 열기").PerformClick();
            Ui.Pump(200);
            Assert.True(Ui.OnScreen(form));

            // Each entry gives the menu text, the tab key that should be highlighted and the path
            // that should load.
            foreach (var (item, key, path) in new[] { ("장바구니 열기", "cart", "/cart"), ("바로가기", "quick", "/quick-order") })
            {
                Ui.Call(form, "MinimizeToTray", false);
                TrayItem(item).PerformClick();
                Ui.Pump(200);
                Assert.True(Ui.OnScreen(form));
                Assert.Equal(Shop + path, Url);
                Assert.Equal(Highlight, Tab(key).BackColor);
            }

            var tray = Ui.Get<NotifyIcon>(form, "trayIcon");
            TrayItem("완전 종료").PerformClick();
            Ui.Pump(200);
            // Full exit sets isRealExit, hides the tray icon and closes the form.
            Assert.True(Ui.Get<bool>(form, "isRealExit"));
            Assert.False(tray.Visible);
            Assert.True(form.IsDisposed || !form.Visible);
        }

        [Fact]
        public void WakeEventRestoresAHiddenWindow()
        {
            Start();
            Ui.Call(form, "MinimizeToTray", false);
            Ui.Pump(200);
            Assert.False(form.Visible);
            // Wake threads of this test run's earlier windows, on their way out, may take a signal first.
            using (var wake = EventWaitHandle.OpenExisting(WakeEventName))
                Ui.PumpUntil(() => { wake.Set(); Ui.Pump(50); return form.Visible; });
        }

        [Fact]
        public void TrayStartHidesTheWindowButLoadsTheShop()
        {
            Start(startInTray: true);
            // Start has already waited for the quick-order page, so the page loads even while the
            // window stays off screen.
            Ui.Pump(300);
            Assert.False(Ui.OnScreen(form));
            Ui.Call(form, "RestoreFromTray");
            Ui.Pump(300);
            Assert.True(form.Visible);
        }

        private static string Request(int port, string target)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes("GET " + target + " HTTP/1.1\r\nHost: localhost\r\n\r\n");
                stream.Write(request, 0, request.Length);
                // This reads to the end, so it returns only when the listener closes the
                // connection.
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        [Fact]
        public void SignInOpensTheBrowserAndTheRightCallbackLandsOnTheDesktopClaim()
        {
            // BROWSER points xdg-open at a script that only records the URL.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "priredor-browser")).FullName;
            string opened = Path.Combine(dir, "opened.txt");
            File.Delete(opened);
            string browser = Path.Combine(dir, "browser");
            // The script appends its first argument as one line, so the line count equals the
            // number of browser opens.
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> \"" + opened + "\"\n");
            Process.Start("chmod", "+x " + browser).WaitForExit();
            Environment.SetEnvironmentVariable("BROWSER", browser);
            Start();

            // None of these is a sign-in request: one has another host, one a longer path, and one
            // already carries desktopPort. They load as they are.
            foreach (string plain in new[] { "https://evil.example/api/auth/kakao", Shop + "/api/auth/kakao/more", Shop + "/api/auth/kakao?desktopPort=1" })
            {
                WebView.CoreWebView2.Navigate(plain);
                Assert.Equal(plain, WebView.CoreWebView2.Source);
            }
            // Each of these, from a host without www, from localhost:3000 and with a query, keeps
            // the view on ...?desktopPort=1 and opens the browser once more.
            string[] signIns = { "https://galtaria.example/api/auth/kakao", "http://localhost:3000/api/auth/kakao", Shop + "/api/auth/kakao?from=cart" };
            for (int i = 0; i < signIns.Length; i++)
            {
                WebView.CoreWebView2.Navigate(signIns[i]);
                Assert.Equal(Shop + "/api/auth/kakao?desktopPort=1", WebView.CoreWebView2.Source);
                Ui.PumpUntil(() => File.Exists(opened) && File.ReadAllLines(opened).Length == i + 1);
            }
            string handed = File.ReadAllLines(opened)[2];
            // The address handed to the browser keeps from=cart and adds the port and a 32-digit
            // lowercase hex nonce.
            var match = System.Text.RegularExpressions.Regex.Match(handed, "^" + Shop + @"/api/auth/kakao\?from=cart&desktopPort=(\d+)&desktopNonce=([0-9a-f]{32})$");
            Assert.True(match.Success, handed);
            int port = int.Parse(match.Groups[1].Value);
            string nonce = match.Groups[2].Value;

            // The window is hidden first so that the successful callback can be seen bringing it
            // back.
            Ui.Call(form, "MinimizeToTray", false);
            // A browser's spare connection that sends no request must not end the listener.
            using (var spare = new TcpClient())
            {
                spare.Connect(IPAddress.Loopback, port);
                // The nonce in upper case gives 404, so the nonce must match exactly.
                Assert.StartsWith("HTTP/1.1 404 Not Found", Request(port, "/galtaria-auth?ticket=t1&nonce=" + nonce.ToUpperInvariant()));
            }
            // The right nonce on the wrong path also gives 404.
            Assert.StartsWith("HTTP/1.1 404 Not Found", Request(port, "/other?ticket=t1&nonce=" + nonce));
            Assert.StartsWith("HTTP/1.1 200 OK", Request(port, "/galtaria-auth?ticket=t+1%2B2&nonce=" + nonce));
            // The ticket "t+1%2B2" decodes to "t 1+2" and is encoded again as t%201%2B2 in the
            // claim address.
            Ui.PumpUntil(() => WebView.CoreWebView2.Source == Shop + "/api/auth/desktop-claim?ticket=t%201%2B2");
            Assert.True(form.Visible);
        }

        [Fact]
        public void ExtractQueryParamTakesTheFirstKeyAndSkipsPairsWithoutValue()
        {
            Func<string, string, string> extract = (target, name) => (string)Ui.Call(typeof(ShopMainForm), "ExtractQueryParam", target, name);
            // The first ticket wins, and "nonce", which has no '=', is skipped.
            Assert.Equal("a", extract("/cb?nonce&ticket=a&ticket=b", "ticket"));
            // A pair with an empty key does not match, and a missing key gives "" rather than
            // null; so does an address with no query.
            Assert.Equal("", extract("/cb?=x&other=1", "ticket"));
            Assert.Equal("", extract("/cb", "ticket"));
            // A '+' decodes to a space in both the key and the value.
            Assert.Equal("x y", extract("/cb?my+key=x+y", "my key"));
        }

        [Fact]
        public void CrashLogAppendsOneLinePerException()
        {
            string log = Path.Combine(DataDir, "crash.log");
            if (File.Exists(log)) File.Delete(log);
            Ui.Call(typeof(GalsaRo.Program), "WriteCrashLog", "ThreadException", new InvalidOperationException("boom"));
            Ui.Call(typeof(GalsaRo.Program), "WriteCrashLog", "UnhandledException", null);
            string[] lines = File.ReadAllLines(log);
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \[ThreadException\] System.InvalidOperationException: boom$", lines[0]);
            // A null exception is written as "(null exception)" after the 19-character timestamp.
            Assert.Matches(@"^\[.{19}\] \[UnhandledException\] \(null exception\)$", lines[1]);
        }
    }
}
