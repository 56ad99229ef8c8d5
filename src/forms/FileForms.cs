/*
 * Two modal dialogs that act on one file. FileCommit takes a checkout record and collects a change
 * note from the user. It then passes the local file, its temp copies and the note to
 * FileHelper.FileCommit on a pool thread, showing FTP progress in a bar, and stores the returned
 * message in ReturnMsg before closing. FileRename splits the current name into a stem and an
 * extension and lets the user edit only the stem. It checks the result against the configured bad
 * characters and the old name, calls FileHelper.FileRename, and reads the JSON reply, setting
 * NewFileName and DialogResult.OK only on success.
 */
using CefSharp.WinForms;
using GARSATO.CoDesign.lib;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GARSATO.CoDesign.forms
{
    public class FileCommit : Form
    {
        private Panel panel2;
        private Label label1;
        private Label lbl_filename;
        private Label label2;
        private TextBox txt_content;
        private Panel panel1;
        private Button btn_cancle;
        private Button btn_ok;
        private Panel pnl_progress;
        private ProgressBar progressBar1;
        /// <summary>
        /// The record supplies both the name shown in the dialog and the LocalPath that gets
        /// committed.
        /// </summary>
        FileCheckOutRecord FileCheckoutRecord { get; set; }
        public string ReturnMsg { get; internal set; }
        private System.ComponentModel.IContainer components = null;

        public FileCommit(FileCheckOutRecord record)
        {
            FileCheckoutRecord = record;
            InitializeComponent();
            lbl_filename.Text = record.FileName;
        }
        private async void btn_ok_ClickAsync(object sender, EventArgs e)
        {
            pnl_progress.Visible = true;
            string localPath = FileCheckoutRecord.LocalPath;
            // The dictionary holds only the checked-out file, marked true, so GetTempFiles is
            // given a single entry.
            var checkfiles = new System.Collections.Generic.Dictionary<string, bool>();
            checkfiles.Add(localPath, true);
            var tempfiles = FileHelper.GetTempFiles(checkfiles);
            CancellationTokenSource cts = new CancellationTokenSource();
            // Progress created on the UI thread posts its callback back to that thread, so the
            // lambda can set progressBar1 directly; the fraction is truncated by the cast, so 42.7
            // becomes 42.
            var progress = new Progress<FluentFTP.FtpProgress>(x =>
            {
                progressBar1.Value = (int)x.Progress;
            });
            // The text is read here, before Task.Run, because controls must not be touched from
            // the pool thread.
            string content = txt_content.Text.Trim();
            // The commit runs on a pool thread, so the window stays responsive and the bar moves.
            string msg = await System.Threading.Tasks.Task.Run(() =>
            {
                string commitMsg;
                FileHelper.FileCommit(FileCheckoutRecord, content, tempfiles, cts, progress, out commitMsg);
                return commitMsg;
            });
            // This is set before Close, so the message is ready when the caller's ShowDialog
            // returns.
            ReturnMsg = msg;
            Close();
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
            panel2 = new System.Windows.Forms.Panel();
            label1 = new System.Windows.Forms.Label();
            lbl_filename = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            txt_content = new System.Windows.Forms.TextBox();
            panel1 = new System.Windows.Forms.Panel();
            btn_cancle = new System.Windows.Forms.Button();
            btn_ok = new System.Windows.Forms.Button();
            pnl_progress = new System.Windows.Forms.Panel();
            progressBar1 = new System.Windows.Forms.ProgressBar();
            panel2.SuspendLayout();
            panel1.SuspendLayout();
            pnl_progress.SuspendLayout();
            SuspendLayout();
            // 
            // panel2
            // 
            panel2.BackColor = System.Drawing.Color.White;
            panel2.Controls.Add(label1);
            panel2.Controls.Add(lbl_filename);
            panel2.Controls.Add(label2);
            panel2.Controls.Add(txt_content);
            panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            panel2.Location = new System.Drawing.Point(0, 0);
            panel2.Name = "panel2";
            panel2.Size = new System.Drawing.Size(399, 191);
            panel2.TabIndex = 3;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(29, 80);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(65, 12);
            label1.TabIndex = 4;
            label1.Text = "修改内容：";
            // 
            // lbl_filename
            // 
            lbl_filename.AutoSize = true;
            lbl_filename.Location = new System.Drawing.Point(29, 46);
            lbl_filename.Name = "lbl_filename";
            lbl_filename.Size = new System.Drawing.Size(41, 12);
            lbl_filename.TabIndex = 3;
            lbl_filename.Text = "label1";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(29, 22);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(65, 12);
            label2.TabIndex = 2;
            label2.Text = "修改文件：";
            // 
            // txt_content
            // 
            txt_content.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            txt_content.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            txt_content.Location = new System.Drawing.Point(31, 109);
            txt_content.Margin = new System.Windows.Forms.Padding(5);
            txt_content.Multiline = true;
            txt_content.Name = "txt_content";
            txt_content.Size = new System.Drawing.Size(340, 63);
            txt_content.TabIndex = 0;
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.Color.WhiteSmoke;
            panel1.Controls.Add(pnl_progress);
            panel1.Controls.Add(btn_cancle);
            panel1.Controls.Add(btn_ok);
            panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            panel1.Location = new System.Drawing.Point(0, 191);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(399, 53);
            panel1.TabIndex = 2;
            // 
            // btn_cancle
            // 
            btn_cancle.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            btn_cancle.BackColor = System.Drawing.Color.Gainsboro;
            btn_cancle.FlatAppearance.BorderSize = 0;
            btn_cancle.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_cancle.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_cancle.Location = new System.Drawing.Point(317, 16);
            btn_cancle.Name = "btn_cancle";
            btn_cancle.Size = new System.Drawing.Size(70, 25);
            btn_cancle.TabIndex = 1;
            btn_cancle.Text = "取消";
            btn_cancle.UseVisualStyleBackColor = false;
            btn_cancle.Click += new System.EventHandler(btn_cancle_Click);
            // 
            // btn_ok
            // 
            btn_ok.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            btn_ok.BackColor = System.Drawing.Color.LightSkyBlue;
            btn_ok.FlatAppearance.BorderSize = 0;
            btn_ok.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_ok.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_ok.ForeColor = System.Drawing.Color.White;
            btn_ok.Location = new System.Drawing.Point(241, 16);
            btn_ok.Name = "btn_ok";
            btn_ok.Size = new System.Drawing.Size(70, 25);
            btn_ok.TabIndex = 0;
            btn_ok.Text = "确定";
            btn_ok.UseVisualStyleBackColor = false;
            btn_ok.Click += new System.EventHandler(btn_ok_ClickAsync);
            // 
            // pnl_progress
            // 
            pnl_progress.Controls.Add(progressBar1);
            pnl_progress.Dock = System.Windows.Forms.DockStyle.Fill;
            pnl_progress.Location = new System.Drawing.Point(0, 0);
            pnl_progress.Name = "pnl_progress";
            pnl_progress.Size = new System.Drawing.Size(399, 53);
            pnl_progress.TabIndex = 2;
            pnl_progress.Visible = false;
            // 
            // progressBar1
            // 
            progressBar1.Location = new System.Drawing.Point(13, 16);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(374, 23);
            progressBar1.TabIndex = 0;
            // 
            // FileCommit
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(399, 244);
            ControlBox = false;
            Controls.Add(panel2);
            Controls.Add(panel1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            Name = "FileCommit";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "发布版本";
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            panel1.ResumeLayout(false);
            pnl_progress.ResumeLayout(false);
            ResumeLayout(false);

        }
    }
    public class FileRename : Form
    {
        private Panel panel2;
        private Label label1;
        private Label lbl_filename;
        private Label label2;
        private TextBox txt_content;
        private Panel panel1;
        private Button btn_cancle;
        private Button btn_ok;
        private Label lbl_ext;
        int FileId { get; set; }
        string FileName { get; set; }
        public string NewFileName { get; internal set; }
        private Label lbl_badwords;
        private System.ComponentModel.IContainer components = null;
        public FileRename(int fileId, string fileName)
        {
            FileId = fileId;
            FileName = fileName;
            InitializeComponent();
            lbl_filename.Text = fileName;
            // The same text is reused as the error message when the OK button rejects a name.
            lbl_badwords.Text = "文件名中不能包含以下字符：" + config.Instance().BadChars;
            System.IO.FileInfo fi = new System.IO.FileInfo(FileName);
            if (fi != null)
            {
                lbl_ext.Text = fi.Extension;
                // For example, "plan.v2.dwg" gives the Extension ".dwg" and the stem "plan.v2";
                // the extension stays in a label, so the user edits only the stem.
                txt_content.Text = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length);
            }
        }
        private void btn_cancle_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btn_ok_Click(object sender, EventArgs e)
        {
            // The old extension is always reattached, so a rename never changes the file type.
            string newname = txt_content.Text + lbl_ext.Text;
            // Every character of the full new name, including the extension, is tested against
            // each configured bad character.
            if (newname.Any(c => config.Instance().BadChars.Contains(c)))
            {
                MessageBox.Show(lbl_badwords.Text);
                return;
            }
            // The comparison is ordinal and case-sensitive, so a change in letter case alone
            // counts as a rename.
            if (newname == FileName)
            {
                MessageBox.Show("文件名没有改动，不需要保存");
                return;
            }
            string rst = FileHelper.FileRename(FileId, newname);
            // The reply is expected to be a JSON object with "state" and "msg" fields, where a
            // state of "1" means success.
            JObject json = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(rst);
            if ((json["state"]).ToString() == "1")
            {
                NewFileName = newname;
                // NewFileName is set only on this path, so callers should check for
                // DialogResult.OK before reading it.
                DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                string msg = (json["msg"]).ToString();
                MessageBox.Show(msg);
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
            panel2 = new System.Windows.Forms.Panel();
            lbl_badwords = new System.Windows.Forms.Label();
            lbl_ext = new System.Windows.Forms.Label();
            label1 = new System.Windows.Forms.Label();
            lbl_filename = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            txt_content = new System.Windows.Forms.TextBox();
            panel1 = new System.Windows.Forms.Panel();
            btn_cancle = new System.Windows.Forms.Button();
            btn_ok = new System.Windows.Forms.Button();
            panel2.SuspendLayout();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // panel2
            // 
            panel2.BackColor = System.Drawing.Color.White;
            panel2.Controls.Add(lbl_badwords);
            panel2.Controls.Add(lbl_ext);
            panel2.Controls.Add(label1);
            panel2.Controls.Add(lbl_filename);
            panel2.Controls.Add(label2);
            panel2.Controls.Add(txt_content);
            panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            panel2.Location = new System.Drawing.Point(0, 0);
            panel2.Name = "panel2";
            panel2.Size = new System.Drawing.Size(380, 188);
            panel2.TabIndex = 5;
            // 
            // lbl_badwords
            // 
            lbl_badwords.AutoSize = true;
            lbl_badwords.ForeColor = System.Drawing.Color.Red;
            lbl_badwords.Location = new System.Drawing.Point(29, 151);
            lbl_badwords.Name = "lbl_badwords";
            lbl_badwords.Size = new System.Drawing.Size(161, 12);
            lbl_badwords.TabIndex = 6;
            lbl_badwords.Text = "文件名中不能包含以下字符：";
            // 
            // lbl_ext
            // 
            lbl_ext.AutoSize = true;
            lbl_ext.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            lbl_ext.Location = new System.Drawing.Point(321, 113);
            lbl_ext.Name = "lbl_ext";
            lbl_ext.Size = new System.Drawing.Size(35, 14);
            lbl_ext.TabIndex = 5;
            lbl_ext.Text = ".dwg";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(29, 80);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(53, 12);
            label1.TabIndex = 4;
            label1.Text = "新名称：";
            // 
            // lbl_filename
            // 
            lbl_filename.AutoSize = true;
            lbl_filename.Location = new System.Drawing.Point(29, 46);
            lbl_filename.Name = "lbl_filename";
            lbl_filename.Size = new System.Drawing.Size(41, 12);
            lbl_filename.TabIndex = 3;
            lbl_filename.Text = "label1";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(29, 22);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(65, 12);
            label2.TabIndex = 2;
            label2.Text = "旧文件名：";
            // 
            // txt_content
            // 
            txt_content.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            txt_content.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            txt_content.Location = new System.Drawing.Point(31, 109);
            txt_content.Margin = new System.Windows.Forms.Padding(5);
            txt_content.Name = "txt_content";
            txt_content.Size = new System.Drawing.Size(290, 21);
            txt_content.TabIndex = 0;
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.Color.WhiteSmoke;
            panel1.Controls.Add(btn_cancle);
            panel1.Controls.Add(btn_ok);
            panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            panel1.Location = new System.Drawing.Point(0, 188);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(380, 53);
            panel1.TabIndex = 4;
            // 
            // btn_cancle
            // 
            btn_cancle.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            btn_cancle.BackColor = System.Drawing.Color.Gainsboro;
            btn_cancle.FlatAppearance.BorderSize = 0;
            btn_cancle.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_cancle.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_cancle.Location = new System.Drawing.Point(298, 16);
            btn_cancle.Name = "btn_cancle";
            btn_cancle.Size = new System.Drawing.Size(70, 25);
            btn_cancle.TabIndex = 1;
            btn_cancle.Text = "取消";
            btn_cancle.UseVisualStyleBackColor = false;
            btn_cancle.Click += new System.EventHandler(btn_cancle_Click);
            // 
            // btn_ok
            // 
            btn_ok.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            btn_ok.BackColor = System.Drawing.Color.LightSkyBlue;
            btn_ok.FlatAppearance.BorderSize = 0;
            btn_ok.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_ok.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_ok.ForeColor = System.Drawing.Color.White;
            btn_ok.Location = new System.Drawing.Point(222, 16);
            btn_ok.Name = "btn_ok";
            btn_ok.Size = new System.Drawing.Size(70, 25);
            btn_ok.TabIndex = 0;
            btn_ok.Text = "确定";
            btn_ok.UseVisualStyleBackColor = false;
            btn_ok.Click += new System.EventHandler(btn_ok_Click);
            // 
            // FileRename
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(380, 241);
            ControlBox = false;
            Controls.Add(panel2);
            Controls.Add(panel1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            Name = "FileRename";
            ShowIcon = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "修改文件名";
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            panel1.ResumeLayout(false);
            ResumeLayout(false);

        }
    }
}
