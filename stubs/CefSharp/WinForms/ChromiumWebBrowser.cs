// Stand-in for CefSharp.WinForms.ChromiumWebBrowser (no browser engine): a plain control that paints the
// address it was given, records the scripts it is asked to run and keeps the objects registered for the page.
// A box at its bottom takes the page's calls typed by hand (see CallFromPage), as there is no page here.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly List<string> executedScripts = new List<string>();
        private string address;
        private readonly TextBox pageCall = new TextBox { Dock = DockStyle.Bottom };

        public ChromiumWebBrowser(string address)
        {
            this.address = address;
            JavascriptObjectRepository = new JavascriptObjectRepository();
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            BackColor = Color.White;
            pageCall.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    pageCall.BackColor = CallFromPage(pageCall.Text) ? SystemColors.Window : Color.MistyRose;
                }
            };
            Controls.Add(pageCall);
        }

        /// <summary>
        /// Stand-in only: makes a call of the page's script on a registered object, typed as the script
        /// would write it, e.g. <c>CoDesign.ShowMenu("1", 1, 3, 1, "W111_2", "", "")</c> (strings quoted,
        /// numbers bare). As in a browser, the call runs on a thread of its own. False when no registered
        /// object has such a method or an argument does not fit it.
        /// </summary>
        public bool CallFromPage(string line)
        {
            Match m = Regex.Match(line.Trim(), @"^(\w+)\.(\w+)\((.*)\);?$");
            object target = m.Success ? JavascriptObjectRepository.GetBoundObject(m.Groups[1].Value) : null;
            if (target == null)
            {
                return false;
            }
            string[] args = Regex.Matches(m.Groups[3].Value, @"""((?:[^""\\]|\\.)*)""|[^,\s]+").Cast<Match>()
                .Select(a => a.Groups[1].Success ? Regex.Unescape(a.Groups[1].Value) : a.Value).ToArray();
            var method = target.GetType().GetMethods().FirstOrDefault(x => x.Name == m.Groups[2].Value && x.GetParameters().Length == args.Length);
            if (method == null)
            {
                return false;
            }
            object[] values;
            try
            {
                values = method.GetParameters().Select((p, i) => System.Convert.ChangeType(args[i], p.ParameterType)).ToArray();
            }
            catch (System.FormatException)
            {
                return false;
            }
            Task.Run(() => method.Invoke(target, values));
            return true;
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
