using CefSharp;
using CefSharp.WinForms;
using GARSATO.CoDesign.lib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GARSATO.CoDesign.controllers
{
    /// <summary>
    /// The details palette: shows the page given to Href (forms, tasks, the task start menu). Its
    /// page hands signing work to the plug-in and says when a task's form is done.
    /// </summary>
    public class righter : UserControl
    {
        private ChromiumWebBrowser browser;
        private IContainer components = null;

        /// <summary>The task panel, reloaded when the page says a task's form is done.</summary>
        public task TaskPanel { get; set; }

        public righter()
        {
            InitializeComponent();
            browser.JavascriptObjectRepository.Register(PageCall.ObjectName, new RighterPage(this), true);
        }

        /// <summary>Loads an address in the panel.</summary>
        public void Href(string url)
        {
            browser.Load(url);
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
            this.browser.Size = new Size(840, 600);
            this.browser.TabIndex = 0;
            // 
            // righter
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.browser);
            this.Name = "righter";
            this.Size = new Size(840, 600);
            this.Text = "详细信息";
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Registered for the details page as "CoDesign". Parameters come as "{$key|value$}" text,
    /// e.g. "{$FileID|12$}{$FileVer|2$}"; each signing call answers the msg the plug-in gives.
    /// </summary>
    public class RighterPage
    {
        private readonly righter owner;

        internal RighterPage(righter owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Signs a drawing with the signatures in signParas. Answers the file name when it was signed,
        /// "" for a file that is not a drawing, or the error.
        /// </summary>
        public string FileAutoSign(string paras, string signParas)
        {
            return Run(() =>
            {
                string msg;
                FileHelper.FileAutoSign(ParaHelper.GetParas(paras ?? ""), ParaHelper.GetParas(signParas ?? ""), out msg);
                return msg;
            });
        }

        /// <summary>Opens a drawing for signing by hand. Answers "" when done, or the error.</summary>
        public string FileHandSign(string paras)
        {
            return Run(() =>
            {
                string msg;
                FileHelper.FileHandSign(ParaHelper.GetParas(paras ?? ""), out msg);
                return msg;
            });
        }

        /// <summary>Checks a drawing's signatures against SignRole. Answers "" when right, or what is wrong.</summary>
        public string FileCheckSignConfig(string paras)
        {
            return Run(() =>
            {
                string msg;
                FileHelper.FileCheckSignConfig(ParaHelper.GetParas(paras ?? ""), out msg);
                return msg;
            });
        }

        /// <summary>A task's form is done: the task panel shows its page again.</summary>
        public void TaskDone()
        {
            PageCall.OnUiThread(owner.TaskPanel, owner.TaskPanel.Reload);
        }

        /// <summary>Signing opens drawings and dialogs, so it runs on the UI thread.</summary>
        private string Run(Func<string> sign)
        {
            return PageCall.OnUiThread(owner, sign);
        }
    }
}
