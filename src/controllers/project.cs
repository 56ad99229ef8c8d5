using Autodesk.AutoCAD.Windows;
using CefSharp;
using CefSharp.WinForms;
using GARSATO.CoDesign.lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GARSATO.CoDesign.controllers
{
    /// <summary>
    /// The "我的项目" tab of the work palette: the project tree page. The page asks for a node's
    /// context menu (built by TreeHelper), selects the project and opens form nodes; the menu
    /// handlers call back here to refresh the tree and to add files.
    /// </summary>
    public class project : UserControl
    {
        private ChromiumWebBrowser browser;
        private ProgressBar progressBar1;
        private IContainer components = null;
        /// <summary>The details palette, where forms and tasks are shown.</summary>
        private PaletteSet details;
        /// <summary>The menu last shown, kept while it is open.</summary>
        private ContextMenu lastMenu;

        private enum NodeType
        {
            DIR = 3
        }

        /// <summary>Whether the user manages the selected project.</summary>
        public bool IsProjectManager { get; private set; }
        /// <summary>Whether the user is a platform manager.</summary>
        public bool IsSuperManager { get; private set; }
        public string ProjectName { get; private set; }
        public string ProjectId { get; private set; }

        public project(PaletteSet details)
        {
            this.details = details;
            ProjectName = "";
            ProjectId = "";
            InitializeComponent();
            browser.JavascriptObjectRepository.Register(PageCall.ObjectName, new ProjectPage(this), true);
        }

        /// <summary>
        /// When the tab is first shown (the control is created before sign-in): takes up the last
        /// selected project, stores the task menus and loads the tree page for the user.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            string address = PageCall.PageAddress("/Project/Index");
            try
            {
                string last = ProjectHelper.GetLastedSelectProjectId();
                if (!string.IsNullOrEmpty(last))
                {
                    SelectProject(last);
                    address += "&projectId=" + Uri.EscapeDataString(last);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("选择上次的项目失败：" + ex.Message);
            }
            try
            {
                string msg;
                MenuHelper.DownloadMenus(out msg);
                if (msg != "")
                {
                    System.Diagnostics.Trace.WriteLine("任务菜单下载失败：" + msg);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("任务菜单下载失败：" + ex.Message);
            }
            browser.Load(address);
        }

        /// <summary>
        /// Keeps the selected project: records it, and reads its name and the user's manager flags.
        /// </summary>
        internal void SelectProject(string projectId)
        {
            ProjectHelper.SaveSelectProjectRecord(projectId);
            ProjectId = projectId;
            ProjectName = TreeHelper.GetProjectName(projectId);
            bool isSuper = false;
            bool isProjectManager = false;
            TreeHelper.GetProjectMaster(projectId, UserHelper.GetUserId(), ref isSuper, ref isProjectManager);
            IsSuperManager = isSuper;
            IsProjectManager = isProjectManager;
        }

        /// <summary>Shows a node's context menu at the cursor.</summary>
        internal void ShowMenu(string id, int typeid, int nodetype, int version, string parentid, string filestate, string name)
        {
            ContextMenu menu = new TreeHelper(this).GetTreeNodeMenu(id, typeid, nodetype, version, parentid, filestate ?? "", name ?? "");
            lastMenu = menu;
            // ContextMenu.Show needs a visible control with a window.
            if (menu.MenuItems.Count > 0 && browser.IsHandleCreated && browser.Visible)
            {
                menu.Show(browser, browser.PointToClient(Cursor.Position));
            }
        }

        /// <summary>Runs a script in the tree page.</summary>
        public void RunJs(string script)
        {
            browser.ExecuteScriptAsync(script);
        }

        /// <summary>Reloads the children of a node in the tree page.</summary>
        public void fnRefresh(string parentId, int nodetype, int typeid)
        {
            RunJs("fnRefresh('" + parentId + "'," + nodetype + "," + typeid + ");");
        }

        /// <summary>Reloads the menu's node: the dictionary holds its "id", "nodetype" and "typeid".</summary>
        public void fnRefresh(Dictionary<string, object> dict)
        {
            fnRefresh(dict["id"].ToString(), Convert.ToInt32(dict["nodetype"]), Convert.ToInt32(dict["typeid"]));
        }

        /// <summary>Reloads a directory node in the tree page.</summary>
        public void fnRefreshDir(string id, int nodetype, int typeid)
        {
            RunJs("fnRefreshDir('" + id + "'," + nodetype + "," + typeid + ");");
        }

        /// <summary>
        /// Adds files to the menu's directory: dict["id"] is the directory id, dict["typeid"] its
        /// type. The user picks the files, then they are uploaded.
        /// </summary>
        public async Task fnAddFile(Dictionary<string, object> dict)
        {
            int dirId = Convert.ToInt32(dict["id"]);
            int typeid = Convert.ToInt32(dict["typeid"]);
            string[] fileNames;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "添加文件";
                dialog.Multiselect = true;
                dialog.Filter = "所有文件|*.*|图纸文件(*.dwg)|*.dwg";
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                fileNames = dialog.FileNames;
            }
            string msg = await AddFiles(dirId, typeid, fileNames);
            if (msg != "")
            {
                MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uploads the files, drawings with their references, by FTP to the directory's project and
        /// wbs node, records them with the web service and refreshes the directory. Answers "" when
        /// done, or the error (fnAddFile shows it).
        /// </summary>
        public async Task<string> AddFiles(int dirId, int typeid, string[] fileNames)
        {
            if (fileNames == null || fileNames.Length == 0)
            {
                return "";
            }
            try
            {
                // true: the references of a drawing are uploaded with it.
                var queue = new Dictionary<string, bool>();
                foreach (string f in fileNames)
                {
                    queue[f] = Path.GetExtension(f).Equals(".dwg", StringComparison.OrdinalIgnoreCase);
                }
                Dictionary<string, UploadFile> files = FileHelper.GetTempFiles(queue);

                string projectId = "";
                string wbsId = "";
                TreeHelper.GetWbsId(dirId, ref projectId, ref wbsId);
                if (projectId == "" || wbsId == "")
                {
                    return "未找到目录所在的项目";
                }
                string userId = UserHelper.GetUserId();

                // The same count FtpHelper sends: each file and each of its references.
                int expected = files.Values.Sum(f => 1 + (f.filerefs == null ? 0 : f.filerefs.Count));
                ShowProgress(0);
                var progress = new Progress<FluentFTP.FtpProgress>(x => ShowProgress(Math.Max(1, (int)x.Progress)));
                int uploaded;
                try
                {
                    CancellationTokenSource cts = new CancellationTokenSource();
                    uploaded = await new FtpHelper().Upload(projectId, wbsId, userId, files, cts, progress);
                }
                finally
                {
                    ShowProgress(-1);
                }
                if (uploaded < expected)
                {
                    return "文件上传失败";
                }

                string result = FileHelper.Upload(projectId, wbsId, userId, dirId, files);
                JObject o = JsonConvert.DeserializeObject<JObject>(result);
                if (o["state"].ToString() != "1")
                {
                    return o["msg"]?.ToString() ?? "文件保存失败";
                }
                fnRefreshDir(dirId.ToString(), (int)NodeType.DIR, typeid);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 0 shows the progress bar, -1 hides it, other values move it. A report arriving after the
        /// bar was hidden is ignored.
        /// </summary>
        private void ShowProgress(int percent)
        {
            if (progressBar1.InvokeRequired)
            {
                progressBar1.BeginInvoke(new Action(() => ShowProgress(percent)));
                return;
            }
            if (percent < 0)
            {
                progressBar1.Visible = false;
                return;
            }
            if (percent == 0)
            {
                progressBar1.Visible = true;
            }
            if (progressBar1.Visible)
            {
                progressBar1.Value = Math.Min(100, percent);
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
            this.browser = new ChromiumWebBrowser("about:blank");
            this.progressBar1 = new ProgressBar();
            this.SuspendLayout();
            // 
            // browser
            // 
            this.browser.Dock = DockStyle.Fill;
            this.browser.Location = new Point(0, 0);
            this.browser.Name = "browser";
            this.browser.Size = new Size(480, 588);
            this.browser.TabIndex = 0;
            // 
            // progressBar1
            // 
            this.progressBar1.Dock = DockStyle.Bottom;
            this.progressBar1.Location = new Point(0, 588);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(480, 12);
            this.progressBar1.TabIndex = 1;
            this.progressBar1.Visible = false;
            // 
            // project
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.browser);
            this.Controls.Add(this.progressBar1);
            this.Name = "project";
            this.Size = new Size(480, 600);
            this.Text = "我的项目";
            this.ResumeLayout(false);
        }
    }

    /// <summary>Registered for the project tree page as "CoDesign".</summary>
    public class ProjectPage
    {
        private readonly project owner;

        internal ProjectPage(project owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Shows the context menu of a tree node at the cursor. filestate is "", "null" or "checkout";
        /// name is the file name of a file node.
        /// </summary>
        public void ShowMenu(string id, int typeid, int nodetype, int version, string parentid, string filestate, string name)
        {
            PageCall.OnUiThread(owner, () => owner.ShowMenu(id, typeid, nodetype, version, parentid, filestate, name));
        }

        /// <summary>The user selected a project in the page.</summary>
        public void SelectProject(string projectId)
        {
            if (string.IsNullOrEmpty(projectId))
            {
                return;
            }
            PageCall.OnUiThread(owner, () => owner.SelectProject(projectId));
        }

        /// <summary>Opens a form node: its page is shown in the details palette.</summary>
        public void OpenForm(int formId)
        {
            PageCall.OnUiThread(owner, () =>
            {
                JObject o = JsonConvert.DeserializeObject<JObject>(TreeHelper.GetFormInfo(formId));
                if (o["state"].ToString() == "1")
                {
                    MyPlugin.showForm(o["form"]["Url"].ToString());
                }
                else
                {
                    MessageBox.Show(o["msg"]?.ToString() ?? "", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });
        }
    }
}
