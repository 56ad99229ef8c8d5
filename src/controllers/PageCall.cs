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
            return config.Instance().WebHost + path
                + "?userId=" + Uri.EscapeDataString(UserHelper.GetUserId())
                + "&token=" + Uri.EscapeDataString(UserHelper.GetUserToken());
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
    }
}
