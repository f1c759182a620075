/*
 * Holds the small record type for ribbon tabs and the window that serves a WebView2 new-window
 * request. The popup starts its own engine on Load using the shared profile folder. When that
 * succeeds, its engine is handed to the request as the new window. In every outcome, including a
 * failed start or closing the form first, the opener's deferral is completed at most once.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GalsaRo
{
    /// <summary>
    /// One entry per ribbon tab, created by AddTab and styled by UpdateNavStyles.
    /// </summary>
    internal sealed class ShopNavItem
    {
        public string Key;
        public string Label;
        public string Path;
        public Button NavButton;
    }

    // 외부 링크 클릭 / JS window.open 으로 뜨는 팝업 창.
    internal sealed class ShopPopupForm : Form
    {
        private readonly WebView2 popupWebView;
        private readonly CoreWebView2NewWindowRequestedEventArgs newWindowArgs;
        private readonly CoreWebView2Deferral deferral;
        private readonly string userDataDir;
        /// <summary>
        /// Makes CompleteDeferralSafe act only once across a Load failure, the end of
        /// initialisation, and closing.
        /// </summary>
        private bool deferralCompleted;

        public ShopPopupForm(CoreWebView2NewWindowRequestedEventArgs args, CoreWebView2Deferral def, string userDataFolder, Icon appIcon)
        {
            newWindowArgs = args;
            deferral = def;
            userDataDir = userDataFolder;

            Text = "마음픽 빠른발주 - 새 창 / 인쇄";
            Width = 960;
            Height = 760;
            StartPosition = FormStartPosition.CenterParent;
            if (appIcon != null) Icon = appIcon;

            popupWebView = new WebView2();
            popupWebView.Dock = DockStyle.Fill;
            CoreWebView2CreationProperties props = new CoreWebView2CreationProperties();
            // Same folder as the main window, so the popup runs in the same profile.
            props.UserDataFolder = userDataDir;
            popupWebView.CreationProperties = props;
            popupWebView.CoreWebView2InitializationCompleted += OnPopupInitCompleted;
            Controls.Add(popupWebView);

            Load += delegate
            {
                try { popupWebView.EnsureCoreWebView2Async(null); }
                catch { CompleteDeferralSafe(); }
            };
            FormClosing += delegate { CompleteDeferralSafe(); };
        }

        /// <summary>
        /// NewWindow is assigned before the deferral completes, which is why completion sits in
        /// finally after it. On failure the deferral is still completed, just without a new window
        /// assigned.
        /// </summary>
        private void OnPopupInitCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                if (e.IsSuccess && popupWebView.CoreWebView2 != null)
                {
                    popupWebView.CoreWebView2.DocumentTitleChanged +=
                        delegate { if (!IsDisposed) Text = string.IsNullOrEmpty(popupWebView.CoreWebView2.DocumentTitle) ? "마음픽 빠른발주" : popupWebView.CoreWebView2.DocumentTitle; };
                    // A script's window.close in the popup page closes this form.
                    popupWebView.CoreWebView2.WindowCloseRequested += delegate { if (!IsDisposed) Close(); };
                    newWindowArgs.NewWindow = popupWebView.CoreWebView2;
                    newWindowArgs.Handled = true;
                }
            }
            catch { }
            finally { CompleteDeferralSafe(); }
        }

        private void CompleteDeferralSafe()
        {
            if (deferralCompleted) return;
            deferralCompleted = true;
            try { if (deferral != null) deferral.Complete(); } catch { }
        }
    }
}
