/*
 * Converts a local HTML file to PDF by hosting a WebView2 control in a 1×1 off-screen WPF window,
 * navigating to the file and calling PrintToPdfAsync once navigation completes. A
 * TaskCompletionSource carries the print result from the event handler back to the awaiting
 * method, which races it against a 25-second delay. A missing file, any exception, a timeout or a
 * failed print all return false, and the finally block closes the window on every path. Because it
 * creates a WPF window, it has to be called on an STA UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// Renders an HTML file to PDF using the Microsoft Edge WebView2 engine (Direct printing to PDF).
/// </summary>
public static class HtmlToPdfService
{
    public static async Task<bool> RenderHtmlFileToPdfAsync(string htmlPath, string pdfPath)
    {
        if (string.IsNullOrWhiteSpace(htmlPath) || !File.Exists(htmlPath)) return false;

        System.Windows.Window? window = null;
        
        try
        {
            var web = new WebView2 { Width = 794, Height = 1123 }; // Approx A4 dimensions at 96 DPI
            window = new System.Windows.Window
            {
                Width = 1,
                Height = 1,
                WindowStyle = System.Windows.WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false,
                Left = -10000, // off-screen
                Top = -10000
            };
            window.Content = web;

            window.Show();
            await web.EnsureCoreWebView2Async();
            var tcs = new TaskCompletionSource<bool>();

            // Unsubscribes itself first so printing starts only once, then starts the print
            // without awaiting it; PrintAsync reports its outcome through tcs.
            void OnNavigationCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e)
            {
                web.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                _ = PrintAsync();
            }

            async Task PrintAsync()
            {
                try
                {
                    // Background printing is turned on so CSS background colours and images appear
                    // in the PDF.
                    var printSettings = web.CoreWebView2.Environment.CreatePrintSettings();
                    printSettings.ShouldPrintBackgrounds = true;
                    var success = await web.CoreWebView2.PrintToPdfAsync(pdfPath, printSettings);
                    tcs.TrySetResult(success);
                }
                catch
                {
                    tcs.TrySetResult(false);
                }
            }

            // The handler is attached before Navigate so that the completion event cannot be
            // missed.
            web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            // new Uri turns an absolute path into a file URI; a relative path throws here, which
            // the outer catch turns into false.
            web.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);

            // Safeguard against hanging indefinitely (25s timeout)
            var timeout = Task.Delay(TimeSpan.FromSeconds(25));
            // On timeout the method returns false and closes the window, even though the print
            // started by the handler may still be running.
            if (await Task.WhenAny(tcs.Task, timeout) == tcs.Task)
            {
                return tcs.Task.Result;
            }

            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                // Exceptions while closing are swallowed so that they cannot replace the result
                // already returned.
                window?.Close();
            }
            catch
            {
                // ignore close exceptions
            }
        }
    }
}
