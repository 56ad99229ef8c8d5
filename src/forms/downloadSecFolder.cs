/*
 * Asks FileHelper for the downloadable files of a wbs id, a type id and a special folder,
 * optionally keeps only those whose Path equals the given dir path, and lists their names in a
 * checked list. Files holds the kept entries in the same order as the list items, so a checked
 * index maps straight to its entry. Download sends the checked entries' FtpPath values to
 * FtpHelper as one batch with a progress reporter and a cancellation source, then renames each
 * file in Folder from its GuidName to its FileName. cts is set only while a batch runs, which is
 * how the cancel button tells stopping apart from closing.
 */
using FluentFTP;
using GARSATO.CoDesign.lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GARSATO.CoDesign.forms
{
    /// <summary>
    /// Lists the files of a special folder and downloads the checked ones into the local folder
    /// given by the caller, each under its own file name.
    /// </summary>
    public class downloadSecFolder : Form
    {
        private Panel panel1;
        private Button btn_cancle;
        private Button btn_download;
        private ProgressBar progressBar1;
        private CheckedListBox clb_files;
        private string Wbsid;
        private int Typeid;
        private string Folder;
        private int Secfolderid;
        private string DirPath;
        /// <summary>
        /// Starts empty, so a failed query leaves an empty array rather than null; its order
        /// matches the items of clb_files.
        /// </summary>
        private JToken[] Files = new JToken[0];
        private CancellationTokenSource cts;
        private System.ComponentModel.IContainer components = null;

        /// <summary>With a dirPath (as the service gives a dir's path), only the files of that dir
        /// in the special folder secfolderid are listed.</summary>
        public downloadSecFolder(string wbsid, int typeid, string folder, int secfolderid = 2, string dirPath = null)
        {
            Wbsid = wbsid;
            Typeid = typeid;
            Folder = folder;
            // Defaults to 2 when the caller gives no special folder.
            Secfolderid = secfolderid;
            DirPath = dirPath;
            InitializeComponent();
            bindFiles();
        }

        private void bindFiles()
        {
            string res = FileHelper.GetDownloadFiles(Wbsid, Typeid, Secfolderid);
            JObject jo = JsonConvert.DeserializeObject<JObject>(res);
            if (jo["state"].ToString() == "1")
            {
                // A null DirPath keeps every file; otherwise Path must equal DirPath exactly as a
                // string.
                Files = jo["files"].Where(f => DirPath == null || f["Path"].ToString() == DirPath).ToArray();
                foreach (JToken f in Files)
                {
                    clb_files.Items.Add(f["FileName"].ToString());
                }
            }
            else
            {
                MessageBox.Show(jo["msg"].ToString());
            }
        }

        private async void btn_download_Click(object sender, EventArgs e)
        {
            List<JToken> chosen = new List<JToken>();
            List<string> files = new List<string>();
            // CheckedIndices are positions in clb_files, and they index Files because both were
            // filled in the same loop.
            foreach (int i in clb_files.CheckedIndices)
            {
                chosen.Add(Files[i]);
                files.Add(Files[i]["FtpPath"].ToString());
            }
            if (files.Count == 0)
            {
                MessageBox.Show("请选择要下载的文件");
                return;
            }
            // Folder is later joined to file names by plain concatenation, so it is expected to
            // end with a path separator.
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }
            // The button stays disabled while a batch runs, so no second click can replace cts
            // mid-download.
            btn_download.Enabled = false;
            progressBar1.Value = 0;
            cts = new CancellationTokenSource();
            // The bar shows the whole batch: the files already done plus the share of the current one.
            var progress = new Progress<FtpProgress>(x =>
            {
                // Example: FileIndex 1 of FileCount 4 at Progress 50 gives (100 + 50) / 4 = 37.5,
                // shown as 37. A negative progress counts as 0, a zero count divides by 1, and the
                // result is clamped to 0–100.
                double p = (x.FileIndex * 100 + Math.Max(x.Progress, 0)) / Math.Max(x.FileCount, 1);
                progressBar1.Value = (int)Math.Min(Math.Max(p, 0), 100);
            });
            try
            {
                await new FtpHelper().Download(files, Folder, cts, progress);
            }
            catch (OperationCanceledException)
            {
                // After a cancel, the form stays open with the button enabled again, and the
                // rename step is skipped.
                cts = null;
                btn_download.Enabled = true;
                return;
            }
            cts = null;

            // The files arrive under their stored names and get their own names here. File.Move
            // throws if the target exists, so an old copy is deleted first.
            foreach (JToken f in chosen)
            {
                // Both paths sit in Folder: the file as downloaded under GuidName, and its target
                // under FileName.
                string guidPath = Folder + f["GuidName"].ToString();
                string namePath = Folder + f["FileName"].ToString();
                if (File.Exists(namePath))
                {
                    File.Delete(namePath);
                }
                File.Move(guidPath, namePath);
            }
            // The bar is set to full here whatever the last progress report was.
            progressBar1.Value = 100;
            MessageBox.Show("下载完成");
            Close();
        }

        private void btn_cancle_Click(object sender, EventArgs e)
        {
            // While a download runs this stops it; otherwise it closes the dialog.
            if (cts != null)
            {
                cts.Cancel();
            }
            else
            {
                Close();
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

        /// <summary>
        /// ControlBox is off, so the cancel button is the only way this dialog closes.
        /// </summary>
        private void InitializeComponent()
        {
            panel1 = new System.Windows.Forms.Panel();
            btn_cancle = new System.Windows.Forms.Button();
            btn_download = new System.Windows.Forms.Button();
            progressBar1 = new System.Windows.Forms.ProgressBar();
            clb_files = new System.Windows.Forms.CheckedListBox();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.Color.WhiteSmoke;
            panel1.Controls.Add(progressBar1);
            panel1.Controls.Add(btn_download);
            panel1.Controls.Add(btn_cancle);
            panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            panel1.Location = new System.Drawing.Point(0, 248);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(399, 53);
            panel1.TabIndex = 1;
            // 
            // progressBar1
            // 
            progressBar1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            progressBar1.Location = new System.Drawing.Point(13, 17);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(222, 23);
            progressBar1.TabIndex = 2;
            // 
            // btn_download
            // 
            btn_download.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btn_download.BackColor = System.Drawing.Color.LightSkyBlue;
            btn_download.FlatAppearance.BorderSize = 0;
            btn_download.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_download.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 134);
            btn_download.ForeColor = System.Drawing.Color.White;
            btn_download.Location = new System.Drawing.Point(241, 16);
            btn_download.Name = "btn_download";
            btn_download.Size = new System.Drawing.Size(70, 25);
            btn_download.TabIndex = 0;
            btn_download.Text = "下载";
            btn_download.UseVisualStyleBackColor = false;
            btn_download.Click += new System.EventHandler(btn_download_Click);
            // 
            // btn_cancle
            // 
            btn_cancle.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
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
            // clb_files
            // 
            clb_files.BorderStyle = System.Windows.Forms.BorderStyle.None;
            clb_files.CheckOnClick = true;
            clb_files.Dock = System.Windows.Forms.DockStyle.Fill;
            clb_files.FormattingEnabled = true;
            clb_files.Location = new System.Drawing.Point(0, 0);
            clb_files.Name = "clb_files";
            clb_files.Size = new System.Drawing.Size(399, 248);
            clb_files.TabIndex = 0;
            // 
            // downloadSecFolder
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(399, 301);
            ControlBox = false;
            Controls.Add(clb_files);
            Controls.Add(panel1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            Name = "downloadSecFolder";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "下载文件";
            panel1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
