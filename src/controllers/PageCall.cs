using GARSATO.CoDesign.lib;
using System;
using System.Windows.Forms;

namespace GARSATO.CoDesign.controllers
{
    /// <summary>
    /// What the web-page panels share: the page address with the signed-in user, and running the
    /// page's calls on the panel's UI thread (the browser calls its registered objects on a thread of
    /// its own).
    /// </summary>
    internal static class PageCall
    {
        /// <summary>
        /// The name every panel registers its page object under; the page reaches it as
        /// window.CoDesign.
        /// </summary>
        internal const string ObjectName = "CoDesign";

        /// <summary>
        /// WebHost + path + "?userId=...&amp;token=..." for the signed-in user, e.g.
        /// "http://127.0.0.1:18080/Task/Index?userId=u1001&amp;token=token-u1001".
        /// </summary>
        internal static string PageAddress(string path)
        {
            string host = config.Instance().WebHost ?? "";
            if (host.EndsWith("/") && path.StartsWith("/"))
            {
                host = host.TrimEnd('/');
            }
            return AddUser(host + path);
        }

        /// <summary>
        /// Address of a page shown in the details palette. A path without a host is taken from the
        /// web service; the user's id and token are added only to the web service's own pages, and
        /// only when the address does not carry a token yet.
        /// </summary>
        internal static string DetailsAddress(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            string host = (config.Instance().WebHost ?? "").TrimEnd('/');
            if (!url.Contains("://"))
            {
                url = host + (url.StartsWith("/") ? "" : "/") + url;
            }
            if (host != "" && url.StartsWith(host, StringComparison.OrdinalIgnoreCase)
                && url.IndexOf("token=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                url = AddUser(url);
            }
            return url;
        }

        private static string AddUser(string url)
        {
            return url + (url.Contains("?") ? "&" : "?")
                + "userId=" + Uri.EscapeDataString(UserHelper.GetUserId() ?? "")
                + "&token=" + Uri.EscapeDataString(UserHelper.GetUserToken() ?? "");
        }

        /// <summary>Runs the call on the control's UI thread and waits for it.</summary>
        internal static void OnUiThread(Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>Runs the call on the control's UI thread and returns its answer.</summary>
        internal static T OnUiThread<T>(Control control, Func<T> func)
        {
            if (control.InvokeRequired)
            {
                return (T)control.Invoke(func);
            }
            return func();
        }

        /// <summary>
        /// Escapes a value for a single-quoted JavaScript string: backslashes first, then quotes and
        /// line breaks, so a'b becomes a\'b.
        /// </summary>
        internal static string EscapeJs(string value)
        {
            if (value == null)
            {
                return "";
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
