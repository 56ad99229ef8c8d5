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
        private IContainer components = null;
        /// <summary>The details palette, where forms and tasks are shown.</summary>
        private PaletteSet details;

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
            string last = ProjectHelper.GetLastedSelectProjectId();
            if (last != "")
            {
                SelectProject(last);
                address += "&projectId=" + last;
            }
            string msg;
            MenuHelper.DownloadMenus(out msg);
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
            ContextMenu menu = new TreeHelper(this).GetTreeNodeMenu(id, typeid, nodetype, version, parentid, filestate, name);
            menu.Show(browser, browser.PointToClient(Cursor.Position));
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
        /// Adds files to the menu's directory (dict "id", "typeid"): the user picks them, they go up
        /// by FTP with their drawings' references, are recorded with the web service, and the
        /// directory is refreshed.
        /// </summary>
        public async Task fnAddFile(Dictionary<string, object> dict)
        {
            int dirId = Convert.ToInt32(dict["id"]);
            string[] fileNames;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "添加文件";
                dialog.Multiselect = true;
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                fileNames = dialog.FileNames;
            }
            // true: the references of a drawing are collected and uploaded with it.
            var queue = fileNames.ToDictionary(f => f, f => true);
            Dictionary<string, UploadFile> files = FileHelper.GetTempFiles(queue);
            string projectId = "";
            string wbsId = "";
            TreeHelper.GetWbsId(dirId, ref projectId, ref wbsId);
            string userId = UserHelper.GetUserId();
            await new FtpHelper().Upload(projectId, wbsId, userId, files, new CancellationTokenSource(), null);
            JObject o = JsonConvert.DeserializeObject<JObject>(FileHelper.Upload(projectId, wbsId, userId, dirId, files));
            if (o["state"].ToString() == "1")
            {
                fnRefreshDir(dirId.ToString(), (int)NodeType.DIR, Convert.ToInt32(dict["typeid"]));
            }
            else
            {
                MessageBox.Show(o["msg"].ToString());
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
            // project
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.browser);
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
