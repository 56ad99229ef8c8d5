// Stand-in for CefSharp.WinForms.ChromiumWebBrowser (no browser engine): a plain control that paints the
// address it was given, records the scripts it is asked to run and keeps the objects registered for the page.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly List<string> executedScripts = new List<string>();
        private string address;

        public ChromiumWebBrowser(string address)
        {
            this.address = address;
            JavascriptObjectRepository = new JavascriptObjectRepository();
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            BackColor = Color.White;
        }

        /// <summary>The address currently loaded.</summary>
        public string Address
        {
            get { return address; }
        }

        public JavascriptObjectRepository JavascriptObjectRepository { get; private set; }

        /// <summary>
        /// Stand-in only (CefSharp has no such member): every script the page was asked to run, in order.
        /// Lock the list itself when reading it from another thread.
        /// </summary>
        public List<string> ExecutedScripts
        {
            get { return executedScripts; }
        }

        /// <summary>Loads the given address: here it only becomes the address shown.</summary>
        public void Load(string url)
        {
            address = url;
            if (IsHandleCreated)
            {
                BeginInvoke(new MethodInvoker(Invalidate));
            }
        }

        internal void RecordScript(string script)
        {
            lock (executedScripts)
            {
                executedScripts.Add(script);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, address ?? "", Font, ClientRectangle, ForeColor,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
