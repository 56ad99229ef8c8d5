/*
 * Builds the move dialog's list of places from TreeHelper.GetDirList, keeping Targets and the list
 * box items index for index so a selected row maps straight to the parent id sent to the service.
 * The constructor leaves out the dir being moved and every dir under it. btn_ok_Click posts dirId
 * and parentId to /Project/DirMove and, when state is "1", keeps the answer's parent and target in
 * From and To and closes with OK. From and To are only set after an OK result.
 */
using GARSATO.CoDesign.lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GARSATO.CoDesign.forms
{
    /// <summary>
    /// Lists where a dir may go: its special folder and that folder's other dirs, but not the dir
    /// itself nor a dir under it. 确定 moves it there with the web service.
    /// </summary>
    public class DirMove : Form
    {
        private Panel panel1;
        private Button btn_ok;
        private Button btn_cancle;
        private ListBox lb_dirs;
        /// <summary>
        /// The dir being moved; it is sent as dirId.
        /// </summary>
        private int DirId;
        /// <summary>The listed places' dir ids; 0 stands for the special folder itself.</summary>
        private List<int> Targets = new List<int>();
        private IContainer components = null;

        /// <summary>The dir's old and new parent ("id", "nodetype"), as the service answers them.</summary>
        public JToken From { get; private set; }
        /// <summary>
        /// The answer's "target" token; it is set together with From, and only when the move
        /// succeeds.
        /// </summary>
        public JToken To { get; private set; }

        public DirMove(int dirId)
        {
            DirId = dirId;
            InitializeComponent();
            JObject o = TreeHelper.GetDirList(dirId);
            if (o["state"].ToString() == "1")
            {
                // Each place is shown by its path. The dirs come in tree order, so a dir under this
                // one always comes after its parent, which is then known to be left out.
                var paths = new Dictionary<int, string> { { 0, o["secfolder"]["name"].ToString() } };
                // Ids of the moved dir and of every dir found under it; a child of any of these is
                // left out in turn.
                var left = new HashSet<int>();
                Targets.Add(0);
                lb_dirs.Items.Add(paths[0]);
                foreach (JToken d in o["dirs"])
                {
                    int id = (int)d["DirId"], parent = (int)d["ParentId"];
                    // Example: moving 5 with dirs 5 (parent 0), 7 (parent 5), 9 (parent 7) and 6
                    // (parent 0): 5 goes into left, 7 and 9 follow through their parents, and only
                    // the folder and 6 are listed.
                    if (id == dirId || left.Contains(parent))
                    {
                        left.Add(id);
                        continue;
                    }
                    // The parent's path must already be in paths, which the tree order gives; e.g.
                    // a dir B under A shows as "folder\A\B".
                    paths[id] = paths[parent] + "\\" + d["DirName"];
                    Targets.Add(id);
                    lb_dirs.Items.Add(paths[id]);
                }
            }
            else
            {
                // On failure the list stays empty, so 确定 only asks for a place to be chosen.
                MessageBox.Show(o["msg"].ToString());
            }
        }

        private void btn_ok_Click(object sender, EventArgs e)
        {
            if (lb_dirs.SelectedIndex < 0)
            {
                MessageBox.Show("请选择要移动到的位置");
                return;
            }
            ApiHelper api = new ApiHelper();
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("dirId", DirId.ToString());
            dic.Add("parentId", Targets[lb_dirs.SelectedIndex].ToString());
            // Result blocks the UI thread until the service answers.
            JObject result = JsonConvert.DeserializeObject<JObject>(api.Post("/Project/DirMove", dic).Result);
            if (result["state"].ToString() == "1")
            {
                From = result["parent"];
                To = result["target"];
                this.DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // The dialog stays open on failure, so another place can be chosen.
                MessageBox.Show(result["msg"].ToString());
            }
        }

        private void btn_cancle_Click(object sender, EventArgs e)
        {
            // Closes without setting DialogResult, so a modal ShowDialog reports Cancel.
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

        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.btn_ok = new Button();
            this.btn_cancle = new Button();
            this.lb_dirs = new ListBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = Color.WhiteSmoke;
            this.panel1.Controls.Add(this.btn_ok);
            this.panel1.Controls.Add(this.btn_cancle);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 248);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(344, 53);
            this.panel1.TabIndex = 1;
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
            // lb_dirs
            // 
            this.lb_dirs.BorderStyle = BorderStyle.None;
            this.lb_dirs.Dock = DockStyle.Fill;
            this.lb_dirs.FormattingEnabled = true;
            this.lb_dirs.Location = new Point(0, 0);
            this.lb_dirs.Name = "lb_dirs";
            this.lb_dirs.Size = new Size(344, 248);
            this.lb_dirs.TabIndex = 0;
            // 
            // DirMove
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(344, 301);
            this.Controls.Add(this.lb_dirs);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DirMove";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "移动";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
