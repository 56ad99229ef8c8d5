/*
 * A modal dialog that asks for a directory name, checks it against the configured forbidden
 * characters, and posts it to the server to either create a directory or rename one, depending on
 * rename. The caller sets id, typeid, nodetype and rename before showing it. On success the form
 * closes with DialogResult.OK, and after a rename nodetype holds the parent's node type from the
 * response. The textbox's Validating handler and the OK handler share err to show or hide the red
 * error label.
 */
using GARSATO.CoDesign.lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GARSATO.CoDesign.forms
{
    public class AddTreeNode : Form
    {
        private Panel panel1;
        private Button btn_cancle;
        private Button btn_ok;
        private Panel panel2;
        private TextBox txt_dirname;
        private Label label2;
        private Label lbl_err;

        public string id
        {
            get;
            internal set;
        }
        public int typeid
        {
            get;
            internal set;
        }
        public int nodetype
        {
            get;
            internal set;
        }
        /// <summary>Renames the dir "id" instead of adding one under it.</summary>
        public bool rename
        {
            get;
            internal set;
        }
        /// <summary>
        /// Read once when the form is created; both checks test each typed character for membership
        /// in this string.
        /// </summary>
        private string badChars = lib.config.Instance().BadChars;
        private IContainer components = null;
        public AddTreeNode()
        {
            InitializeComponent();
        }

        private void btn_ok_Click(object sender, EventArgs e)
        {
            string dirname = txt_dirname.Text;

            if (string.IsNullOrEmpty(dirname))
            {
                err("请输入目录名");
            }
            else if(dirname.Where(c => badChars.Contains(c)).Any())
            {
                err("目录中不能包含下列字符：" + badChars);
            }
            else
            {

                GARSATO.CoDesign.lib.ApiHelper api = new GARSATO.CoDesign.lib.ApiHelper();
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("id", this.id);
                // parentid is sent only for node types 6 (as "0") and 3 (the current id); any
                // other nodetype posts without it.
                if (this.nodetype == 6)
                {
                    dic.Add("parentid", "0");
                }
                else if (this.nodetype == 3)
                {
                    dic.Add("parentid", this.id);
                }
                dic.Add("nodetype", nodetype.ToString());
                dic.Add("typeid", typeid.ToString());
                dic.Add("dirname", dirname);
                // Result blocks the UI thread until the request completes.
                string res = api.Post(rename ? "/project/DirRename" : "/project/createDir", dic).Result;
                JObject result = JsonConvert.DeserializeObject<JObject>(res);
                // Only a state of 1 counts as success; any other value shows the server's msg text
                // and leaves the dialog open.
                int state = Convert.ToInt32(result["state"]);
                if (state == 1)
                {
                    if (rename)
                    {
                        // After a rename, nodetype is replaced by the node type of the returned
                        // parent, so the caller reads the parent's type from this property.
                        nodetype = Convert.ToInt32(result["parent"]["nodetype"]);
                    }
                    MessageBox.Show(rename ? "重命名成功" : "添加成功");
                    Close();
                    this.DialogResult = DialogResult.OK;
                }
                else
                {
                    MessageBox.Show(result["msg"].ToString());
                }
            }
        }

        /// <summary>
        /// An empty message clears and hides the label; any other text is shown in it.
        /// </summary>
        private void err(string msg)
        {
            if (msg != "")
            {
                lbl_err.Text = msg;
                lbl_err.Visible = true;
            }
            else
            {
                lbl_err.Text = "";
                lbl_err.Visible = false;
            }
        }

        private void txt_dirname_Validating(object sender, CancelEventArgs e)
        {
            // The text is trimmed before checking, and the check only updates the label without
            // setting e.Cancel, so focus can still leave the box.
            string dirname = txt_dirname.Text.Trim();
            if (dirname.Where(c => badChars.Contains(c)).Any())
            {
                err("目录中不能包含下列字符：" + badChars);
            }
            else
            {
                err("");
            }
        }

        private void btn_cancle_Click(object sender, EventArgs e)
        {
            Close();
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
        /// The button panel docks at the bottom, the input panel fills the rest of the client area,
        /// and lbl_err starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.btn_cancle = new Button();
            this.btn_ok = new Button();
            this.panel2 = new Panel();
            this.label2 = new Label();
            this.lbl_err = new Label();
            this.txt_dirname = new TextBox();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = Color.WhiteSmoke;
            this.panel1.Controls.Add(this.btn_cancle);
            this.panel1.Controls.Add(this.btn_ok);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 148);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(344, 53);
            this.panel1.TabIndex = 0;
            // 
            // btn_cancle
            // 
            this.btn_cancle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btn_cancle.BackColor = Color.Gainsboro;
            this.btn_cancle.FlatAppearance.BorderSize = 0;
            this.btn_cancle.FlatStyle = FlatStyle.Flat;
            this.btn_cancle.Font = new Font("宋体", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 134);
            this.btn_cancle.Location = new Point(262, 16);
            this.btn_cancle.Name = "btn_cancle";
            this.btn_cancle.Size = new Size(70, 25);
            this.btn_cancle.TabIndex = 1;
            this.btn_cancle.Text = "取消";
            this.btn_cancle.UseVisualStyleBackColor = false;
            this.btn_cancle.Click += new EventHandler(this.btn_cancle_Click);
            // 
            // btn_ok
            // 
            this.btn_ok.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btn_ok.BackColor = Color.LightSkyBlue;
            this.btn_ok.FlatAppearance.BorderSize = 0;
            this.btn_ok.FlatStyle = FlatStyle.Flat;
            this.btn_ok.Font = new Font("宋体", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 134);
            this.btn_ok.ForeColor = Color.White;
            this.btn_ok.Location = new Point(186, 16);
            this.btn_ok.Name = "btn_ok";
            this.btn_ok.Size = new Size(70, 25);
            this.btn_ok.TabIndex = 0;
            this.btn_ok.Text = "确定";
            this.btn_ok.UseVisualStyleBackColor = false;
            this.btn_ok.Click += new EventHandler(this.btn_ok_Click);
            // 
            // panel2
            // 
            this.panel2.BackColor = Color.White;
            this.panel2.Controls.Add(this.label2);
            this.panel2.Controls.Add(this.lbl_err);
            this.panel2.Controls.Add(this.txt_dirname);
            this.panel2.Dock = DockStyle.Fill;
            this.panel2.Location = new Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(344, 148);
            this.panel2.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(56, 28);
            this.label2.Name = "label2";
            this.label2.Size = new Size(89, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "请输入目录名：";
            // 
            // lbl_err
            // 
            this.lbl_err.AutoSize = true;
            this.lbl_err.ForeColor = Color.Red;
            this.lbl_err.Location = new Point(60, 100);
            this.lbl_err.Name = "lbl_err";
            this.lbl_err.Size = new Size(173, 12);
            this.lbl_err.TabIndex = 1;
            this.lbl_err.Text = "不能包含下列字符：\\/:*?\"'<>|";
            this.lbl_err.Visible = false;
            // 
            // txt_dirname
            // 
            this.txt_dirname.BorderStyle = BorderStyle.FixedSingle;
            this.txt_dirname.Font = new Font("宋体", 12F, FontStyle.Regular, GraphicsUnit.Pixel, 134);
            this.txt_dirname.Location = new Point(58, 57);
            this.txt_dirname.Margin = new Padding(5);
            this.txt_dirname.Name = "txt_dirname";
            this.txt_dirname.Size = new Size(231, 21);
            this.txt_dirname.TabIndex = 0;
            this.txt_dirname.Validating += new CancelEventHandler(this.txt_dirname_Validating);
            // 
            // AddTreeNode
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(344, 201);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddTreeNode";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "添加目录";
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
