/*
 * Hosts the shop website inside a WebView2 control, in a window that hides to the system tray
 * instead of closing. The constructor builds the tab ribbon, the status bar, the content area with
 * its loading and fallback overlays, and the tray icon. Load starts the wake-listener thread, the
 * clock and WebView2 initialisation, and page navigation only begins once the engine reports
 * success. Navigations to the site's social-login endpoints are cancelled and reopened in the
 * default browser with a loopback port and a random nonce. A background thread waits for that
 * callback, then loads a claim URL in the embedded view. isRealExit separates hiding from real
 * shutdown and ends the background loops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace GalsaRo
{
    internal sealed class ShopMainForm : Form
    {
        /// <summary>
        /// Set from the command line and read once in OnShopFormLoad.
        /// </summary>
        private bool startInTray;
        /// <summary>
        /// Named auto-reset event shared with later launches of the program. Each Set releases the
        /// listener thread's wait once, which restores the window.
        /// </summary>
        private EventWaitHandle wakeEvent;
        private Thread wakeListenerThread;
        
        /// <summary>
        /// Prefix for relative paths in NavigateWeb. The status line also falls back to it when the
        /// view has no Source.
        /// </summary>
        private const string BaseUrl = "https://www.galtaria.example";
        private string appDataDir;
        /// <summary>
        /// Persistent WebView2 profile folder, also given to popup windows so they use the same
        /// profile.
        /// </summary>
        private string webViewUserDataDir;
        
        /// <summary>
        /// Guards activeAuthListener, which both the UI thread and the loopback wait threads read
        /// and swap.
        /// </summary>
        private readonly object authListenerLock = new object();
        /// <summary>
        /// At most one login listener is current at a time. A wait thread quits as soon as its own
        /// listener is no longer this one.
        /// </summary>
        private TcpListener activeAuthListener = null;

        /// <summary>
        /// True only once shutdown has begun. Until then closing the window just hides it, and the
        /// wake and login loops keep running.
        /// </summary>
        private bool isRealExit = false;
        /// <summary>
        /// Limits the tray balloon to the first close-button hide of each run.
        /// </summary>
        private bool shownTrayTipOnce = false;

        private Icon appIcon;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;

        // Top Menu
        private Panel pnlRibbon;
        private Button btnBack;
        private Button btnForward;
        private Button btnReload;
        private Button btnPinTopMost;
        
        // Web Content
        private Panel pnlContentHost;
        private WebView2 webView;
        private Panel pnlWebLoading;
        private Panel pnlWebFallback;
        
        private Panel pnlStatusBar;
        private Label lblStatusLeft;
        private Label lblStatusZoom;
        private Label lblStatusClock;
        /// <summary>
        /// Ticks on the UI thread once a second to refresh the clock label. It is started in
        /// OnShopFormLoad and stopped in CleanupOnExit.
        /// </summary>
        private System.Windows.Forms.Timer clockTimer;

        /// <summary>
        /// The tab key drives highlighting in UpdateNavStyles. The path is the first page navigated
        /// once WebView2 is ready.
        /// </summary>
        private string currentNavKey = "quick";
        private string currentPath = "/quick-order";
        /// <summary>
        /// Latest page title, reused in the status line after each completed navigation.
        /// </summary>
        private string lastKnownTitle = "dalriren 3초 빠른발주";

        /// <summary>
        /// Filled by AddTab in the order the tabs are added.
        /// </summary>
        private List<ShopNavItem> navItems = new List<ShopNavItem>();

        /// <summary>
        /// The EventWaitHandle constructor opens the event if one with that name already exists and
        /// creates it otherwise. AutoReset means each Set releases a single wait.
        /// </summary>
        public ShopMainForm(bool startInTrayMode, string wakeEventName)
        {
            this.startInTray = startInTrayMode;
            this.wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, wakeEventName);
            
            this.appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireDor");
            this.webViewUserDataDir = Path.Combine(appDataDir, "WebView2Profile");

            // Must run before InitializeTrayIcon, which uses the appIcon loaded here or falls back
            // to a system icon.
            InitializeComponent();
            InitializeTrayIcon();
        }

        /// <summary>
        /// Builds the whole layout in code. Docked controls are added content first and ribbon
        /// last, because WinForms docks in reverse order of adding. That lets the ribbon and status
        /// bar claim their edges while the content fills the rest, and inside the ribbon the tabs
        /// fill the space between the title and the toolbar. The loading overlay starts visible on
        /// top of the WebView2, and the fallback starts hidden. Load and FormClosing handlers are
        /// attached here, but the clock only starts in OnShopFormLoad.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "dalriren 빠른발주 PC - B2B 식자재 직영 발주 전용 앱";
            this.Size = new Size(1380, 880);
            this.MinimumSize = new Size(1020, 660);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Regular);

            // Icon Load
            try
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "galtaria-bridge.ico");
                if (File.Exists(iconPath))
                {
                    appIcon = new Icon(iconPath);
                    this.Icon = appIcon;
                }
                else
                {
                    appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                    this.Icon = appIcon;
                }
            }
            catch { }

            // 1. Ribbon Navigation Top Header
            pnlRibbon = new Panel();
            pnlRibbon.Dock = DockStyle.Top;
            pnlRibbon.Height = 50;
            pnlRibbon.BackColor = Color.FromArgb(15, 23, 42);
            
            // Ribbon Title Area
            Panel pnlTitle = new Panel();
            pnlTitle.Dock = DockStyle.Left;
            pnlTitle.Width = 200;
            
            PictureBox logo = new PictureBox();
            logo.Size = new Size(26, 26);
            logo.Location = new Point(12, 12);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            if (appIcon != null)
            {
                logo.Image = appIcon.ToBitmap();
            }
            pnlTitle.Controls.Add(logo);

            Label lblTitle = new Label();
            lblTitle.Text = "dalriren 빠른발주";
            lblTitle.ForeColor = Color.White;
            lblTitle.Font = new Font("Malgun Gothic", 10.5f, FontStyle.Bold);
            lblTitle.Location = new Point(44, 14);
            lblTitle.AutoSize = true;
            pnlTitle.Controls.Add(lblTitle);

            Label lblBadge = new Label();
            lblBadge.Text = "PC";
            lblBadge.BackColor = Color.FromArgb(243, 115, 33);
            lblBadge.ForeColor = Color.White;
            lblBadge.Font = new Font("Malgun Gothic", 7.8f, FontStyle.Bold);
            lblBadge.Location = new Point(164, 16);
            lblBadge.Padding = new Padding(4, 1, 4, 1);
            lblBadge.AutoSize = true;
            pnlTitle.Controls.Add(lblBadge);

            // Ribbon Right Toolbar Area
            FlowLayoutPanel pnlRight = new FlowLayoutPanel();
            pnlRight.Dock = DockStyle.Right;
            pnlRight.Width = 312;
            pnlRight.FlowDirection = FlowDirection.LeftToRight;
            pnlRight.WrapContents = false;
            pnlRight.Padding = new Padding(4, 9, 10, 5);

            // Back button
            btnBack = CreateIconButton("◀", 30, delegate {
                if (webView != null && webView.CanGoBack) webView.GoBack();
            });

            // Forward button
            btnForward = CreateIconButton("▶", 30, delegate {
                if (webView != null && webView.CanGoForward) webView.GoForward();
            });

            // Reload button
            btnReload = CreateIconButton("↻", 30, delegate {
                if (webView != null && webView.CoreWebView2 != null) webView.Reload();
            });

            // Pin TopMost button
            btnPinTopMost = new Button();
            btnPinTopMost.Text = "📌 항상 위";
            btnPinTopMost.Size = new Size(92, 30);
            btnPinTopMost.FlatStyle = FlatStyle.Flat;
            btnPinTopMost.FlatAppearance.BorderSize = 1;
            btnPinTopMost.FlatAppearance.BorderColor = Color.FromArgb(71, 85, 105);
            btnPinTopMost.BackColor = Color.FromArgb(30, 41, 59);
            btnPinTopMost.ForeColor = Color.FromArgb(226, 232, 240);
            btnPinTopMost.Font = new Font("Malgun Gothic", 8.5f, FontStyle.Bold);
            btnPinTopMost.Cursor = Cursors.Hand;
            btnPinTopMost.Margin = new Padding(4, 1, 4, 0);
            btnPinTopMost.Click += delegate {
                ToggleTopMostPin();
            };

            // Hide to Tray Button
            Button btnHideTray = new Button();
            btnHideTray.Text = "트레이 숨김";
            btnHideTray.Size = new Size(92, 30);
            btnHideTray.FlatStyle = FlatStyle.Flat;
            btnHideTray.FlatAppearance.BorderSize = 1;
            btnHideTray.FlatAppearance.BorderColor = Color.FromArgb(71, 85, 105);
            btnHideTray.BackColor = Color.FromArgb(30, 41, 59);
            btnHideTray.ForeColor = Color.FromArgb(226, 232, 240);
            btnHideTray.Font = new Font("Malgun Gothic", 8.5f, FontStyle.Bold);
            btnHideTray.Cursor = Cursors.Hand;
            btnHideTray.Margin = new Padding(2, 1, 0, 0);
            btnHideTray.Click += delegate {
                MinimizeToTray(false);
            };

            pnlRight.Controls.Add(btnBack);
            pnlRight.Controls.Add(btnForward);
            pnlRight.Controls.Add(btnReload);
            pnlRight.Controls.Add(btnPinTopMost);
            pnlRight.Controls.Add(btnHideTray);

            // Main Navigation Tabs Area
            FlowLayoutPanel pnlNavTabs = new FlowLayoutPanel();
            pnlNavTabs.Dock = DockStyle.Fill;
            pnlNavTabs.WrapContents = false;
            pnlNavTabs.AutoScroll = false;
            pnlNavTabs.Padding = new Padding(4, 8, 4, 0);

            AddTab(pnlNavTabs, "home", "🏠 홈", "/");
            AddTab(pnlNavTabs, "quick", "⚡ 3초 빠른발주", "/quick-order");
            AddTab(pnlNavTabs, "showroom", "🍽 오늘의 한상", "/showroom");
            AddTab(pnlNavTabs, "sourcing", "📄 명세서 소싱", "/seller/sourcing");
            AddTab(pnlNavTabs, "mpi", "📊 시세·원가", "/ai/prediction");
            AddTab(pnlNavTabs, "cart", "🛒 장바구니", "/cart");
            AddTab(pnlNavTabs, "mypage", "📦 주문·명세서", "/mypage");

            pnlRibbon.Controls.Add(pnlNavTabs);
            pnlRibbon.Controls.Add(pnlRight);
            pnlRibbon.Controls.Add(pnlTitle);

            // 2. Status Bar
            pnlStatusBar = new Panel();
            pnlStatusBar.Dock = DockStyle.Bottom;
            pnlStatusBar.Height = 26;
            pnlStatusBar.BackColor = Color.FromArgb(17, 24, 39);
            pnlStatusBar.Padding = new Padding(12, 3, 12, 3);

            lblStatusLeft = new Label();
            lblStatusLeft.Dock = DockStyle.Left;
            lblStatusLeft.Width = 760;
            lblStatusLeft.ForeColor = Color.FromArgb(148, 163, 184);
            lblStatusLeft.Font = new Font("Malgun Gothic", 8.5f, FontStyle.Regular);
            lblStatusLeft.TextAlign = ContentAlignment.MiddleLeft;
            lblStatusLeft.Text = "준비됨 · F5 새로고침 · Ctrl+Q 3초 빠른발주 · Ctrl+T 항상 위";
            pnlStatusBar.Controls.Add(lblStatusLeft);

            FlowLayoutPanel pnlStatusRight = new FlowLayoutPanel();
            pnlStatusRight.Dock = DockStyle.Right;
            pnlStatusRight.Width = 220;
            pnlStatusRight.FlowDirection = FlowDirection.RightToLeft;
            pnlStatusRight.WrapContents = false;

            lblStatusClock = new Label();
            lblStatusClock.AutoSize = true;
            lblStatusClock.ForeColor = Color.FromArgb(148, 163, 184);
            lblStatusClock.Font = new Font("Consolas", 8.5f, FontStyle.Regular);
            lblStatusClock.Margin = new Padding(12, 2, 0, 0);
            lblStatusClock.Text = DateTime.Now.ToString("HH:mm:ss");

            lblStatusZoom = new Label();
            lblStatusZoom.AutoSize = true;
            lblStatusZoom.ForeColor = Color.FromArgb(148, 163, 184);
            lblStatusZoom.Font = new Font("Consolas", 8.5f, FontStyle.Regular);
            lblStatusZoom.Margin = new Padding(12, 2, 0, 0);
            lblStatusZoom.Text = "100%";

            pnlStatusRight.Controls.Add(lblStatusClock);
            pnlStatusRight.Controls.Add(lblStatusZoom);
            pnlStatusBar.Controls.Add(pnlStatusRight);

            // 3. Content Area (WebView2 + fallback overlays)
            pnlContentHost = new Panel();
            pnlContentHost.Dock = DockStyle.Fill;
            pnlContentHost.BackColor = Color.FromArgb(15, 23, 42);

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;

            BuildLoadingOverlay();
            BuildFallbackPanel();

            pnlContentHost.Controls.Add(webView);
            pnlContentHost.Controls.Add(pnlWebFallback);
            pnlContentHost.Controls.Add(pnlWebLoading);

            pnlWebFallback.Visible = false;
            pnlWebLoading.Visible = true;
            pnlWebLoading.BringToFront();

            this.Controls.Add(pnlContentHost);
            this.Controls.Add(pnlStatusBar);
            this.Controls.Add(pnlRibbon);

            // Clock Timer
            clockTimer = new System.Windows.Forms.Timer();
            clockTimer.Interval = 1000;
            clockTimer.Tick += delegate {
                if (lblStatusClock != null) lblStatusClock.Text = DateTime.Now.ToString("HH:mm:ss");
            };

            UpdateNavStyles();

            Load += OnShopFormLoad;
            FormClosing += OnShopFormClosing;
        }

        /// <summary>
        /// Creates one tab button and records it in navItems. A click sets the current key and
        /// path, repaints the highlight and navigates; the navigation does nothing until WebView2
        /// has finished initialising.
        /// </summary>
        private void AddTab(FlowLayoutPanel host, string key, string label, string path)
        {
            Button btn = new Button();
            btn.Text = label;
            btn.AutoSize = true;
            btn.MinimumSize = new Size(74, 32);
            btn.Height = 32;
            btn.Padding = new Padding(8, 0, 8, 0);
            btn.Margin = new Padding(0, 1, 4, 0);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.Font = new Font("Malgun Gothic", 8.5f, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;

            // The click closure captures this item, so each button keeps its own key and path.
            ShopNavItem item = new ShopNavItem { Key = key, Label = label, Path = path, NavButton = btn };
            navItems.Add(item);

            btn.Click += delegate {
                currentNavKey = item.Key;
                currentPath = item.Path;
                UpdateNavStyles();
                NavigateWeb(item.Path);
            };

            host.Controls.Add(btn);
        }

        /// <summary>
        /// Builds a ribbon button in the shared flat style and attaches the caller's handler
        /// directly.
        /// </summary>
        private static Button CreateIconButton(string text, int width, EventHandler onClick)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Size = new Size(width, 30);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            btn.BackColor = Color.FromArgb(30, 41, 59);
            btn.ForeColor = Color.FromArgb(226, 232, 240);
            btn.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;
            btn.Margin = new Padding(2, 1, 2, 0);
            btn.Click += onClick;
            return btn;
        }

        private void BuildLoadingOverlay()
        {
            pnlWebLoading = new Panel();
            pnlWebLoading.Dock = DockStyle.Fill;
            pnlWebLoading.BackColor = Color.FromArgb(15, 23, 42);
            
            Label lblLoad = new Label();
            lblLoad.Text = "dalriren 빠른발주 PC 쇼핑몰을 여는 중입니다...\n3초 빠른발주 · 오늘의 한상 · 거래명세서 즉시 인쇄";
            lblLoad.ForeColor = Color.FromArgb(226, 232, 240);
            lblLoad.Font = new Font("Malgun Gothic", 12f, FontStyle.Bold);
            lblLoad.TextAlign = ContentAlignment.MiddleCenter;
            lblLoad.Dock = DockStyle.Fill;
            
            pnlWebLoading.Controls.Add(lblLoad);
        }

        /// <summary>
        /// Shown by ShowFallback when the WebView2 engine cannot start. Its button opens an
        /// external runtime download link in the system browser.
        /// </summary>
        private void BuildFallbackPanel()
        {
            pnlWebFallback = new Panel();
            pnlWebFallback.Dock = DockStyle.Fill;
            pnlWebFallback.BackColor = Color.FromArgb(248, 250, 252);

            Label lblFallback = new Label();
            lblFallback.Text = "이 PC에 Windows 기본 화면 구성요소가 아직 설치되어 있지 않습니다.\n\n아래 버튼을 눌러 1회만 설치하신 뒤 dalriren 빠른발주 앱을 다시 열어 주세요.";
            lblFallback.Font = new Font("Malgun Gothic", 11f, FontStyle.Bold);
            lblFallback.ForeColor = Color.FromArgb(15, 23, 42);
            lblFallback.Location = new Point(48, 48);
            lblFallback.Size = new Size(860, 110);

            Button btnInstall = new Button();
            btnInstall.Text = "Windows 기본 화면 구성요소 설치하기";
            btnInstall.Location = new Point(48, 168);
            btnInstall.Size = new Size(320, 44);
            btnInstall.FlatStyle = FlatStyle.Flat;
            btnInstall.FlatAppearance.BorderSize = 0;
            btnInstall.BackColor = Color.FromArgb(243, 115, 33);
            btnInstall.ForeColor = Color.White;
            btnInstall.Font = new Font("Malgun Gothic", 10f, FontStyle.Bold);
            btnInstall.Cursor = Cursors.Hand;
            btnInstall.Click += delegate {
                // Errors from launching the browser are ignored, so a click can never throw out of
                // the handler.
                try { OpenInDefaultBrowser("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); } catch { }
            };

            pnlWebFallback.Controls.Add(lblFallback);
            pnlWebFallback.Controls.Add(btnInstall);
        }

        private void OnShopFormLoad(object sender, EventArgs e)
        {
            // Mono raises Load again each time ShowInTaskbar recreates the window: run once.
            Load -= OnShopFormLoad;
            // Started here rather than in the constructor because SafeUiInvoke drops calls until
            // the window handle exists.
            StartWakeListener();
            if (clockTimer != null) clockTimer.Start();
            // Returns before the engine is ready. The outcome arrives later in
            // OnWebViewInitCompleted.
            InitializeWebViewAsync();

            if (startInTray)
            {
                // Under Mono, ShowInTaskbar recreates the window, which never maps once minimized.
                this.ShowInTaskbar = false;
                this.WindowState = FormWindowState.Minimized;
                this.Hide();
                // Mono shows the window once Load returns, so the hide is repeated after that.
                this.BeginInvoke((MethodInvoker)this.Hide);
            }
        }

        /// <summary>
        /// Posts work from background threads onto the UI thread without waiting. Calls are dropped
        /// after shutdown begins, after disposal, or before the handle exists. A BeginInvoke
        /// failure from a handle torn down in between is swallowed.
        /// </summary>
        private void SafeUiInvoke(MethodInvoker action)
        {
            if (isRealExit || this.IsDisposed || !this.IsHandleCreated) return;
            try
            {
                this.BeginInvoke(action);
            }
            catch { }
        }

        /// <summary>
        /// Sets the profile folder before EnsureCoreWebView2Async because CreationProperties only
        /// matter when the core is created. The handlers are attached before that call too. A
        /// synchronous failure shows the fallback at once; an asynchronous failure is reported
        /// through OnWebViewInitCompleted.
        /// </summary>
        private void InitializeWebViewAsync()
        {
            try
            {
                if (!Directory.Exists(webViewUserDataDir))
                    Directory.CreateDirectory(webViewUserDataDir);

                CoreWebView2CreationProperties props = new CoreWebView2CreationProperties();
                props.UserDataFolder = webViewUserDataDir;
                webView.CreationProperties = props;

                webView.CoreWebView2InitializationCompleted += OnWebViewInitCompleted;
                
                webView.NavigationStarting += (s, ev) => {
                    // A recognised login URL is cancelled here and handed to the default browser,
                    // so the embedded view never loads it.
                    if (TryStartExternalBrowserOAuth(ev.Uri))
                    {
                        ev.Cancel = true;
                        return;
                    }
                    if (lblStatusLeft != null)
                        lblStatusLeft.Text = "불러오는 중: " + ev.Uri;
                };

                webView.NavigationCompleted += (s, ev) => {
                    if (pnlWebLoading != null)
                        pnlWebLoading.Visible = false;
                    if (lblStatusLeft != null)
                    {
                        // Falls back to BaseUrl plus currentPath when the view has no Source yet.
                        String docUrl = (webView.Source != null) ? webView.Source.AbsoluteUri : (BaseUrl + currentPath);
                        lblStatusLeft.Text = lastKnownTitle + " (" + docUrl + ") · F5 새로고침 · Ctrl+Q 빠른발주 · Ctrl+T 항상 위";
                    }
                    // Back and forward enablement is only refreshed here, so it follows the last
                    // completed navigation.
                    if (btnBack != null) btnBack.Enabled = webView.CanGoBack;
                    if (btnForward != null) btnForward.Enabled = webView.CanGoForward;
                };

                // The returned task is not awaited. Completion is observed only through the event.
                webView.EnsureCoreWebView2Async();
            }
            catch (Exception ex)
            {
                ShowFallback(ex.Message);
            }
        }

        /// <summary>
        /// Runs once engine creation ends. On failure it shows the fallback and never navigates. On
        /// success it configures settings, routes new-window requests to popup forms, and mirrors
        /// the title and zoom into the window. It then navigates to currentPath, which a tab click
        /// made earlier may already have changed.
        /// </summary>
        private void OnWebViewInitCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess || webView.CoreWebView2 == null)
            {
                string err = (e.InitializationException != null) ? e.InitializationException.Message : "화면 엔진 초기화 실패";
                ShowFallback(err);
                return;
            }

            var core = webView.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;

            core.NewWindowRequested += (s, ev) => {
                try
                {
                    // The deferral makes WebView2 wait for the popup to supply its own view.
                    // ShopPopupForm completes it at most once, whether its engine starts or fails.
                    CoreWebView2Deferral deferral = ev.GetDeferral();
                    ShopPopupForm popup = new ShopPopupForm(ev, deferral, webViewUserDataDir, appIcon);
                    popup.Show(this);
                }
                catch { }
            };

            core.DocumentTitleChanged += (s, ev) => {
                if (!this.IsDisposed)
                {
                    // An empty title falls back to the fixed app name, so the caption is never
                    // just the suffix.
                    lastKnownTitle = string.IsNullOrEmpty(core.DocumentTitle) ? "dalriren 빠른발주" : core.DocumentTitle;
                    this.Text = lastKnownTitle + " - dalriren 빠른발주 PC";
                }
            };

            webView.ZoomFactorChanged += (s, ev) => {
                if (lblStatusZoom != null)
                    lblStatusZoom.Text = ((int)Math.Round(webView.ZoomFactor * 100)) + "%";
            };

            NavigateWeb(currentPath);
        }

        /// <summary>
        /// Returns true when uri is one of the three social-login endpoints on the site's hosts or
        /// localhost and a loopback listener was started for it; the caller then cancels the
        /// embedded navigation. Any failure stops the listener and returns false, so the navigation
        /// goes on inside WebView2.
        /// </summary>
        private bool TryStartExternalBrowserOAuth(string uri)
        {
            // A URL that already has desktopPort is left alone, so the rewritten URL built below
            // is never intercepted again if it comes back through this check.
            if (string.IsNullOrEmpty(uri) || uri.IndexOf("desktopPort=", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            Uri parsedUri;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsedUri))
                return false;

            // Only these exact host names match. Any other subdomain or host is ignored.
            bool isGaltaRia = string.Equals(parsedUri.Host, "www.galtaria.example", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(parsedUri.Host, "galtaria.example", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(parsedUri.Host, "localhost", StringComparison.OrdinalIgnoreCase);

            if (!isGaltaRia) return false;

            string path = parsedUri.AbsolutePath;
            // AbsolutePath excludes the query and the comparison is exact. So /api/auth/kakao?x=1
            // matches, but /api/auth/kakao/ does not.
            bool isOAuthTarget = string.Equals(path, "/api/auth/naver", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(path, "/api/auth/kakao", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(path, "/api/auth/google", StringComparison.OrdinalIgnoreCase);

            if (!isOAuthTarget) return false;

            try
            {
                // Stops any earlier attempt's listener first, which makes its wait thread exit at
                // its next check.
                StopActiveAuthListener(null);

                // 16 random bytes become a 32-character lowercase hex nonce. For example, bytes
                // 0x0a and 0xff give "0aff".
                byte[] nonceBytes = new byte[16];
                using (var rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(nonceBytes);
                }
                var sb = new StringBuilder(32);
                for (int j = 0; j < nonceBytes.Length; j++) sb.Append(nonceBytes[j].ToString("x2"));
                string nonce = sb.ToString();

                // Port 0 lets the OS choose a free loopback port, which is read back from
                // LocalEndpoint after Start.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;

                // Published before the wait thread starts, because that thread exits at once if
                // activeAuthListener is not its own listener.
                lock (authListenerLock)
                {
                    activeAuthListener = listener;
                }

                // Keeps only scheme, host and port, so the later claim URL goes to the same origin
                // that started the login.
                string authority = parsedUri.GetLeftPart(UriPartial.Authority);
                // Uses & when a query already exists. For example, /api/auth/google?next=x becomes
                // ?next=x&desktopPort=51234&desktopNonce=… after it.
                string sep = uri.Contains("?") ? "&" : "?";
                string oauthUrl = uri + sep + "desktopPort=" + port + "&desktopNonce=" + Uri.EscapeDataString(nonce);

                // A background thread, so a pending login wait never keeps the process alive.
                var th = new Thread(() => RunLoopbackAuthWait(listener, nonce, authority));
                th.IsBackground = true;
                th.Start();

                if (lblStatusLeft != null)
                    lblStatusLeft.Text = "기본 브라우저(크롬/엣지)에서 1클릭 로그인을 진행해 주세요...";

                // If this throws, the catch below stops the listener, which also ends the wait
                // thread.
                OpenInDefaultBrowser(oauthUrl);
                return true;
            }
            catch
            {
                StopActiveAuthListener(null);
                return false;
            }
        }

        private static void OpenInDefaultBrowser(string url)
        {
            // Mono's shell execute hands no URL to the desktop's opener, so there xdg-open is
            // called by name.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", "\"" + url + "\"");
            else Process.Start(url);
        }

        /// <summary>
        /// Polls the listener for up to 180 seconds and serves one connection at a time. It reads
        /// the request line and skips the headers. Only /galtaria-auth with a non-empty ticket and
        /// the exact nonce gets a 200; every other request gets a 404 and the wait goes on. On
        /// success it stops the listener and asks the UI thread to restore the window and load the
        /// claim URL. It also ends on app exit or when a newer attempt replaces its listener, and
        /// its own listener is stopped on the way out.
        /// </summary>
        private void RunLoopbackAuthWait(TcpListener listener, string expectedNonce, string authority)
        {
            DateTime endTime = DateTime.UtcNow.AddSeconds(180);
            try
            {
                while (!isRealExit && DateTime.UtcNow < endTime)
                {
                    bool stillActive;
                    lock (authListenerLock)
                    {
                        stillActive = activeAuthListener == listener;
                    }

                    if (!stillActive) return;
                    // Pending plus a 100 ms sleep lets the loop recheck exit, timeout and
                    // replacement instead of blocking inside AcceptTcpClient.
                    if (!listener.Pending())
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    // A connection that fails, such as a browser's spare one that sends no request
                    // until the read times out, is dropped and the loop waits for the next one.
                    try
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            // Bounds how long one silent connection can hold up the
                            // single-threaded loop.
                            client.ReceiveTimeout = 3000;
                            NetworkStream ns = client.GetStream();
                        
                            using (StreamReader sr = new StreamReader(ns, Encoding.ASCII))
                            {
                                // A connection closed before sending anything gives null, which is
                                // treated as an empty request line.
                                string reqLine = sr.ReadLine() ?? "";
                                string line;
                                // Headers are read and discarded, up to the blank line or the end
                                // of the stream.
                                do { line = sr.ReadLine(); } while (!string.IsNullOrEmpty(line));

                                // A request line such as "GET /galtaria-auth?ticket=t&nonce=n HTTP/1.1"
                                // yields the target in parts[1]. A malformed line defaults to "/",
                                // which gets the 404 reply.
                                string[] parts = reqLine.Split(' ');
                                string reqTarget = (parts.Length >= 2) ? parts[1] : "/";

                                if (reqTarget.StartsWith("/galtaria-auth", StringComparison.OrdinalIgnoreCase))
                                {
                                    string ticket = ExtractQueryParam(reqTarget, "ticket");
                                    string nonce = ExtractQueryParam(reqTarget, "nonce");

                                    // The ordinal comparison also rejects a missing nonce, because
                                    // ExtractQueryParam then returns an empty string that never
                                    // equals the 32-character value.
                                    if (!string.IsNullOrEmpty(ticket) && string.Equals(nonce, expectedNonce, StringComparison.Ordinal))
                                    {
                                        WriteLoopbackHtml(ns, 200, "dalriren 빠른발주 PC 로그인이 완료되었습니다!<br>이제 PC 앱에서 바로 이용하실 수 있습니다. (이 창은 닫으셔도 됩니다)");
                                    
                                        // Stops the listener only if it is still current. The
                                        // finally block repeats the call with no further effect.
                                        StopActiveAuthListener(listener);
                                    
                                        // The ticket is escaped again because ExtractQueryParam
                                        // returned it decoded.
                                        string claimUrl = authority + "/api/auth/desktop-claim?ticket=" + Uri.EscapeDataString(ticket);
                                    
                                        SafeUiInvoke(() => {
                                            RestoreFromTray();
                                            NavigateWeb(claimUrl);
                                        });
                                        return;
                                    }
                                }

                                // Also reached for the right path when the ticket is empty or the
                                // nonce differs.
                                WriteLoopbackHtml(ns, 404, "잘못된 요청입니다.");
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
            catch
            {
            }
            finally
            {
                StopActiveAuthListener(listener);
            }
        }

        /// <summary>
        /// With null, stops whatever listener is current. With a listener, stops it only if it is
        /// still current, so a finishing wait thread cannot stop a newer attempt's listener. Stop
        /// runs outside the lock, and its errors are ignored.
        /// </summary>
        private void StopActiveAuthListener(TcpListener onlyIfMatches)
        {
            TcpListener stopTarget = null;
            lock (authListenerLock)
            {
                if (onlyIfMatches == null || activeAuthListener == onlyIfMatches)
                {
                    stopTarget = activeAuthListener;
                    activeAuthListener = null;
                }
            }
            if (stopTarget != null)
            {
                try { stopTarget.Stop(); } catch { }
            }
        }

        /// <summary>
        /// Returns the decoded value of the first pair whose decoded key equals paramName exactly.
        /// It returns an empty string when there is no query or no match. Pairs with no '=' or an
        /// empty key are skipped. Plus signs become spaces before unescaping. For example, from
        /// /galtaria-auth?ticket=a%2Bb&amp;nonce=x, ticket gives "a+b" and nonce gives "x".
        /// </summary>
        private static string ExtractQueryParam(string reqTarget, string paramName)
        {
            int qIdx = reqTarget.IndexOf('?');
            // A '?' as the final character counts as an empty query.
            if (qIdx < 0 || qIdx + 1 >= reqTarget.Length) return "";
            string queryString = reqTarget.Substring(qIdx + 1);
            string[] pairs = queryString.Split('&');
            for (int i = 0; i < pairs.Length; i++)
            {
                int eqIdx = pairs[i].IndexOf('=');
                if (eqIdx > 0)
                {
                    string k = Uri.UnescapeDataString(pairs[i].Substring(0, eqIdx).Replace('+', ' '));
                    if (string.Equals(k, paramName, StringComparison.Ordinal))
                    {
                        return Uri.UnescapeDataString(pairs[i].Substring(eqIdx + 1).Replace('+', ' '));
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Writes a complete HTTP/1.1 response by hand. Content-Length counts the UTF-8 body bytes
        /// rather than characters, because the Korean text and the emoji take several bytes each.
        /// Any status other than 200 is labelled Not Found. The page scripts a window close after
        /// 1.2 seconds.
        /// </summary>
        private static void WriteLoopbackHtml(NetworkStream ns, int statusCode, string messageHtml)
        {
            string html = "<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\"><title>dalriren 로그인 완료</title></head>" +
                          "<body style=\"font-family:'Malgun Gothic',sans-serif;background:#0F172A;color:#F8FAFC;display:flex;align-items:center;justify-content:center;height:100vh;margin:0;text-align:center;\">" +
                          "<div style=\"background:#1E293B;padding:36px 42px;border-radius:20px;border:1px solid #334155;max-width:460px;\">" +
                          "<div style=\"font-size:28px;margin-bottom:12px;\">✅</div>" +
                          "<div style=\"font-size:16px;font-weight:700;line-height:1.6;\">" + messageHtml + "</div>" +
                          "<script>setTimeout(function(){window.close();},1200);</script>" +
                          "</div></body></html>";
            
            byte[] bodyBytes = Encoding.UTF8.GetBytes(html);
            string statusText = (statusCode == 200) ? "OK" : "Not Found";
            string header = string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {2}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n",
                                          statusCode, statusText, bodyBytes.Length);
            
            // Header bytes are ASCII; only the body is UTF-8.
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);
            ns.Write(headerBytes, 0, headerBytes.Length);
            ns.Write(bodyBytes, 0, bodyBytes.Length);
            ns.Flush();
        }

        /// <summary>
        /// Hides the loading overlay and the WebView2 and raises the install panel. The error text
        /// appears only in the status bar.
        /// </summary>
        private void ShowFallback(string msg)
        {
            if (pnlWebLoading != null) pnlWebLoading.Visible = false;
            if (webView != null) webView.Visible = false;
            if (pnlWebFallback != null)
            {
                pnlWebFallback.Visible = true;
                pnlWebFallback.BringToFront();
            }
            if (lblStatusLeft != null) lblStatusLeft.Text = "화면 구성요소 확인 필요: " + msg;
        }

        /// <summary>
        /// Does nothing until the core exists, so early calls are dropped rather than queued;
        /// OnWebViewInitCompleted later navigates to currentPath. Paths starting with http, in any
        /// case, are used as full URLs, such as the claim URL. Other paths like /cart are appended
        /// to BaseUrl.
        /// </summary>
        private void NavigateWeb(string path)
        {
            if (webView == null || webView.CoreWebView2 == null) return;
            try
            {
                webView.CoreWebView2.Navigate(path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : (BaseUrl + path));
            }
            catch { }
        }

        private void UpdateNavStyles()
        {
            for (int i = 0; i < navItems.Count; i++)
            {
                ShopNavItem item = navItems[i];
                // The key match ignores case. A currentNavKey that matches no tab leaves every tab
                // in the inactive colours.
                bool isActive = string.Equals(item.Key, currentNavKey, StringComparison.OrdinalIgnoreCase);
                item.NavButton.BackColor = isActive ? Color.FromArgb(243, 115, 33) : Color.FromArgb(30, 41, 59);
                item.NavButton.ForeColor = isActive ? Color.White : Color.FromArgb(203, 213, 225);
            }
        }

        /// <summary>
        /// Shared by the ribbon button and Ctrl+T. The button's colours and caption follow the new
        /// TopMost value.
        /// </summary>
        private void ToggleTopMostPin()
        {
            this.TopMost = !this.TopMost;
            btnPinTopMost.BackColor = this.TopMost ? Color.FromArgb(243, 115, 33) : Color.FromArgb(30, 41, 59);
            btnPinTopMost.ForeColor = this.TopMost ? Color.White : Color.FromArgb(226, 232, 240);
            btnPinTopMost.Text = this.TopMost ? "📌 고정됨" : "📌 항상 위";
        }

        /// <summary>
        /// Every menu entry restores the window first. The quick-order and cart entries then update
        /// the tab state before navigating, the same way a tab click does. The icon is visible from
        /// the start, even when the window opens normally.
        /// </summary>
        private void InitializeTrayIcon()
        {
            trayMenu = new ContextMenuStrip();
            
            ToolStripMenuItem openItem = new ToolStripMenuItem("dalriren 빠른발주 열기");
            openItem.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
            openItem.Click += delegate { RestoreFromTray(); };

            ToolStripMenuItem quickOrderItem = new ToolStripMenuItem("⚡ 3초 빠른발주 바로가기");
            quickOrderItem.Click += delegate {
                RestoreFromTray();
                currentNavKey = "quick";
                currentPath = "/quick-order";
                UpdateNavStyles();
                NavigateWeb("/quick-order");
            };

            ToolStripMenuItem cartItem = new ToolStripMenuItem("🛒 장바구니 열기");
            cartItem.Click += delegate {
                RestoreFromTray();
                currentNavKey = "cart";
                currentPath = "/cart";
                UpdateNavStyles();
                NavigateWeb("/cart");
            };

            ToolStripMenuItem exitItem = new ToolStripMenuItem("완전 종료");
            exitItem.Click += delegate { RealExitApplication(); };

            trayMenu.Items.Add(openItem);
            trayMenu.Items.Add(quickOrderItem);
            trayMenu.Items.Add(cartItem);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(exitItem);

            trayIcon = new NotifyIcon();
            trayIcon.Icon = (appIcon != null) ? appIcon : SystemIcons.Application;
            trayIcon.Text = "dalriren 빠른발주 PC (식자재 B2B 전용)";
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += delegate { RestoreFromTray(); };
        }

        /// <summary>
        /// Background thread that blocks on the wake event. Each signal, whether from a second
        /// launch or from CleanupOnExit, either restores the window through SafeUiInvoke or, once
        /// isRealExit is set, ends the loop. A failed wait, such as on a disposed handle, also ends
        /// it.
        /// </summary>
        private void StartWakeListener()
        {
            wakeListenerThread = new Thread(() => {
                while (!isRealExit)
                {
                    try
                    {
                        wakeEvent.WaitOne();
                        if (isRealExit) break;
                        SafeUiInvoke(RestoreFromTray);
                    }
                    catch { break; }
                }
            });
            wakeListenerThread.IsBackground = true;
            wakeListenerThread.Start();
        }

        /// <summary>
        /// Only a user close before real exit turns into hiding. Closes for other reasons, such as
        /// Windows shutdown or the Application.Exit call, fall through to cleanup.
        /// </summary>
        private void OnShopFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!isRealExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                MinimizeToTray(true);
                return;
            }
            isRealExit = true;
            CleanupOnExit();
        }

        /// <summary>
        /// Receives true from the close path and false from the ribbon button, so the balloon
        /// appears only the first time the close button hides the window.
        /// </summary>
        private void MinimizeToTray(bool fromCloseButton)
        {
            // ShowInTaskbar comes first: under Mono its change recreates the window, undoing Hide().
            this.ShowInTaskbar = false;
            this.Hide();
            if (fromCloseButton && !shownTrayTipOnce && trayIcon != null)
            {
                shownTrayTipOnce = true;
                try
                {
                    trayIcon.ShowBalloonTip(2400, "dalriren 빠른발주가 트레이에서 대기 중입니다", 
                                            "트레이 아이콘을 더블클릭하면 즉시 발주 화면이 열립니다.", 
                                            ToolTipIcon.Info);
                }
                catch { }
            }
        }

        /// <summary>
        /// Reverses MinimizeToTray. Show comes first, then the taskbar entry, then un-minimising,
        /// since tray startup left WindowState at Minimized, and finally activation.
        /// </summary>
        private void RestoreFromTray()
        {
            this.Show();
            this.ShowInTaskbar = true;
            if (this.WindowState == FormWindowState.Minimized)
                this.WindowState = FormWindowState.Normal;
            this.Activate();
            this.BringToFront();
        }

        /// <summary>
        /// isRealExit is set before Application.Exit so the FormClosing it triggers skips the
        /// hide-to-tray path. Cleanup then runs a second time from that handler.
        /// </summary>
        private void RealExitApplication()
        {
            isRealExit = true;
            CleanupOnExit();
            Application.Exit();
        }

        /// <summary>
        /// Stops any login listener and signals the wake event so the listener thread sees
        /// isRealExit and quits. It then stops the clock and hides and disposes the tray icon.
        /// </summary>
        private void CleanupOnExit()
        {
            StopActiveAuthListener(null);
            try { wakeEvent.Set(); } catch { }
            try
            {
                if (clockTimer != null)
                {
                    clockTimer.Stop();
                    clockTimer.Dispose();
                }
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles shortcuts at form level, before the focused control sees them. Reload, quick
        /// order and pin always consume the key. Alt+arrows are consumed only when history allows.
        /// Zoom keys work only once the core exists, stepping by 0.1 between 0.5 and 2.0; for
        /// example, 1.95 plus 0.1 is capped at 2.0. Any other key goes to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F5 || keyData == (Keys.Control | Keys.R))
            {
                if (webView != null && webView.CoreWebView2 != null) webView.Reload();
                return true;
            }
            if (keyData == (Keys.Control | Keys.Q))
            {
                currentNavKey = "quick";
                currentPath = "/quick-order";
                UpdateNavStyles();
                NavigateWeb("/quick-order");
                return true;
            }
            if (keyData == (Keys.Control | Keys.T))
            {
                ToggleTopMostPin();
                return true;
            }
            if (keyData == (Keys.Alt | Keys.Left) && webView != null && webView.CanGoBack)
            {
                webView.GoBack(); return true;
            }
            if (keyData == (Keys.Alt | Keys.Right) && webView != null && webView.CanGoForward)
            {
                webView.GoForward(); return true;
            }

            if (webView != null && webView.CoreWebView2 != null)
            {
                if (keyData == (Keys.Control | Keys.Oemplus) || keyData == (Keys.Control | Keys.Add))
                {
                    webView.ZoomFactor = Math.Min(2.0, webView.ZoomFactor + 0.1);
                    return true;
                }
                if (keyData == (Keys.Control | Keys.OemMinus) || keyData == (Keys.Control | Keys.Subtract))
                {
                    webView.ZoomFactor = Math.Max(0.5, webView.ZoomFactor - 0.1);
                    return true;
                }
                if (keyData == (Keys.Control | Keys.D0) || keyData == (Keys.Control | Keys.NumPad0))
                {
                    webView.ZoomFactor = 1.0;
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
