// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core): the Windows renderer can't start
// here, so this keeps a page history and raises the runtime's events without loading any page.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly List<string> history = new List<string>();
        private int current = -1;

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public string DocumentTitle { get; private set; } = "";

        public string Source => current >= 0 ? history[current] : "about:blank";

        public bool CanGoBack => current > 0;

        public bool CanGoForward => current < history.Count - 1;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> WindowCloseRequested;

        public void Navigate(string uri)
        {
            if (!Start(uri)) return;
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(uri);
            current++;
            Complete();
        }

        public void GoBack() { if (CanGoBack) MoveTo(current - 1); }

        public void GoForward() { if (CanGoForward) MoveTo(current + 1); }

        public void Reload() { if (current >= 0) MoveTo(current); }

        /// <summary>Stands in for the page calling window.open(uri).</summary>
        public void OpenWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            args.HandlerReturned();
        }

        /// <summary>Stands in for the page calling window.close().</summary>
        public void CloseWindow() => WindowCloseRequested?.Invoke(this, null);

        private void MoveTo(int index)
        {
            if (!Start(history[index])) return;
            current = index;
            Complete();
        }

        private bool Start(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            return !args.Cancel;
        }

        private void Complete()
        {
            // No page is loaded, so the title is the URL, as for an untitled page.
            DocumentTitle = history[current];
            DocumentTitleChanged?.Invoke(this, null);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2Deferral
    {
        private readonly Action onComplete;

        internal CoreWebView2Deferral(Action onComplete) { this.onComplete = onComplete; }

        public void Complete() => onComplete();
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception error) { InitializationException = error; }

        public bool IsSuccess => InitializationException == null;

        public Exception InitializationException { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }

        public string Uri { get; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        private CoreWebView2Deferral deferral;

        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }

        public string Uri { get; }

        public CoreWebView2 NewWindow { get; set; }

        public bool Handled { get; set; }

        public CoreWebView2Deferral GetDeferral() => deferral ?? (deferral = new CoreWebView2Deferral(Open));

        // Without a deferral the request is settled when the handler returns.
        internal void HandlerReturned() { if (deferral == null) Open(); }

        /// <summary>
        /// Handled is ignored here: with no NewWindow set nothing opens, whereas WebView2 opens its
        /// own popup window when Handled stays false.
        /// </summary>
        private void Open() => NewWindow?.Navigate(Uri);
    }
}
