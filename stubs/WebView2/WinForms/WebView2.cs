// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.WinForms): the Windows renderer can't
// start here, so this control shows the current page's title and URL instead of the page.
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        private Task initialization;
        private double zoomFactor = 1.0;

        public WebView2()
        {
            BackColor = Color.White;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Read-only in this stub. Setting the real control's Source starts a navigation.
        /// </summary>
        public Uri Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);

        public bool CanGoBack => CoreWebView2 != null && CoreWebView2.CanGoBack;

        public bool CanGoForward => CoreWebView2 != null && CoreWebView2.CanGoForward;

        public double ZoomFactor
        {
            get => zoomFactor;
            set
            {
                if (value == zoomFactor) return;
                zoomFactor = value;
                Invalidate();
                ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler ZoomFactorChanged;

        /// <summary>
        /// Makes the user data folder and the core. The result is raised on the calling (UI)
        /// thread after this returns; a second call returns the first call's task.
        /// </summary>
        public Task EnsureCoreWebView2Async(object environment = null)
        {
            // The environment argument is ignored in this stub. The real control builds its core
            // from the given environment.
            if (initialization != null) return initialization;
            CoreWebView2 core = null;
            Exception error = null;
            try
            {
                string folder = CreationProperties?.UserDataFolder;
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                core = new CoreWebView2();
                core.NavigationStarting += (s, e) => NavigationStarting?.Invoke(this, e);
                core.NavigationCompleted += (s, e) => { Invalidate(); NavigationCompleted?.Invoke(this, e); };
            }
            catch (Exception ex)
            {
                error = ex;
            }
            var done = new TaskCompletionSource<bool>();
            initialization = done.Task;
            (SynchronizationContext.Current ?? new SynchronizationContext()).Post(delegate
            {
                CoreWebView2 = core;
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(error));
                done.SetResult(error == null);
            }, null);
            return initialization;
        }

        public void GoBack() => CoreWebView2?.GoBack();

        public void GoForward() => CoreWebView2?.GoForward();

        public void Reload() => CoreWebView2?.Reload();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            using (var titleFont = new Font(Font.FontFamily, (float)(14 * zoomFactor), FontStyle.Bold))
            using (var urlFont = new Font(Font.FontFamily, (float)(10 * zoomFactor)))
            {
                e.Graphics.DrawString(CoreWebView2.DocumentTitle, titleFont, Brushes.Black, 24, 24);
                e.Graphics.DrawString(CoreWebView2.Source, urlFont, Brushes.DimGray, 24, 24 + titleFont.Height + 8);
            }
        }
    }
}
