/*
 * Shows the direct sub-dirs of a dir, picked from TreeHelper.GetDirList by their ParentId, and
 * lets the user reorder them before saving. Dirs and the list box items are kept in the same order
 * at every step, so Shift moves both and the id list sent on 确定 matches what is shown. When the
 * service answers state "1" the dialog closes with OK; otherwise it stays open and shows the
 * service's message.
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
    /// <summary>
    /// Lists a dir's sub-dirs in their present order: 上移 / 下移 move the selected one, 确定 saves
    /// the order with the web service.
    /// </summary>
    public class DirSort : Form
    {
        private Panel panel1;
        private Button btn_up;
        private Button btn_down;
        private Button btn_ok;
        private Button btn_cancle;
        private ListBox lb_dirs;
        private int DirId;
        /// <summary>
        /// Starts empty, so after a failed load there is nothing to shift and 确定 posts an empty ids
        /// text.
        /// </summary>
        private List<JToken> Dirs = new List<JToken>();
        private IContainer components = null;

        public DirSort(int dirId)
        {
            DirId = dirId;
            InitializeComponent();
            JObject o = TreeHelper.GetDirList(dirId);
            if (o["state"].ToString() == "1")
            {
                // Keeps only dirs whose ParentId equals dirId, in the order the service returns
                // them.
                Dirs = o["dirs"].Where(d => (int)d["ParentId"] == dirId).ToList();
                foreach (JToken d in Dirs)
                {
                    lb_dirs.Items.Add(d["DirName"].ToString());
                }
            }
            else
            {
                MessageBox.Show(o["msg"].ToString());
            }
        }

        /// <summary>Moves the selected sub-dir up (-1) or down (1), if it is not at that end already.</summary>
        private void Shift(int step)
        {
            int i = lb_dirs.SelectedIndex;
            // Example: with 3 dirs, i = 2 and step 1 gives 3, past the end, so nothing moves; i =
            // 0 with step -1 is refused the same way.
            if (i < 0 || i + step < 0 || i + step >= Dirs.Count)
            {
                return;
            }
            JToken d = Dirs[i];
            // Removing and then inserting at i + step swaps the dir with its neighbour, e.g.
            // [A,B,C] with B moved up gives [B,A,C].
            Dirs.RemoveAt(i);
            Dirs.Insert(i + step, d);
            lb_dirs.Items.RemoveAt(i);
            lb_dirs.Items.Insert(i + step, d["DirName"].ToString());
            // Selecting the moved row again lets repeated clicks keep moving the same dir.
            lb_dirs.SelectedIndex = i + step;
        }

        private void btn_up_Click(object sender, EventArgs e)
        {
            Shift(-1);
        }

        private void btn_down_Click(object sender, EventArgs e)
        {
            Shift(1);
        }

        private void btn_ok_Click(object sender, EventArgs e)
        {
            ApiHelper api = new ApiHelper();
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("dirId", DirId.ToString());
            // The DirIds joined with commas in the order shown, e.g. "12,7,30".
            dic.Add("ids", string.Join(",", Dirs.Select(d => d["DirId"].ToString())));
            // Result blocks the UI thread until the service answers.
            JObject result = JsonConvert.DeserializeObject<JObject>(api.Post("/Project/DirSort", dic).Result);
            if (result["state"].ToString() == "1")
            {
                this.DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show(result["msg"].ToString());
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

        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.btn_up = new Button();
            this.btn_down = new Button();
            this.btn_ok = new Button();
            this.btn_cancle = new Button();
            this.lb_dirs = new ListBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = Color.WhiteSmoke;
            this.panel1.Controls.Add(this.btn_up);
            this.panel1.Controls.Add(this.btn_down);
            this.panel1.Controls.Add(this.btn_ok);
            this.panel1.Controls.Add(this.btn_cancle);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 248);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(344, 53);
            this.panel1.TabIndex = 1;
            // 
            // btn_up
            // 
            this.btn_up.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            this.btn_up.BackColor = Color.Gainsboro;
            this.btn_up.FlatAppearance.BorderSize = 0;
            this.btn_up.FlatStyle = FlatStyle.Flat;
            this.btn_up.Font = new Font("宋体", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 134);
            this.btn_up.Location = new Point(12, 16);
            this.btn_up.Name = "btn_up";
            this.btn_up.Size = new Size(70, 25);
            this.btn_up.TabIndex = 0;
            this.btn_up.Text = "上移";
            this.btn_up.UseVisualStyleBackColor = false;
            this.btn_up.Click += new EventHandler(this.btn_up_Click);
            // 
            // btn_down
            // 
            this.btn_down.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            this.btn_down.BackColor = Color.Gainsboro;
            this.btn_down.FlatAppearance.BorderSize = 0;
            this.btn_down.FlatStyle = FlatStyle.Flat;
            this.btn_down.Font = new Font("宋体", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 134);
            this.btn_down.Location = new Point(88, 16);
            this.btn_down.Name = "btn_down";
            this.btn_down.Size = new Size(70, 25);
            this.btn_down.TabIndex = 1;
            this.btn_down.Text = "下移";
            this.btn_down.UseVisualStyleBackColor = false;
            this.btn_down.Click += new EventHandler(this.btn_down_Click);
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
            this.btn_ok.TabIndex = 2;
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
            this.btn_cancle.TabIndex = 3;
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
            // DirSort
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(344, 301);
            this.Controls.Add(this.lb_dirs);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DirSort";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "排序";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
