/*
 * Fetches the version list for the file id from FileHelper as JSON, adds one row per entry to the
 * list view and stores each entry's token in that row's Tag. Each button handler reads the chosen
 * token back through selectedVersion, so the Tag is the only link between what is shown and what
 * is acted on. Open and download pass the version number to FileHelper and show any message it
 * fills in as an error. Review fetches the version's details, downloads it over FTP into a temp
 * folder and hands it to DwgHelper before closing the form.
 */
using GARSATO.CoDesign.lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Windows.Forms;

namespace GARSATO.CoDesign.forms
{
    /// <summary>
    /// Lists the versions of one file, newest first, and opens, downloads or opens for review the
    /// version chosen in the list.
    /// </summary>
    public class FileVersions : Form
    {
        private Panel panel1;
        private Button btn_open;
        private Button btn_download;
        private Button btn_remark;
        private Button btn_close;
        private ListView lv_versions;
        private ColumnHeader col_version;
        private ColumnHeader col_year;
        private ColumnHeader col_user;
        private ColumnHeader col_time;
        private ColumnHeader col_content;
        /// <summary>
        /// Set once in the constructor; every FileHelper and DwgHelper call here is made for this
        /// id.
        /// </summary>
        private int FileId;
        private System.ComponentModel.IContainer components = null;

        public FileVersions(int fileId)
        {
            FileId = fileId;
            InitializeComponent();
            // Must follow InitializeComponent, because bindVersions adds rows to lv_versions,
            // which is null until then.
            bindVersions();
        }

        private void bindVersions()
        {
            string res = FileHelper.GetFileVersions(FileId);
            JObject jo = JsonConvert.DeserializeObject<JObject>(res);
            // A state of "1" marks success; any other state leads to msg being shown and leaves
            // the list empty.
            if (jo["state"].ToString() == "1")
            {
                foreach (JToken v in jo["versions"])
                {
                    ListViewItem item = new ListViewItem(v["Version"].ToString());
                    item.SubItems.Add(v["Year"].ToString());
                    item.SubItems.Add(v["CommitUserName"].ToString());
                    item.SubItems.Add(v["CommitTime"].ToString());
                    item.SubItems.Add(v["Content"].ToString());
                    // The whole token is kept so the handlers can read Version and Year as numbers
                    // without parsing the sub-item text.
                    item.Tag = v;
                    lv_versions.Items.Add(item);
                }
            }
            else
            {
                MessageBox.Show(jo["msg"].ToString());
            }
        }

        /// <summary>
        /// The version chosen in the list, or null with a prompt when none is chosen.
        /// </summary>
        private JToken selectedVersion()
        {
            if (lv_versions.SelectedItems.Count == 0)
            {
                MessageBox.Show("请选择版本");
                return null;
            }
            // MultiSelect is off, so at most one row is selected and index 0 is that row.
            return lv_versions.SelectedItems[0].Tag as JToken;
        }

        private void btn_open_Click(object sender, EventArgs e)
        {
            JToken v = selectedVersion();
            if (v == null) return;
            string msg = "";
            // msg starts empty, and any text the call leaves in it is treated as an error.
            FileHelper.FileOpen(FileId, out msg, (int)v["Version"]);
            if (msg != "")
            {
                MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btn_download_Click(object sender, EventArgs e)
        {
            JToken v = selectedVersion();
            if (v == null) return;
            string msg = "";
            // The completion prompt is handed to FileDownload as a callback, so FileDownload
            // decides when it appears.
            FileHelper.FileDownload(FileId, out msg, (int)v["Version"], () => MessageBox.Show("下载完成"));
            if (msg != "")
            {
                MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btn_remark_Click(object sender, EventArgs e)
        {
            JToken v = selectedVersion();
            if (v == null) return;
            int year = (int)v["Year"];
            int version = (int)v["Version"];
            // Year and version together pick the version's details, and the configured PathType is
            // passed with them.
            string res = FileHelper.GetFileInfo(FileId, year, version, config.Instance().PathType);
            JObject jo = JsonConvert.DeserializeObject<JObject>(res);
            if (jo["state"].ToString() == "1")
            {
                string ftppath = jo["detail"]["FilePath"].ToString();
                // The folder is the system temp path plus TempFolderName plus a backslash, and it
                // is created on first use.
                string temp = Path.GetTempPath() + config.TempFolderName + "\\";
                if (!Directory.Exists(temp))
                {
                    Directory.CreateDirectory(temp);
                }
                // The local copy takes the detail's GuidName, not the name shown in the list.
                string localPath = temp + jo["detail"]["GuidName"].ToString();
                new FtpHelper().Download(ftppath, localPath);
                DwgHelper.OpenDwgRemark(FileId, year, version, localPath);
                // The form closes once the download and the DwgHelper call have returned.
                Close();
            }
            else
            {
                MessageBox.Show(jo["msg"].ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btn_close_Click(object sender, EventArgs e)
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
        /// The list fills the form above a bottom-docked button panel and selects whole rows, one
        /// at a time.
        /// </summary>
        private void InitializeComponent()
        {
            panel1 = new System.Windows.Forms.Panel();
            btn_open = new System.Windows.Forms.Button();
            btn_download = new System.Windows.Forms.Button();
            btn_remark = new System.Windows.Forms.Button();
            btn_close = new System.Windows.Forms.Button();
            lv_versions = new System.Windows.Forms.ListView();
            col_version = new System.Windows.Forms.ColumnHeader();
            col_year = new System.Windows.Forms.ColumnHeader();
            col_user = new System.Windows.Forms.ColumnHeader();
            col_time = new System.Windows.Forms.ColumnHeader();
            col_content = new System.Windows.Forms.ColumnHeader();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.Color.WhiteSmoke;
            panel1.Controls.Add(btn_open);
            panel1.Controls.Add(btn_download);
            panel1.Controls.Add(btn_remark);
            panel1.Controls.Add(btn_close);
            panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            panel1.Location = new System.Drawing.Point(0, 248);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(584, 53);
            panel1.TabIndex = 1;
            // 
            // btn_open
            // 
            btn_open.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btn_open.BackColor = System.Drawing.Color.LightSkyBlue;
            btn_open.FlatAppearance.BorderSize = 0;
            btn_open.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_open.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_open.ForeColor = System.Drawing.Color.White;
            btn_open.Location = new System.Drawing.Point(274, 16);
            btn_open.Name = "btn_open";
            btn_open.Size = new System.Drawing.Size(70, 25);
            btn_open.TabIndex = 0;
            btn_open.Text = "打开";
            btn_open.UseVisualStyleBackColor = false;
            btn_open.Click += new System.EventHandler(btn_open_Click);
            // 
            // btn_download
            // 
            btn_download.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btn_download.BackColor = System.Drawing.Color.LightSkyBlue;
            btn_download.FlatAppearance.BorderSize = 0;
            btn_download.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_download.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_download.ForeColor = System.Drawing.Color.White;
            btn_download.Location = new System.Drawing.Point(350, 16);
            btn_download.Name = "btn_download";
            btn_download.Size = new System.Drawing.Size(70, 25);
            btn_download.TabIndex = 1;
            btn_download.Text = "下载";
            btn_download.UseVisualStyleBackColor = false;
            btn_download.Click += new System.EventHandler(btn_download_Click);
            // 
            // btn_remark
            // 
            btn_remark.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btn_remark.BackColor = System.Drawing.Color.LightSkyBlue;
            btn_remark.FlatAppearance.BorderSize = 0;
            btn_remark.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_remark.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_remark.ForeColor = System.Drawing.Color.White;
            btn_remark.Location = new System.Drawing.Point(426, 16);
            btn_remark.Name = "btn_remark";
            btn_remark.Size = new System.Drawing.Size(70, 25);
            btn_remark.TabIndex = 2;
            btn_remark.Text = "批阅";
            btn_remark.UseVisualStyleBackColor = false;
            btn_remark.Click += new System.EventHandler(btn_remark_Click);
            // 
            // btn_close
            // 
            btn_close.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btn_close.BackColor = System.Drawing.Color.Gainsboro;
            btn_close.FlatAppearance.BorderSize = 0;
            btn_close.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_close.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_close.Location = new System.Drawing.Point(502, 16);
            btn_close.Name = "btn_close";
            btn_close.Size = new System.Drawing.Size(70, 25);
            btn_close.TabIndex = 3;
            btn_close.Text = "关闭";
            btn_close.UseVisualStyleBackColor = false;
            btn_close.Click += new System.EventHandler(btn_close_Click);
            // 
            // lv_versions
            // 
            lv_versions.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { col_version, col_year, col_user, col_time, col_content });
            lv_versions.Dock = System.Windows.Forms.DockStyle.Fill;
            lv_versions.FullRowSelect = true;
            lv_versions.HideSelection = false;
            lv_versions.Location = new System.Drawing.Point(0, 0);
            lv_versions.MultiSelect = false;
            lv_versions.Name = "lv_versions";
            lv_versions.Size = new System.Drawing.Size(584, 248);
            lv_versions.TabIndex = 0;
            lv_versions.UseCompatibleStateImageBehavior = false;
            lv_versions.View = System.Windows.Forms.View.Details;
            // 
            // col_version
            // 
            col_version.Text = "版本";
            col_version.Width = 50;
            // 
            // col_year
            // 
            col_year.Text = "年份";
            col_year.Width = 50;
            // 
            // col_user
            // 
            col_user.Text = "提交人";
            col_user.Width = 80;
            // 
            // col_time
            // 
            col_time.Text = "提交时间";
            col_time.Width = 140;
            // 
            // col_content
            // 
            col_content.Text = "修改内容";
            col_content.Width = 240;
            // 
            // FileVersions
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(584, 301);
            Controls.Add(lv_versions);
            Controls.Add(panel1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FileVersions";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "版本管理";
            panel1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
