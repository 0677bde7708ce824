/*
 * Shows a modal WPF window that hosts a WebView2 browser for an OAuth2 login and returns the URL
 * the login redirects to. ShowAsync opens the window at startUrl and watches every navigation
 * start; the first one whose URI begins with endUrl becomes the result. A TaskCompletionSource
 * collects the single outcome: that URI, null when the user closes the window, or the exception
 * from WebView2 setup. TrySet calls mean only the first outcome counts.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Web.WebView2.Core;
using System.Windows;

namespace OneVisionConverter.VisionBuilder
{
    public class OAuth2Browser
    {
        private readonly CoreWebView2Environment _env;
        /// <summary>
        /// Uses System.Windows.Size, given in device-independent units.
        /// </summary>
        public Size WindowSize { get; set; } = new Size(1024, 768);

        public OAuth2Browser( CoreWebView2Environment env)
        {
            _env = env;
        }

        public async Task<string> ShowAsync( string startUrl, string endUrl)
        {
            
            var tcs = new TaskCompletionSource<string>();
            var webUi = new Microsoft.Web.WebView2.Wpf.WebView2();
            var hostWindow = new Window
            {
                Title = "Login",
                Width = WindowSize.Width,
                Height = WindowSize.Height,
                Content = webUi,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };

            hostWindow.Closing += (s, e) =>
            {
                if (!tcs.Task.IsCompleted)
                    tcs.TrySetResult(null);
            };

            webUi.NavigationStarting += (s, e) =>
            {
                // Navigations to other URLs, such as the provider's own pages, pass through
                // untouched.
                if (!e.Uri.StartsWith(endUrl)) return;

                // The whole URI is returned, including any query string, and the window is closed
                // instead of loading the page.
                tcs.TrySetResult(e.Uri);
                hostWindow.Close();
            };

            // WebView2 is initialised only after rendering, because it needs a live window handle.
            // A failed initialisation ends the login with its exception rather than a blank window.
            hostWindow.ContentRendered += async (s, e) =>
            {
                try
                {
                    await webUi.EnsureCoreWebView2Async(_env);
                    webUi.CoreWebView2.Navigate(startUrl);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                    hostWindow.Close();
                }
            };

            // Blocks inside a nested message loop until the window closes, which happens only
            // after the task has an outcome or through the Closing handler, which then sets null.
            hostWindow.ShowDialog();

            // Wait for the AuthTask with response URL to succeed or fail
            return await tcs.Task;
        }
    }
}
