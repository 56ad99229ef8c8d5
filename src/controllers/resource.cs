using CefSharp.WinForms;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GARSATO.CoDesign.controllers
{
    /// <summary>
    /// The "资源中心" tab of the work palette: the resource page. The page calls nothing in the
    /// plug-in, so no object is registered for it.
    /// </summary>
    public class resource : UserControl
    {
        private ChromiumWebBrowser browser;
        private IContainer components = null;

        public resource()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The page is loaded when the tab is first shown: the control is created before sign-in.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            browser.Load(PageCall.PageAddress("/Resource/Index"));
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
            // resource
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.browser);
            this.Name = "resource";
            this.Size = new Size(480, 600);
            this.Text = "资源中心";
            this.ResumeLayout(false);
        }
    }
}
