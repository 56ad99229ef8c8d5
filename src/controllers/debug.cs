/*
 * Puts two buttons on a palette control, each calling one of the DwgHelper debug routines when
 * clicked. The first button locks the active drawing around its call; the second calls straight
 * through.
 */
using GARSATO.CoDesign.lib;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GARSATO.CoDesign.controllers
{
    /// <summary>
    /// The DEBUG palette (command ESMISDEBUG): runs the two debug helpers of DwgHelper.
    /// </summary>
    public class debug : UserControl
    {
        private Button btn_test;
        private Button btn_test2;
        private IContainer components = null;

        public debug()
        {
            InitializeComponent();
        }

        private void btn_test_Click(object sender, EventArgs e)
        {
            // A palette runs outside any command: the active drawing must be locked to change it.
            using (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                DwgHelper.test();
            }
        }

        private void btn_test2_Click(object sender, EventArgs e)
        {
            // Called without the document lock that btn_test's handler takes.
            DwgHelper.test2();
        }

        /// <summary>
        /// Frees the designer's component container, when there is one, before the control's own
        /// resources.
        /// </summary>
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
            this.btn_test = new Button();
            this.btn_test2 = new Button();
            this.SuspendLayout();
            // 
            // btn_test
            // 
            this.btn_test.Location = new Point(20, 20);
            this.btn_test.Name = "btn_test";
            this.btn_test.Size = new Size(160, 30);
            this.btn_test.TabIndex = 0;
            this.btn_test.Text = "测试：复制图形";
            this.btn_test.UseVisualStyleBackColor = true;
            this.btn_test.Click += new EventHandler(this.btn_test_Click);
            // 
            // btn_test2
            // 
            this.btn_test2.Location = new Point(20, 60);
            this.btn_test2.Name = "btn_test2";
            this.btn_test2.Size = new Size(160, 30);
            this.btn_test2.TabIndex = 1;
            this.btn_test2.Text = "测试：另存当前图";
            this.btn_test2.UseVisualStyleBackColor = true;
            this.btn_test2.Click += new EventHandler(this.btn_test2_Click);
            // 
            // debug
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.btn_test);
            this.Controls.Add(this.btn_test2);
            this.Name = "debug";
            this.Size = new Size(400, 400);
            this.ResumeLayout(false);
        }
    }
}
