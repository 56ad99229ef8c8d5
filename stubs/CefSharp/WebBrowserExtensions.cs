// Stand-in for CefSharp's WebBrowserExtensions (no browser engine): running a script only records it.
using System;

namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        /// <summary>
        /// Asks the page to run a script without waiting for it. There is no script engine here: the
        /// script is added, in order, to the browser's <c>ExecutedScripts</c>.
        /// </summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            if (browser == null)
            {
                throw new ArgumentNullException(nameof(browser));
            }
            var chromium = browser as CefSharp.WinForms.ChromiumWebBrowser;
            if (chromium == null)
            {
                throw new NotSupportedException("The CefSharp stand-in runs scripts only in its ChromiumWebBrowser.");
            }
            chromium.RecordScript(script);
        }
    }
}
