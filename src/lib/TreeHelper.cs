/*
 * Builds the right-click menus for nodes of a project tree and handles each click on them. Most
 * handlers post to a web service through ApiHelper, then open a dialog, open a folder in the
 * shell, or refresh the tree. GetTreeNodeMenu picks items by node type and type id. For dirs and
 * files it also checks whether the current user created the item or is a project or platform
 * manager. Every item of a menu carries the same dictionary in its Tag, and the handlers read it
 * back. Changes reach the view through the project control held in Lefter, via fnRefresh,
 * fnRefreshDir or RunJs. Work-folder handlers join config.RootFolder with a path the service
 * returns, create the folder if it is missing and open it. Static helpers look up project names,
 * manager rights and a dir's project and WBS ids for other callers.
 */
using GARSATO.CoDesign.controllers;
using GARSATO.CoDesign.forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GARSATO.CoDesign.lib
{
    /// <summary>
    /// Its only state is the host control. One instance can build any number of menus, because each
    /// menu's node data travels in its items' Tag rather than in fields.
    /// </summary>
    public class TreeHelper
    {
        /// <summary>
        /// The control hosting the tree. Handlers cast it with "as" to the project control to
        /// refresh nodes or run script, and use its Invoke to show message boxes on its UI thread.
        /// If it is not that control type, the cast yields null.
        /// </summary>
        private UserControl Lefter;
        /// <summary>
        /// The values match the nodetype integers callers pass in. FORM has no branch in
        /// GetTreeNodeMenu, so a form node gets an empty menu.
        /// </summary>
        private enum NodeType
        {
            PROJECT = 0, WBSNODE = 1, FOLDER = 2, DIR = 3, FILE = 4, FORM = 5, SECFOLDER = 6, PHASE = 7, SPE = 8
        }

        public TreeHelper(UserControl lefter)
        {
            this.Lefter = lefter;
        }

        /// <summary>
        /// Each branch compares nodetype to a different value, so at most one matches, and an
        /// unknown node type returns an empty menu. Dir nodes and type-1 file nodes wait on service
        /// calls (.Result) while the menu is built. version is used only for the file owner lookup.
        /// name is stored only for file nodes. filestate empty or the text "null" means the file is
        /// not checked out.
        /// </summary>
        public ContextMenu GetTreeNodeMenu(string id, int typeid, int nodetype, int version, string parentid,
         string filestate = "", string name = "")
        {
            var menu = new ContextMenu();
            // Only the DIR and FILE branches use this, to read the IsProjectManager and
            // IsSuperManager flags.
            var lefter = Lefter as GARSATO.CoDesign.controllers.project;
            //附带属性，获取更方便
            var dict_ = new Dictionary<string, object>();
            // One dictionary is shared by every item of this menu. The ints are stored boxed as
            // int, which lets handlers unbox them with (int) casts.
            dict_.Add("id", id);
            dict_.Add("typeid", typeid);
            dict_.Add("nodetype", nodetype);
            dict_.Add("parentid", parentid);

            //项目节点菜单
            if (nodetype == (int)NodeType.PROJECT)
            {
                // Project nodes get Refresh and Work folder. The work folder path is built
                // locally, without a service call.
                var m_refresh = new MenuItem("刷新");
                m_refresh.Tag = dict_;
                m_refresh.Click += Refresh_Click;
                menu.MenuItems.Add(m_refresh);

                var m_workfolder = new MenuItem("工作目录");
                m_workfolder.Tag = dict_;
                m_workfolder.Click += workfolderProject_Click;
                menu.MenuItems.Add(m_workfolder);
            }

            //WBS节点菜单
            if (nodetype == (int)NodeType.WBSNODE
                || nodetype == (int)NodeType.SPE
                || nodetype == (int)NodeType.PHASE)
            {
                var m_refresh = new MenuItem("刷新");
                m_refresh.Tag = dict_;
                m_refresh.Click += Refresh_Click;
                menu.MenuItems.Add(m_refresh);

                // PHASE nodes get only Refresh. WBS and SPE nodes also get a work folder resolved
                // by the service.
                if (nodetype == (int)NodeType.WBSNODE		//WBS节点
                     || nodetype == (int)NodeType.SPE)
                {
                    var m_workfolder = new MenuItem("工作目录");
                    m_workfolder.Tag = dict_;
                    m_workfolder.Click += workfolderWbsnode_Click;
                    menu.MenuItems.Add(m_workfolder);
                }
            }

            //启动菜单
            if (nodetype == (int)NodeType.FOLDER)
            {
                // Only type-1 folders get the Tasks submenu. MenuHelper builds its items from
                // dict_ and wires them to StartMenu_Click, which expects a "Url" entry in each
                // item's Tag.
                if (typeid == 1)
                {
                    //启动菜单
                    var m_start = new MenuItem("任务");
                    m_start.MenuItems.AddRange(_GetStartMenus(dict_));
                    menu.MenuItems.Add(m_start);
                }

                var m_refresh = new MenuItem("刷新");
                m_refresh.Tag = dict_;
                m_refresh.Click += Refresh_Click;
                menu.MenuItems.Add(m_refresh);
            }

            //特殊子目录
            if (nodetype == (int)NodeType.SECFOLDER)
            {
                int secfolderid = 0;
                try
                {
                    // Special folder ids have the form "<wbsid>_<n>", and only n modulo 100
                    // decides the menu. For example, "37_102" gives 102 % 100 = 2, which adds
                    // Download and Work folder. An id without "_" or with a non-numeric n is
                    // caught and leaves 0. The click handlers later pass the full n (102), not the
                    // remainder.
                    secfolderid = Convert.ToInt32(id.Split('_')[1]) % 100;
                }
                catch
                {
                }
                // Type ids 1, 2, 3, 6 and 8 allow adding a sub-dir under the special folder. Other
                // types get only Refresh, plus the items below when the remainder is 2.
                switch (typeid)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 6:
                    case 8:
                        var m_addtreenode = new MenuItem("添加目录");
                        m_addtreenode.Tag = dict_;
                        m_addtreenode.Click += AddTreeNode_Click;
                        menu.MenuItems.Add(m_addtreenode);
                        break;
                }

                var m_refresh = new MenuItem("刷新");
                m_refresh.Tag = dict_;
                m_refresh.Click += Refresh_Click;
                menu.MenuItems.Add(m_refresh);



                if (secfolderid == 2)
                {
                    var m_download = new MenuItem("下载");
                    m_download.Tag = dict_;
                    m_download.Click += downloadSecfolder_Click;
                    menu.MenuItems.Add(m_download);

                    var m_workfolder = new MenuItem("工作目录");
                    m_workfolder.Tag = dict_;
                    m_workfolder.Click += workfolderSecfolder_Click;
                    menu.MenuItems.Add(m_workfolder);
                }
            }

            if (nodetype == (int)NodeType.DIR)
            {
                // Dir nodes whose type id is outside 1, 2, 3, 6 and 8 match no case and get an
                // empty menu.
                switch (typeid)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 6:
                    case 8:
                        var m_add = new MenuItem("添加");
                        var m_addtreenode = new MenuItem("添加目录");
                        m_addtreenode.Tag = dict_;
                        m_addtreenode.Click += AddTreeNode_Click;
                        m_add.MenuItems.Add(m_addtreenode);
                        // Only type-1 dirs can take files; the other allowed types get just "Add
                        // directory" in the Add submenu.
                        if (typeid == 1)
                        {
                            var m_addfile = new MenuItem("添加文件");
                            m_addfile.Tag = dict_;
                            m_addfile.Click += AddFile_Click;
                            m_add.MenuItems.Add(m_addfile);
                        }
                        m_add.Index = 0;
                        var m_refresh = new MenuItem("刷新");
                        m_refresh.Index = 1;
                        m_refresh.Tag = dict_;
                        m_refresh.Click += Refresh_Click;
                        var m_sort = new MenuItem("排序");
                        m_sort.Index = 2;
                        m_sort.Tag = dict_;
                        m_sort.Click += Sort_Click;
                        var m_download = new MenuItem("下载");
                        m_download.Index = 3;
                        m_download.Tag = dict_;
                        m_download.Click += downloadDir_Click;
                        var m_del = new MenuItem("删除");
                        m_del.Index = 4;
                        m_del.Tag = dict_;
                        m_del.Click += DirDelete_Click;
                        var m_move = new MenuItem("移动");
                        m_move.Index = 5;
                        m_move.Tag = dict_;
                        m_move.Click += Move_Click;
                        var m_rename = new MenuItem("重命名");
                        m_rename.Index = 9;
                        m_rename.Tag = dict_;
                        m_rename.Click += DirRename_Click;
                        var m_workfolder = new MenuItem("工作目录");
                        m_workfolder.Index = 10;
                        m_workfolder.Tag = dict_;
                        m_workfolder.Click += workfolderDir_Click;

                        //判断是否有管理权限
                        int dirId = Convert.ToInt32(dict_["id"]);
                        // GetDirOwner returns "" when the service does not answer state "1". In
                        // that case only project or platform managers pass the check below.
                        string owner = GetDirOwner(dirId);
                        //是否为此文件夹的创建者、项目管理员、平台管理员
                        if (owner == UserHelper.GetUserId() || lefter.IsProjectManager || lefter.IsSuperManager)
                        {
                            menu.MenuItems.Add(m_add);
                            menu.MenuItems.Add(m_sort);
                            menu.MenuItems.Add(m_download);
                            menu.MenuItems.Add(m_del);
                            menu.MenuItems.Add(m_move);
                            menu.MenuItems.Add(m_rename);
                            menu.MenuItems.Add(m_workfolder);
                        }

                        // Refresh is added for every user and always ends up last in a dir menu.
                        menu.MenuItems.Add(m_refresh);
                        break;
                }
            }

            if (nodetype == (int)NodeType.FILE)
            {
                // Only file nodes carry "filename". FileRename_Click reads it directly, while
                // FileVersion_Click checks for the key first.
                dict_.Add("filename", name);
                var mFileopen = new MenuItem("打开");
                mFileopen.Tag = dict_;
                mFileopen.Click += FileOpen_Click;
                menu.MenuItems.Add(mFileopen);

                var m_filedownload = new MenuItem("下载");
                m_filedownload.Tag = dict_;
                m_filedownload.Click += FileDownload_Click;
                menu.MenuItems.Add(m_filedownload);

                //图档的会签、版本管理
                if (typeid == 1)
                {
                    // The owners are the creator and, when the reply has detail.CommitUser, the
                    // committing user. Any failure yields an empty array, so only the manager
                    // flags can grant access then.
                    var owners = GetFileOwner(dict_["id"].ToString(), version);
                    //是否为此资源的创建者和签出者、项目管理员、平台管理员
                    if (owners.Contains(UserHelper.GetUserId()) || lefter.IsProjectManager || lefter.IsSuperManager)
                    {
                        // With no check-out state, owners may delete, rename or check out. With
                        // "checkout" they may publish or cancel the check-out. Any other state
                        // offers only version management.
                        if (string.IsNullOrEmpty(filestate) || filestate == "null")
                        {
                            var m_delete = new MenuItem("删除");
                            m_delete.Tag = dict_;
                            m_delete.Click += FileDelete_Click;
                            menu.MenuItems.Add(m_delete);

                            var m_rename = new MenuItem("重命名");
                            m_rename.Tag = dict_;
                            m_rename.Click += FileRename_Click;
                            menu.MenuItems.Add(m_rename);

                            var m_checkout = new MenuItem("签出修改");
                            m_checkout.Tag = dict_;
                            m_checkout.Click += FileCheckout_Click;
                            menu.MenuItems.Add(m_checkout);
                        }
                        else if (filestate == "checkout")
                        {
                            var m_checkin = new MenuItem("发布版本");
                            m_checkin.Tag = dict_;
                            m_checkin.Click += FileCheckin_Click;
                            menu.MenuItems.Add(m_checkin);

                            var m_checkcancel = new MenuItem("撤销签出");
                            m_checkcancel.Tag = dict_;
                            m_checkcancel.Click += FileCheckcancel_Click;
                            menu.MenuItems.Add(m_checkcancel);
                        }

                        var m_version = new MenuItem("版本管理");
                        m_version.Tag = dict_;
                        m_version.Click += FileVersion_Click;
                        menu.MenuItems.Add(m_version);
                    }
                }

                // Open, Download and Work folder are offered to every user regardless of
                // ownership.
                var m_workfolder = new MenuItem("工作目录");
                m_workfolder.Tag = dict_;
                m_workfolder.Click += FileWorkfolder_Click;
                menu.MenuItems.Add(m_workfolder);
            }

            return menu;
        }

        /// <summary>
        /// Returns the service reply body as is, and blocks on .Result until the post finishes.
        /// </summary>
        internal static string GetProjectName(string projectId)
        {
            var api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("projectId", projectId.ToString());
            return api.Post("/Project/GetProjectName", dict).Result;
        }

        /// <summary>
        /// Resolves the node's path through the service. State "1" means success and the folder is
        /// opened; any other state shows the service's msg. Exceptions from the post or the parse
        /// are not caught here.
        /// </summary>
        private void workfolderWbsnode_Click(object sender, EventArgs e)
        {
            config config = config.Instance();
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;

            string nodeId = dict_["id"].ToString();
            string resultString = GetWbsnodePath(nodeId);
            JObject o = JsonConvert.DeserializeObject(resultString) as Newtonsoft.Json.Linq.JObject;

            if (o["state"].ToString() == "1")       //远程请求成功
            {
                string relativePath = (string)o["path"];
                string folder = config.RootFolder;
                if (folder.EndsWith("\\"))
                {
                    folder.TrimEnd('\\');
                }
                // For example, a RootFolder of "D:\Work\" and a path of "P1\W2" give
                // "D:\Work\P1\W2\".
                folder += relativePath;
                if (!folder.EndsWith("\\"))
                {
                    folder += "\\";
                }
                //如果目录不存在，就新建
                if (!Directory.Exists(folder))
                {
                    // CreateDirectory also creates any missing parent folders, so a fresh
                    // RootFolder works too.
                    Directory.CreateDirectory(folder);
                }
                // Passing a folder path to Process.Start opens it in the Windows shell's file
                // browser.
                System.Diagnostics.Process.Start(folder);
            }
            else
            {
                string msg = (string)o["msg"];
                // Invoke runs the message box on the control's UI thread and waits until it is
                // closed.
                Lefter.Invoke(new Action(() =>
                {
                    MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        }

        /// <summary>
        /// Sends config.PathType so the service builds the path in the same naming scheme the other
        /// work-folder handlers use.
        /// </summary>
        private static string GetWbsnodePath(string wbsid)
        {
            config config = config.Instance();
            ApiHelper api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("wbsid", wbsid);
            dict.Add("pathType", config.PathType.ToString());

            return api.Post("/Project/GetWbsnodePath", dict).Result;
        }

        /// <summary>
        /// Builds the project folder locally. PathType 0 uses the project name with bad characters
        /// removed; any other value uses the project id. For example, with PathType 1 and id "15",
        /// the folder becomes RootFolder + "15\".
        /// </summary>
        private void workfolderProject_Click(object sender, EventArgs e)
        {
            config config = config.Instance();
            var lefter = Lefter as GARSATO.CoDesign.controllers.project;

            string folder = config.RootFolder;
            if (folder.EndsWith("\\"))
            {
                folder.TrimEnd('\\');
            }

            //文件路径类型，wbname，wbid
            String projectName = "";
            if (config.PathType == 0)
            {
                projectName = lefter.ProjectName;
                projectName = FilterPath(projectName);
            }
            else
            {
                projectName = lefter.ProjectId;
            }

            folder += projectName;
            if (!folder.EndsWith("\\"))
            {
                folder += "\\";
            }
            //如果目录不存在，就新建
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            System.Diagnostics.Process.Start(folder);
        }

        /// <summary>
        /// config.BadChars is used as a regular expression, and every match is removed. For
        /// example, a pattern of "[:?]" turns "Tower:A?" into "TowerA".
        /// </summary>
        private static string FilterPath(string path)
        {
            config config = config.Instance();
            Regex r = new Regex(config.BadChars);
            return r.Replace(path, "");
        }

        /// <summary>
        /// After confirmation it deletes through the service. On success it refreshes the parent,
        /// using the node type the reply gives in parent.nodetype, since the parent may be a dir or
        /// a special folder. On failure it shows the service's msg.
        /// </summary>
        private void DirDelete_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("确定要删除该目录？", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                var mi = sender as MenuItem;
                var dict_ = mi.Tag as Dictionary<string, object>;
                string id = dict_["id"].ToString();

                string pid = "";
                int parentnodeType = 0;
                // pid stays "" when there is no "parentid" entry. GetTreeNodeMenu always adds one,
                // though.
                if (dict_.ContainsKey("parentid"))
                {
                    try
                    {
                        pid = dict_["parentid"].ToString();
                    }
                    catch
                    {
                    }
                }
                // The (int) unbox works only because GetTreeNodeMenu stored these values as boxed
                // ints.
                int typeid = (int)dict_["typeid"];
                parentnodeType = (int)dict_["nodetype"];

                var result = DirDelete(Convert.ToInt32(id));
                dynamic o = JsonConvert.DeserializeObject(result) as Newtonsoft.Json.Linq.JObject;
                if (o["state"].ToString() == "1")
                {
                    MessageBox.Show("删除成功");
                    (Lefter as GARSATO.CoDesign.controllers.project).fnRefresh(pid, Convert.ToInt32(o["parent"]["nodetype"]), typeid);
                }
                else
                {
                    string msg = "";
                    msg = o["msg"].ToString();
                    MessageBox.Show(msg);
                }
            }
        }

        /// <summary>
        /// Returns the raw reply; DirDelete_Click reads state, msg and parent from it.
        /// </summary>
        private static string DirDelete(int dirId)
        {
            var api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("dirId", dirId.ToString());
            return api.Post("/Project/DirDelete", dict).Result;
        }

        /// <summary>
        /// Each flag falls back to false when its field is missing or cannot be read as a boolean.
        /// If the reply is not valid JSON, the outer catch leaves both flags as the caller passed
        /// them.
        /// </summary>
        internal static void GetProjectMaster(string projectId, string userId, ref bool isSuperManager, ref bool isProjectManager)
        {
            var api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("projectId", projectId);
            dict.Add("userId", userId);
            var result = api.Post("/Project/IsManager", dict).Result;
            try
            {
                dynamic o = JsonConvert.DeserializeObject(result) as Newtonsoft.Json.Linq.JObject;
                try
                {
                    isSuperManager = Convert.ToBoolean(o["isSuperManager"]);
                }
                catch
                {
                    isSuperManager = false;
                }
                try
                {
                    isProjectManager = Convert.ToBoolean(o["isProjectManager"]);
                }
                catch
                {
                    isProjectManager = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects the user ids that count as owners of one file version, for the menu's rights
        /// check.
        /// </summary>
        private string[] GetFileOwner(string fileId, int version)
        {
            List<string> owners = new List<string>();

            try
            {
                int fileid = Convert.ToInt32(fileId);
                var result = GetFileInfo(fileid, version);

                dynamic o = JsonConvert.DeserializeObject(result) as Newtonsoft.Json.Linq.JObject;
                if (o["state"].ToString() == "1")
                {
                    if (o["file"]["CreateUser"].ToString() != null)
                    {
                        // On state "1" the creator is always added. A missing "file" object
                        // throws, which the catch below turns into the list gathered so far.
                        owners.Add(o["file"]["CreateUser"].ToString());
                    }

                    if (o["detail"] != null
                        && o["detail"]["CommitUser"] != null)
                    {
                        owners.Add(o["detail"]["CommitUser"].ToString());
                    }
                }
            }
            catch
            {
            }

            // Without state "1", or on any error, the array is empty.
            return owners.ToArray();
        }

        /// <summary>
        /// version is sent as fileversion, so each version can have a different commit user.
        /// </summary>
        private string GetFileInfo(int fileId, int version)
        {
            var api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("fileId", fileId.ToString());
            dict.Add("fileversion", version.ToString());
            return api.Post("/File/FileInfo", dict).Result;
        }

        /// <summary>
        /// The DirSort dialog does the sorting. On OK only this dir's children are refreshed,
        /// through fnRefreshDir.
        /// </summary>
        private void Sort_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            string id = dict_["id"].ToString();

            DirSort form = new DirSort(Convert.ToInt32(id));
            if (form.ShowDialog() == DialogResult.OK)
            {
                (Lefter as GARSATO.CoDesign.controllers.project).fnRefreshDir(id, (int)dict_["nodetype"], (int)dict_["typeid"]);
            }
        }

        private void downloadDir_Click(object sender, EventArgs e)
        {
            config config = config.Instance();
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;

            // This makes two service calls: GetDirPath for the dir's relative path, then
            // GetDirList for its special folder id.
            int dirId = Convert.ToInt32(dict_["id"]);

            string resultString = GetDirInfo(dirId);
            dynamic o = JsonConvert.DeserializeObject(resultString) as Newtonsoft.Json.Linq.JObject;

            if (o["state"].ToString() == "1")       //远程请求成功
            {
                // The dialog lists the files of the dir's special folder ("<wbsid>_<n>") that lie in
                // this dir, and downloads the checked ones into the dir's work folder.
                string relativePath = (string)o["path"];
                // A special folder id such as "37_2" splits into WBS id "37" and child type 2,
                // which the dialog takes along with the dir's path.
                string[] parts = GetDirList(dirId)["secfolder"]["id"].ToString().Split('_');
                // For example, a RootFolder of "D:\Work\" and a path of "P1\W2\Dir" give a target
                // of "D:\Work\P1\W2\Dir\". The relative path is passed again on its own.
                downloadSecFolder form = new downloadSecFolder(parts[0], (int)dict_["typeid"], config.RootFolder + relativePath + "\\",
                    Convert.ToInt32(parts[1]), relativePath);
                form.ShowDialog();
            }
            else
            {
                string msg = (string)o["msg"];
                Lefter.Invoke(new Action(() =>
                {
                    MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        }

        private void Move_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            int typeid = (int)dict_["typeid"];

            // The typeid of the moved dir is reused when refreshing both parents. The (int) casts
            // need the dialog to hold nodetype as boxed ints.
            DirMove form = new DirMove(Convert.ToInt32(dict_["id"]));
            if (form.ShowDialog() == DialogResult.OK)
            {
                // The old and the new parent, as the service answers them.
                var lefter = Lefter as GARSATO.CoDesign.controllers.project;
                lefter.fnRefresh(form.From["id"].ToString(), (int)form.From["nodetype"], typeid);
                lefter.fnRefresh(form.To["id"].ToString(), (int)form.To["nodetype"], typeid);
            }
        }

        private void DirRename_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;

            // The add-dir dialog is reused in rename mode, seeded with this node's id, type id and
            // node type.
            AddTreeNode form = new AddTreeNode();
            form.Text = "重命名";
            form.rename = true;
            form.id = dict_["id"].ToString();
            form.typeid = (int)dict_["typeid"];
            form.nodetype = (int)dict_["nodetype"];
            // After a rename the form holds the parent's node type, as the service answers it.
            if (form.ShowDialog() == DialogResult.OK)
            {
                (Lefter as GARSATO.CoDesign.controllers.project).fnRefresh(dict_["parentid"].ToString(), form.nodetype, form.typeid);
            }
        }

        /// <summary>
        /// The dir's special folder ("secfolder": id, name) and all of that folder's dirs ("dirs":
        /// DirId, DirName, ParentId) in tree order: each dir before its sub-dirs, siblings in their order.
        /// </summary>
        internal static JObject GetDirList(int dirId)
        {
            var api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("dirId", dirId.ToString());
            // No state check happens here; callers index into the returned object directly.
            var result = api.Post("/Project/GetDirList", dict).Result;
            return JsonConvert.DeserializeObject<JObject>(result);
        }

        /// <summary>
        /// Same flow as the WBS work folder, but the relative path comes from GetDirInfo, which
        /// posts to GetDirPath.
        /// </summary>
        private void workfolderDir_Click(object sender, EventArgs e)
        {
            config config = config.Instance();
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;

            int dirId = Convert.ToInt32(dict_["id"]);

            string resultString = GetDirInfo(dirId);
            dynamic o = JsonConvert.DeserializeObject(resultString) as Newtonsoft.Json.Linq.JObject;

            if (o["state"].ToString() == "1")       //远程请求成功
            {
                string relativePath = (string)o["path"];
                string folder = config.RootFolder;
                if (folder.EndsWith("\\"))
                {
                    folder.TrimEnd('\\');
                }

                folder += relativePath;
                if (!folder.EndsWith("\\"))
                {
                    folder += "\\";
                }
                //如果目录不存在，就新建
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                System.Diagnostics.Process.Start(folder);
            }
            else
            {
                string msg = (string)o["msg"];
                Lefter.Invoke(new Action(() =>
                {
                    MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        }

        /// <summary>
        /// Despite its name, this posts to /Project/GetDirPath with PathType. GetDirOwner and
        /// GetWbsId are the ones that post to /Project/GetDirInfo.
        /// </summary>
        private static string GetDirInfo(int dirId)
        {
            config config = config.Instance();
            var api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("dirId", dirId.ToString());
            dict.Add("pathType", config.PathType.ToString());
            return api.Post("/Project/GetDirPath", dict).Result;
        }

        /// <summary>
        /// Returns the raw reply for a form id.
        /// </summary>
        internal static string GetFormInfo(int formId)
        {
            var api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("formId", formId.ToString());
            return api.Post("/Api/GetFormInfo", dict).Result;
        }

        #region Dir
        /// <summary>
        /// Builds the Tasks submenu items from this node's dictionary and wires each one to
        /// StartMenu_Click.
        /// </summary>
        private MenuItem[] _GetStartMenus(Dictionary<string, object> dict)
        {
            return MenuHelper.GetMenuItems(dict, new EventHandler(StartMenu_Click));
        }

        /// <summary>
        /// Fills placeholders in the item's Url from its Tag through MenuHelper.ReplaceUrl, then
        /// opens the plugin form on the host's UI thread.
        /// </summary>
        private void StartMenu_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            string url = dict_["Url"].ToString();
            url = MenuHelper.ReplaceUrl(url, dict_);

            Lefter.Invoke(new Action(() =>
            {
                MyPlugin.showForm(url);
            }));
        }

        /// <summary>
        /// The title is "查看版本：" followed by the file name, or by nothing when no "filename" entry
        /// is present.
        /// </summary>
        private void FileVersion_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            int id = Convert.ToInt32(dict_["id"].ToString());

            FileVersions ver = new FileVersions(id);
            string filename = "";
            if (dict_.ContainsKey("filename"))
            {
                filename = dict_["filename"].ToString();
            }
            ver.Text = "查看版本：" + filename;
            ver.ShowDialog();
        }

        /// <summary>
        /// An empty msg means success. The script then clears the file's state in the tree view
        /// without reloading the dir.
        /// </summary>
        private void FileCheckcancel_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            string id = dict_["id"].ToString();
            string pid = dict_["parentid"].ToString();

            string msg = "";
            FileHelper.FileCheckcancel(Convert.ToInt32(id), out msg);
            if (msg == "")
            {
                var lefter = Lefter as GARSATO.CoDesign.controllers.project;
                // For example, pid "12" and id "345" give fnChangeFileState('12','345','');.
                lefter.RunJs("fnChangeFileState('" + pid + "','" + id + "','');");
            }
            else
            {
                MessageBox.Show(msg);
            }
        }

        /// <summary>
        /// Publishes the checked-out file as a version. A null or empty msg counts as success, and
        /// the file's state is cleared in the view.
        /// </summary>
        private void FileCheckin_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            string id = dict_["id"].ToString();
            string pid = dict_["parentid"].ToString();

            string msg = "";
            FileHelper.FileCheckin(Convert.ToInt32(id), out msg);
            if (string.IsNullOrEmpty(msg))
            {
                var lefter = Lefter as GARSATO.CoDesign.controllers.project;
                lefter.RunJs("fnChangeFileState('" + pid + "','" + id + "','');");
            }
            else
            {
                MessageBox.Show(msg);
            }
        }

        /// <summary>
        /// The FileRename dialog does the rename. On OK only the visible name is updated, through
        /// script, with the new name escaped.
        /// </summary>
        private void FileRename_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            int fileid = Convert.ToInt32(dict_["id"].ToString());
            string pid = dict_["parentid"].ToString();
            string filename = (dict_["filename"].ToString());
            FileRename form = new FileRename(fileid, filename);
            DialogResult dr = form.ShowDialog();
            if (dr == DialogResult.OK)
            {
                string newName = form.NewFileName;
                var lefter = Lefter as GARSATO.CoDesign.controllers.project;
                lefter.RunJs("fnChangeFileName('" + pid + "','" + fileid + "','" + EscapeJs(newName) + "');");
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. Otherwise the backslash added in
        /// front of each quote would be doubled again. For example, O'Neil\a becomes O\'Neil\\a. A
        /// null value becomes "".
        /// </summary>
        private static string EscapeJs(string value)
        {
            if (value == null)
            {
                return "";
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// On success the view marks the file as checked out. The file is then opened by calling
        /// FileOpen_Click with the same sender, so it reads the same Tag.
        /// </summary>
        private void FileCheckout_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            string id = dict_["id"].ToString();
            string pid = dict_["parentid"].ToString();

            string msg = "";
            FileHelper.FileCheckout(Convert.ToInt32(id), out msg);
            if (msg == "")
            {
                var lefter = Lefter as GARSATO.CoDesign.controllers.project;
                lefter.RunJs("fnChangeFileState('" + pid + "','" + id + "','checkout');");
                FileOpen_Click(sender, e);
            }
            else
            {
                MessageBox.Show(msg);
            }
        }

        /// <summary>
        /// After confirmation it deletes through FileHelper. An empty msg means success, and the
        /// parent is then refreshed as a dir node.
        /// </summary>
        private void FileDelete_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("确定要删除该文件？", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                var mi = sender as MenuItem;
                var dict_ = mi.Tag as Dictionary<string, object>;
                string id = dict_["id"].ToString();

                int parent = 0;
                if (dict_.ContainsKey("parentid"))
                {
                    try
                    {
                        // parent stays 0 when the entry is missing or not numeric.
                        parent = Convert.ToInt32(dict_["parentid"]);
                    }
                    catch { }
                }

                int typeid = (int)dict_["typeid"];
                string msg = "";
                FileHelper.FileDelete(Convert.ToInt32(id), out msg);
                if (msg == "")
                {
                    MessageBox.Show("删除成功");
                    (Lefter as GARSATO.CoDesign.controllers.project).fnRefresh(parent.ToString(), (int)NodeType.DIR, typeid);
                }
                else
                {
                    MessageBox.Show(msg);
                }
            }
        }
        #endregion

        #region secfolder
        /// <summary>
        /// The second part of the id is passed whole as the special folder id. The folder is not
        /// created here.
        /// </summary>
        private void downloadSecfolder_Click(object sender, EventArgs e)
        {
            config config = config.Instance();
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;

            string id = dict_["id"].ToString();
            int typeid = (int)dict_["typeid"];

            string[] parts = id.Split('_');
            string wbsid = parts[0];
            int childtype = Convert.ToInt32(parts[1]);

            int pathType = config.PathType;
            string resultString = GetSecFolderPath(wbsid, childtype, pathType);
            dynamic o = JsonConvert.DeserializeObject(resultString) as Newtonsoft.Json.Linq.JObject;

            if (o["state"].ToString() == "1")       //远程请求成功
            {
                string relativePath = (string)o["path"];
                string folder = config.RootFolder;

                folder += relativePath;
                if (!folder.EndsWith("\\"))
                {
                    folder += "\\";
                }

                // This three-argument dialog form has no dir filter, unlike the one in
                // downloadDir_Click.
                downloadSecFolder form = new downloadSecFolder(wbsid, typeid, folder);
                form.ShowDialog();
            }
            else
            {
                string msg = (string)o["msg"];
                Lefter.Invoke(new Action(() =>
                {
                    MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        }

        /// <summary>
        /// Resolves the special folder's path through the service, creates it if missing and opens
        /// it. Failures show the service's msg.
        /// </summary>
        private void workfolderSecfolder_Click(object sender, EventArgs e)
        {
            config config = config.Instance();
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;

            string id = dict_["id"].ToString();
            int typeid = (int)dict_["typeid"];

            string[] parts = id.Split('_');
            string wbsid = parts[0];
            int childtype = Convert.ToInt32(parts[1]);

            int pathType = config.PathType;
            string resultString = GetSecFolderPath(wbsid, childtype, pathType);
            dynamic o = JsonConvert.DeserializeObject(resultString) as Newtonsoft.Json.Linq.JObject;

            if (o["state"].ToString() == "1")       //远程请求成功
            {
                string relativePath = (string)o["path"];
                string folder = config.RootFolder;
                if (folder.EndsWith("\\"))
                {
                    folder.TrimEnd('\\');
                }

                folder += relativePath;
                if (!folder.EndsWith("\\"))
                {
                    folder += "\\";
                }
                //如果目录不存在，就新建
                if (!System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }
                System.Diagnostics.Process.Start(folder);
            }
            else
            {
                string msg = (string)o["msg"];
                Lefter.Invoke(new Action(() =>
                {
                    MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        }

        /// <summary>
        /// Returns the raw reply. The click handlers read state, path and msg from it.
        /// </summary>
        private static string GetSecFolderPath(string wbsid, int secfolderid, int pathType)
        {
            var api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("wbsid", wbsid.ToString());
            dict.Add("secfolderid", secfolderid.ToString());
            dict.Add("pathType", pathType.ToString());
            return api.Post("/project/GetSecFolderPath", dict).Result;
        }

        private void RefreshSecfolder_Click(object sender, EventArgs e)
        {
            config config = config.Instance();
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;

            string id = dict_["id"].ToString();
            int typeid = (int)dict_["typeid"];

            string[] parts = id.Split('_');
            string wbsid = parts[0];
            int childtype = Convert.ToInt32(parts[1]);
        }
        #endregion

        #region File
        /// <summary>
        /// Passes int.MaxValue as the version, the same argument FileOpen_Click and
        /// FileDownload_Click use. The folder comes from the reply's "path".
        /// </summary>
        private void FileWorkfolder_Click(object sender, EventArgs e)
        {
            config config = config.Instance();
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;

            int id = Convert.ToInt32(dict_["id"]);

            string resultString = FileHelper.GetFileInfo(id, int.MaxValue);
            dynamic o = JsonConvert.DeserializeObject(resultString) as Newtonsoft.Json.Linq.JObject;

            if (o["state"].ToString() == "1")       //远程请求成功
            {
                var file = o["file"];
                string fileName = (string)file["FileName"];
                string filePath = (string)o["detail"]["FilePath"];
                string resultPath = (string)o["path"];

                string folder = config.RootFolder;
                if (folder.EndsWith("\\"))
                {
                    folder.TrimEnd('\\');
                }

                folder += resultPath;
                if (!folder.EndsWith("\\"))
                {
                    folder += "\\";
                }
                //如果目录不存在，就新建
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                System.Diagnostics.Process.Start(folder);
            }
            else
            {
                string msg = (string)o["msg"];
                Lefter.Invoke(new Action(() =>
                {
                    MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        }
        #endregion

        #region 基础方法 用于场景应用端回调时匹配模型扩展
        /// <summary>
        /// projectId and wbsId are set only when the reply's state is "1"; otherwise they keep the
        /// caller's values.
        /// </summary>
        internal static void GetWbsId(int dirId, ref string projectId, ref string wbsId)
        {
            var api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("dirId", dirId.ToString());
            var result = api.Post("/Project/GetDirInfo", dict).Result;
            dynamic json = JsonConvert.DeserializeObject(result) as Newtonsoft.Json.Linq.JObject;
            if (json["state"].ToString() == "1")
            {
                projectId = json["dir"]["ProjectId"].ToString();
                wbsId = json["dir"]["WbsId"].ToString();
            }
        }

        /// <summary>
        /// Returns the dir's CreateUser, or "" when the reply's state is not "1".
        /// </summary>
        private static string GetDirOwner(int dirId)
        {
            string owner = "";
            var api = new ApiHelper();
            var dict = new Dictionary<string, string>();
            dict.Add("dirId", dirId.ToString());
            var result = api.Post("/Project/GetDirInfo", dict).Result;
            dynamic json = JsonConvert.DeserializeObject(result) as Newtonsoft.Json.Linq.JObject;
            if (json["state"].ToString() == "1")
            {
                owner = json["dir"]["CreateUser"].ToString();
            }
            return owner;
        }
        #endregion

        #region 跳转
        /// <summary>
        /// Hands the node's whole dictionary to the project control, which handles adding the file.
        /// </summary>
        private void AddFile_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            (Lefter as GARSATO.CoDesign.controllers.project).fnAddFile(dict_);
        }

        /// <summary>
        /// Hands the node's whole dictionary to the project control, so one handler serves every
        /// node type.
        /// </summary>
        private void Refresh_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            (Lefter as GARSATO.CoDesign.controllers.project).fnRefresh(dict_);
        }

        /// <summary>
        /// Opens the add-dir dialog for this node. On OK the node's children are refreshed, using
        /// the node type and type id read back from the form.
        /// </summary>
        private void AddTreeNode_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;

            string id = dict_["id"].ToString();

            AddTreeNode form = new AddTreeNode();
            form.id = id;
            form.typeid = (int)dict_["typeid"];
            form.nodetype = (int)dict_["nodetype"];
            DialogResult dr = form.ShowDialog();
            if (dr == DialogResult.OK)
            {
                (Lefter as GARSATO.CoDesign.controllers.project).fnRefreshDir(id, form.nodetype, form.typeid);
            }
        }

        /// <summary>
        /// FileHelper reports failures through msg, and a non-empty msg is shown as an error on the
        /// UI thread.
        /// </summary>
        private void FileOpen_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            int id = Convert.ToInt32(dict_["id"]);

            string msg = "";

            FileHelper.FileOpen(id, out msg, int.MaxValue);
            if (msg != "")
            {
                Lefter.Invoke(new Action(() =>
                {
                    MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        }

        private void FileDownload_Click(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            var dict_ = mi.Tag as Dictionary<string, object>;
            int id = Convert.ToInt32(dict_["id"]);

            string msg = "";

            // The download runs on after this call returns, so the done message is its last
            // argument, shown once the file is saved; a cancelled save shows nothing.
            FileHelper.FileDownload(id, out msg, int.MaxValue, () => MessageBox.Show("下载完成"));
            // Only errors known when the call returns arrive through msg; they are shown as an
            // error box.
            if (msg != "")
            {
                Lefter.Invoke(new Action(() =>
                {
                    MessageBox.Show(msg, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        }
        #endregion
    }
}
