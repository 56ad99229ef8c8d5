/*
 * Tool window whose buttons each raise a parameterless event and do nothing else, apart from
 * hiding on insert and closing after save. Handlers read the signer and the angle from its two
 * properties when they need them. The window title shows the file name of localpath.
 */
using GARSATO.CoDesign.lib;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GARSATO.CoDesign.forms
{
    /// <summary>
    /// Small tool window shown without blocking while a drawing is signed by hand. Its buttons only
    /// raise events; DwgHelper.DwgHandSign does the drawing work in their handlers.
    /// </summary>
    public class dwgHandSign : Form
    {
        /// <summary>
        /// The delegate carries no arguments, so a handler reads SelectUserId and SelectUserAngle
        /// from the form itself.
        /// </summary>
        public delegate void delegateEvent();
        public event delegateEvent SignInsert;
        public event delegateEvent SignBack;
        public event delegateEvent SignClear;
        public event delegateEvent SignClose;
        public event delegateEvent SignSave;

        private Panel panel1;
        private Label label1;
        private Label lbl_user;
        private Label label2;
        private ComboBox cmb_angle;
        private Button btn_insert;
        private Button btn_back;
        private Button btn_clear;
        private Button btn_save;
        private Button btn_close;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 签名人：当前登录用户
        /// </summary>
        public string SelectUserId
        {
            // Read from UserHelper on each access rather than stored when the form is built.
            get { return UserHelper.GetUserId(); }
        }
        /// <summary>
        /// 签名角度："0°"、"顺时针90°"、"逆时针90°"
        /// </summary>
        public string SelectUserAngle
        {
            // Returns the selected item's text, so handlers must match these exact strings.
            get { return cmb_angle.Text; }
        }

        public dwgHandSign(string ftppath, string localpath)
        {
            InitializeComponent();
            lbl_user.Text = UserHelper.GetUserName();
            cmb_angle.Items.AddRange(new object[] { "0°", "顺时针90°", "逆时针90°" });
            // The list is drop-down only and starts at the first item, so the angle text is always
            // one of the three entries.
            cmb_angle.SelectedIndex = 0;
            Text = "手动签名：" + System.IO.Path.GetFileName(localpath);
        }

        private void btn_insert_Click(object sender, EventArgs e)
        {
            // The window is hidden while the corners are picked; the SignInsert handler shows it
            // again when the picks are done.
            Hide();
            SignInsert?.Invoke();
        }

        private void btn_back_Click(object sender, EventArgs e)
        {
            SignBack?.Invoke();
        }

        private void btn_clear_Click(object sender, EventArgs e)
        {
            SignClear?.Invoke();
        }

        private void btn_save_Click(object sender, EventArgs e)
        {
            // The save handler closes the drawing, so nothing is left for this window to act on.
            SignSave?.Invoke();
            Close();
        }

        private void btn_close_Click(object sender, EventArgs e)
        {
            // Only the event is raised; the form does not close itself here, and with its control
            // box off it has no title-bar close either.
            SignClose?.Invoke();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// TopMost with a fixed tool-window border keeps the window above the drawing while it is
        /// in use.
        /// </summary>
        private void InitializeComponent()
        {
            panel1 = new System.Windows.Forms.Panel();
            label1 = new System.Windows.Forms.Label();
            lbl_user = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            cmb_angle = new System.Windows.Forms.ComboBox();
            btn_insert = new System.Windows.Forms.Button();
            btn_back = new System.Windows.Forms.Button();
            btn_clear = new System.Windows.Forms.Button();
            btn_save = new System.Windows.Forms.Button();
            btn_close = new System.Windows.Forms.Button();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.Color.White;
            panel1.Controls.Add(label1);
            panel1.Controls.Add(lbl_user);
            panel1.Controls.Add(label2);
            panel1.Controls.Add(cmb_angle);
            panel1.Controls.Add(btn_insert);
            panel1.Controls.Add(btn_back);
            panel1.Controls.Add(btn_clear);
            panel1.Controls.Add(btn_save);
            panel1.Controls.Add(btn_close);
            panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            panel1.Location = new System.Drawing.Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(394, 101);
            panel1.TabIndex = 0;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(12, 18);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(53, 12);
            label1.TabIndex = 0;
            label1.Text = "签名人：";
            // 
            // lbl_user
            // 
            lbl_user.AutoSize = true;
            lbl_user.Location = new System.Drawing.Point(66, 18);
            lbl_user.Name = "lbl_user";
            lbl_user.Size = new System.Drawing.Size(41, 12);
            lbl_user.TabIndex = 1;
            lbl_user.Text = "";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(190, 18);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(41, 12);
            label2.TabIndex = 2;
            label2.Text = "角度：";
            // 
            // cmb_angle
            // 
            cmb_angle.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cmb_angle.FormattingEnabled = true;
            cmb_angle.Location = new System.Drawing.Point(236, 14);
            cmb_angle.Name = "cmb_angle";
            cmb_angle.Size = new System.Drawing.Size(146, 20);
            cmb_angle.TabIndex = 3;
            // 
            // btn_insert
            // 
            btn_insert.BackColor = System.Drawing.Color.LightSkyBlue;
            btn_insert.FlatAppearance.BorderSize = 0;
            btn_insert.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_insert.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_insert.ForeColor = System.Drawing.Color.White;
            btn_insert.Location = new System.Drawing.Point(12, 58);
            btn_insert.Name = "btn_insert";
            btn_insert.Size = new System.Drawing.Size(70, 25);
            btn_insert.TabIndex = 4;
            btn_insert.Text = "插入";
            btn_insert.UseVisualStyleBackColor = false;
            btn_insert.Click += new System.EventHandler(btn_insert_Click);
            // 
            // btn_back
            // 
            btn_back.BackColor = System.Drawing.Color.Gainsboro;
            btn_back.FlatAppearance.BorderSize = 0;
            btn_back.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_back.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_back.Location = new System.Drawing.Point(88, 58);
            btn_back.Name = "btn_back";
            btn_back.Size = new System.Drawing.Size(70, 25);
            btn_back.TabIndex = 5;
            btn_back.Text = "回退";
            btn_back.UseVisualStyleBackColor = false;
            btn_back.Click += new System.EventHandler(btn_back_Click);
            // 
            // btn_clear
            // 
            btn_clear.BackColor = System.Drawing.Color.Gainsboro;
            btn_clear.FlatAppearance.BorderSize = 0;
            btn_clear.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_clear.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_clear.Location = new System.Drawing.Point(164, 58);
            btn_clear.Name = "btn_clear";
            btn_clear.Size = new System.Drawing.Size(70, 25);
            btn_clear.TabIndex = 6;
            btn_clear.Text = "清除";
            btn_clear.UseVisualStyleBackColor = false;
            btn_clear.Click += new System.EventHandler(btn_clear_Click);
            // 
            // btn_save
            // 
            btn_save.BackColor = System.Drawing.Color.LightSkyBlue;
            btn_save.FlatAppearance.BorderSize = 0;
            btn_save.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_save.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_save.ForeColor = System.Drawing.Color.White;
            btn_save.Location = new System.Drawing.Point(240, 58);
            btn_save.Name = "btn_save";
            btn_save.Size = new System.Drawing.Size(70, 25);
            btn_save.TabIndex = 7;
            btn_save.Text = "保存";
            btn_save.UseVisualStyleBackColor = false;
            btn_save.Click += new System.EventHandler(btn_save_Click);
            // 
            // btn_close
            // 
            btn_close.BackColor = System.Drawing.Color.Gainsboro;
            btn_close.FlatAppearance.BorderSize = 0;
            btn_close.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_close.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_close.Location = new System.Drawing.Point(316, 58);
            btn_close.Name = "btn_close";
            btn_close.Size = new System.Drawing.Size(66, 25);
            btn_close.TabIndex = 8;
            btn_close.Text = "关闭";
            btn_close.UseVisualStyleBackColor = false;
            btn_close.Click += new System.EventHandler(btn_close_Click);
            // 
            // dwgHandSign
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(394, 101);
            ControlBox = false;
            Controls.Add(panel1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            Name = "dwgHandSign";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            TopMost = true;
            Text = "手动签名";
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
