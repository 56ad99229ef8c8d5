using CefSharp.WinForms;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GARSATO.CoDesign.controllers
{
    /// <summary>
    /// The "我的任务" tab of the work palette: the user's task page. A task opens in the details
    /// palette.
    /// </summary>
    public class task : UserControl
    {
        private ChromiumWebBrowser browser;
        private IContainer components = null;
        private bool loaded = false;

        public task()
        {
            InitializeComponent();
            browser.JavascriptObjectRepository.Register(PageCall.ObjectName, new TaskPage(this), true);
        }

        /// <summary>
        /// The page is loaded when the tab is first shown: the control is created before sign-in.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            browser.Load(PageCall.PageAddress("/Task/Index"));
            loaded = true;
        }

        /// <summary>Loads the page shown again, e.g. when a task's form is done.</summary>
        public void Reload()
        {
            if (loaded)
            {
                browser.Load(browser.Address);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.browser = new ChromiumWebBrowser("about:blank");
            this.SuspendLayout();
            // 
            // browser
            // 
            this.browser.Dock = DockStyle.Fill;
            this.browser.Location = new Point(0, 0);
            this.browser.Name = "browser";
            this.browser.Size = new Size(480, 600);
            this.browser.TabIndex = 0;
            // 
            // task
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.browser);
            this.Name = "task";
            this.Size = new Size(480, 600);
            this.Text = "我的任务";
            this.ResumeLayout(false);
        }
    }

    /// <summary>Registered for the task page as "CoDesign".</summary>
    public class TaskPage
    {
        private readonly task owner;

        internal TaskPage(task owner)
        {
            this.owner = owner;
        }

        /// <summary>Shows a task's page in the details palette.</summary>
        public void OpenTask(string url)
        {
            PageCall.OnUiThread(owner, () => MyPlugin.showForm(url));
        }
    }
}
