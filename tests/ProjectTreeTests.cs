/*
 * Tests that act as the project tree page and as the user: each selects a project in the tree
 * page, builds a node's context menu through TreeHelper.GetTreeNodeMenu, clicks items, drives the
 * dialogs and message boxes they open, and checks the outcome against the service API, the FTP
 * server, the local work folder and the scripts the page was asked to run. Clicks that open modal
 * windows go through Plugin.Later, on a pool thread, so the test thread stays free to answer them.
 * All tests share one host started by Plugin.Start and one script log, so script checks count
 * against earlier values, and new dirs and files get unique names from U.
 */
using AcadHost;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CefSharp.WinForms;
using FluentFTP;
using GARSATO.CoDesign.controllers;
using GARSATO.CoDesign.forms;
using GARSATO.CoDesign.lib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace GARSATO.CoDesign.Tests
{
    /// <summary>Acting as the project tree page (ProjectPage, TreeHelper.GetTreeNodeMenu) and as the user.</summary>
    public class ProjectTreeTests : IDisposable
    {
        /// <summary>
        /// Node type codes passed as nodetype to GetTreeNodeMenu and echoed in the refresh scripts,
        /// e.g. 6 in "fnRefreshDir('W111_2',6,1);".
        /// </summary>
        const int PROJECT = 0, WBSNODE = 1, FOLDER = 2, DIR = 3, FILE = 4, SECFOLDER = 6, PHASE = 7;
        /// <summary>
        /// Expected labels, comma-joined in menu order as Labels builds them, for a dir the user
        /// may change, as owner or as project manager.
        /// </summary>
        const string Full = "添加,排序,下载,删除,移动,重命名,工作目录,刷新";
        /// <summary>
        /// Expected labels for a file the user owns and that is not checked out by anyone else.
        /// </summary>
        const string Owner = "打开,下载,删除,重命名,签出修改,版本管理,工作目录";
        /// <summary>The special folder W111_2 (设计图纸 of P1 / 一期 / 建筑) in the work folder.</summary>
        static readonly string Sec = Path.Combine(config.Instance().RootFolder, "项目一", "一期", "建筑", "设计图纸");
        /// <summary>
        /// A snapshot array, so forms can be disposed while going through it; read it only on the
        /// UI thread via Host.Invoke.
        /// </summary>
        static Form[] Forms => System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray();

        /// <summary>
        /// xUnit makes a new instance for each test and calls this after it; up to five rounds 300
        /// ms apart, because closing one modal form can leave another modal form behind.
        /// </summary>
        public void Dispose()
        {
            // A failed test may leave a dialog open: close it, so that the next tests and the exit go on.
            for (int i = 0; i < 5 && Host.Invoke(() => Forms.Any(f => f.Modal)); i++, System.Threading.Thread.Sleep(300))
                Host.Invoke(() => Forms.Where(f => f.Modal).ToList().ForEach(f => f.Dispose()));
        }

        /// <summary>
        /// Columns: project to select, node type, typeid, node id, parent id, state, version,
        /// expected labels. The same dir "2" gives Full under P1 but only 刷新 under P2, because the
        /// selected project changes the user's role.
        /// </summary>
        [Theory]
        [InlineData("P1", PROJECT, 0, "P1", "", "", 0, "刷新,工作目录")]
        [InlineData("P1", PHASE, 0, "W11", "P1", "", 0, "刷新")]
        [InlineData("P1", WBSNODE, 0, "W112", "W11", "", 0, "刷新,工作目录")]
        [InlineData("P1", FOLDER, 1, "W111_1", "W111", "", 0, "任务,刷新")]
        [InlineData("P1", SECFOLDER, 1, "W111_2", "W111", "", 0, "添加目录,刷新,下载,工作目录")]
        [InlineData("P1", SECFOLDER, 2, "W111_3", "W111", "", 0, "添加目录,刷新")]
        [InlineData("P1", DIR, 1, "2", "W111_2", "", 0, Full)]                     // u1003's dir, project manager
        [InlineData("P2", DIR, 1, "2", "W111_2", "", 0, "刷新")]                   // neither owner nor manager
        [InlineData("P2", DIR, 1, "1", "W111_2", "", 0, Full)]                     // the user's own dir
        [InlineData("P1", FILE, 1, "14", "4", "checkout", 1, "打开,下载,发布版本,撤销签出,版本管理,工作目录")]
        [InlineData("P2", FILE, 1, "14", "4", "checkout", 1, "打开,下载,工作目录")]
        [InlineData("P2", FILE, 1, "11", "3", "", 2, Owner)]                        // the user's own file
        [InlineData("P2", FILE, 1, "11", "3", "null", 2, Owner)]
        [InlineData("P1", FILE, 2, "13", "1", "", 2, "打开,下载,工作目录")]          // not a drawing folder
        public void NodeMenuFollowsNodeTypeOwnerAndManager(string projectId, int nodetype, int typeid, string id,
            string parent, string state, int version, string expected)
        {
            // The selected project is part of what decides the menu, so it is set before the menu
            // is built.
            Select(projectId);
            try
            {
                // Built with an empty name; the labels depend on node type, owner, manager, state
                // and version.
                ContextMenu menu = NodeMenu(id, typeid, nodetype, parent, state, "", version);
                Assert.Equal(expected, Labels(menu));
                // Rows without 刷新 stop after the label check.
                if (!expected.Contains("刷新")) return;
                // For example id "W11", nodetype 7 and typeid 0 give "fnRefresh('W11',7,0);".
                string refresh = "fnRefresh('" + id + "'," + nodetype + "," + typeid + ");";
                // The page's script log is shared with earlier tests, so the check is relative to
                // this count.
                int before = Count(refresh);
                // Now clicks on the UI thread and waits, which only works because 刷新 opens no
                // modal window.
                Now(menu, "刷新");
                Assert.Equal(before + 1, Count(refresh));
            }
            finally
            {
                // Puts the page back on P1 even when an assertion above fails.
                Select("P1");
            }
        }

        [Fact]
        public void WorkFolderItemOpensTheNodeFolderInTheWorkFolder()
        {
            Select("P1");
            // A fresh dir, so its work folder path has not been used before.
            string dir = U("工作"), dirId = NewDir(dir).ToString();
            // Each row gives the node and the work folder path, relative to RootFolder, that 工作目录
            // must open; file 12 lies in dir 1, whose folder is 设计图纸/平面.
            var nodes = new[]
            {
                new { node = PROJECT, id = "P1", parent = "", path = "项目一" },
                new { node = WBSNODE, id = "W111", parent = "W11", path = "项目一/一期/建筑" },
                new { node = SECFOLDER, id = "W111_2", parent = "W111", path = "项目一/一期/建筑/设计图纸" },
                new { node = DIR, id = dirId, parent = "W111_2", path = "项目一/一期/建筑/设计图纸/" + dir },
                new { node = FILE, id = "12", parent = "1", path = "项目一/一期/建筑/设计图纸/平面" },
            };
            foreach (var n in nodes)
            {
                string folder = Path.Combine(config.Instance().RootFolder, n.path);
                // ClickOpens accepts either the shell log line or the Process.Start exception
                // thrown under Mono.
                ClickOpens(Item(NodeMenu(n.id, 1, n.node, n.parent, "", "x.dwg"), "工作目录"), folder);
                // Whichever way the open went, the folder must exist after the click, also for the
                // new dir.
                Assert.True(Directory.Exists(folder), folder);
            }
        }

        [Fact]
        public void AddDirUnderSpecialFolderAndDirRefusesTakenName()
        {
            Select("P1");
            string top = U("加"), sub = U("子");
            // Counted before, as earlier tests may already have refreshed W111_2.
            int before = Count("fnRefreshDir('W111_2',6,1);");
            // On the special folder 添加目录 is a top-level item; on a dir it sits under 添加, as used
            // below.
            Assert.Equal("添加成功", AddDir(NodeMenu("W111_2", 1, SECFOLDER, "W111"), "添加目录", top));
            Assert.Equal(before + 1, Count("fnRefreshDir('W111_2',6,1);"));
            // The add dialog gives back no id, so it is looked up by the unique name.
            int topId = DirId(top);
            ContextMenu menu = NodeMenu(topId.ToString(), 1, DIR, "W111_2");
            Assert.Equal("添加成功", AddDir(menu, "添加/添加目录", sub));
            // The sub dir must hang under the dir whose menu added it.
            Assert.Equal(topId, (int)Api("/Project/GetDirInfo", "dirId", DirId(sub).ToString())["dir"]["ParentId"]);
            // Adding the same name again under the same parent is refused, and AddDir then cancels
            // the dialog.
            Assert.Equal("名称已存在：" + sub, AddDir(menu, "添加/添加目录", sub, refused: true));
            // Two adds were tried under the top dir, but only the accepted one refreshed it.
            Assert.Equal(1, Count("fnRefreshDir('" + topId + "',3,1);"));     // not for the refused one
        }

        /// <summary>Adds a dir through the item's AddTreeNode dialog and gives back the outcome shown.</summary>
        static string AddDir(ContextMenu menu, string item, string name, bool refused = false)
        {
            // The handler shows a modal dialog, so it runs on a pool thread; Host.Invoke from here
            // stays possible while it is open.
            Task click = Click(menu, item);
            AddTreeNode form = Plugin.WaitForm<AddTreeNode>();
            Fill(form, "txt_dirname", name);
            // Press and not Plugin.Click: OK brings up a message box, and a synchronous click
            // would not return until it was answered.
            Press(form, "btn_ok");
            // Answers with OK and keeps the text, which is the outcome this helper returns.
            string shown = Plugin.AnswerMessage();
            // Cancel closes the dialog without a message box, so a synchronous click is enough
            // here.
            if (refused) Plugin.Click(form, "btn_cancle");      // the dialog stays open after a refusal
            // Fails the test if the menu click's handler has not returned within 30 seconds.
            Done(click);
            return shown;
        }

        [Fact]
        public void DeleteDirAsksRefusesNonEmptyDirThenRefreshesParent()
        {
            Select("P1");
            // The top dir gets a sub dir, so it cannot be deleted at first.
            int top = NewDir(U("删")), sub = NewDir(U("删子"), top);

            // Refused: the dir still holds the sub dir.
            Assert.Equal("目录不为空，不能删除", DeleteDir(top, "W111_2"));
            Assert.Equal("删除成功", DeleteDir(sub, top.ToString()));
            // Deleting the sub dir refreshes its parent, the top dir, with nodetype 3.
            Assert.Equal(1, Count("fnRefresh('" + top + "',3,1);"));
            // The deleted dir still answers GetDirInfo, with state "0"; DirId only takes dirs with
            // state "1".
            Assert.Equal("0", (string)Api("/Project/GetDirInfo", "dirId", sub.ToString())["state"]);
            int before = Count("fnRefresh('W111_2',6,1);");
            // With the sub dir gone the top dir can now be deleted, refreshing the special folder.
            Assert.Equal("删除成功", DeleteDir(top, "W111_2"));
            Assert.Equal(before + 1, Count("fnRefresh('W111_2',6,1);"));
        }

        /// <summary>Clicks 删除 on a dir, confirms, and gives back the outcome shown.</summary>
        static string DeleteDir(int id, string parent)
        {
            // Two message boxes follow: the confirmation, answered Yes, then the outcome.
            Task click = Click(NodeMenu(id.ToString(), 1, DIR, parent), "删除");
            Assert.Equal("确定要删除该目录？", Plugin.AnswerMessage("Yes"));
            string shown = Plugin.AnswerMessage();
            Done(click);
            return shown;
        }

        [Fact]
        public void SortDirSavesTheNewOrderOfItsSubDirs()
        {
            Select("P1");
            int top = NewDir(U("排"));
            string[] names = { U("甲"), U("乙"), U("丙") };
            // Created in order, so the list starts as 甲, 乙, 丙.
            int[] ids = names.Select(n => NewDir(n, top)).ToArray();

            Task click = Click(NodeMenu(top.ToString(), 1, DIR, "W111_2"), "排序");
            DirSort form = Plugin.WaitForm<DirSort>();
            ListBox list = Plugin.Find<ListBox>(form, "lb_dirs");
            // The dialog lists the direct sub dirs by name in their current order.
            Assert.Equal(names, Host.Invoke(() => list.Items.Cast<string>().ToArray()));
            // Selecting 丙 and moving it up twice: [甲,乙,丙] becomes [甲,丙,乙], then [丙,甲,乙].
            Host.Invoke(() => list.SelectedIndex = 2);
            Plugin.Click(form, "btn_up");
            Plugin.Click(form, "btn_up");
            // OK saves and closes without a message box, so a synchronous click does not hang.
            Plugin.Click(form, "btn_ok");
            Done(click);

            // Saving the order refreshes the sorted dir itself, once.
            Assert.Equal(1, Count("fnRefreshDir('" + top + "',3,1);"));
            // The list is filtered to direct children of the top dir, whose order must now be
            // ids[2], ids[0], ids[1].
            Assert.Equal(new[] { ids[2], ids[0], ids[1] }, TreeHelper.GetDirList(top)["dirs"]
                .Where(d => (int)d["ParentId"] == top).Select(d => (int)d["DirId"]));
        }

        /// <summary>The dir and the dirs under it are not offered; the dir moves with its files.</summary>
        [Fact]
        public void MoveDirOffersNoPlaceUnderItselfAndTakesItsFiles()
        {
            Select("P1");
            string name = U("移"), sub = U("移子"), other = U("到");
            // The moved dir carries a file, to check that files go with it.
            int dir = NewDir(name), to = NewDir(other), file = NewFile(dir, "随行.dwg", Dwg("随行"));
            // A sub dir under the moved dir, whose path also contains the moved dir's name.
            NewDir(sub, dir);
            int before = Count("fnRefresh('W111_2',6,1);");

            Task click = Click(NodeMenu(dir.ToString(), 1, DIR, "W111_2"), "移动");
            DirMove form = Plugin.WaitForm<DirMove>();
            string[] places = Host.Invoke(() => Plugin.Find<ListBox>(form, "lb_dirs").Items.Cast<string>().ToArray());
            // Places are backslash-joined paths from the special folder down; its existing dirs 平面
            // and 平面\一层 come first.
            Assert.Equal(new[] { "设计图纸", "设计图纸\\平面", "设计图纸\\平面\\一层" }, places.Take(3));
            Assert.Contains("设计图纸\\" + other, places);
            // Any path containing the moved dir's name is absent, which covers the dir itself and
            // its sub dir.
            Assert.DoesNotContain(places, p => p.Contains(name));
            Host.Invoke(() => Plugin.Find<ListBox>(form, "lb_dirs").SelectedItem = "设计图纸\\" + other);
            Plugin.Click(form, "btn_ok");
            Done(click);

            // Both the old parent (the special folder) and the new parent dir are refreshed.
            Assert.Equal(before + 1, Count("fnRefresh('W111_2',6,1);"));
            Assert.Equal(1, Count("fnRefresh('" + to + "',3,1);"));
            // The service records the new parent.
            Assert.Equal(to, (int)Api("/Project/GetDirInfo", "dirId", dir.ToString())["dir"]["ParentId"]);
            // The file's path now ends with the new parent and the moved dir's name.
            Assert.EndsWith("\\" + other + "\\" + name, (string)Api("/file/FileInfo", "fileid", file.ToString())["path"]);
        }

        [Fact]
        public void RenameDirRefusesTakenNameThenRenamesAndRefreshesParent()
        {
            Select("P1");
            string taken = U("名");
            // The renamed dir sits under a dir that also holds a dir with the taken name.
            int dir = NewDir(U("改")), sub = NewDir(U("改子"), dir);
            NewDir(taken, dir);
            ContextMenu menu = NodeMenu(sub.ToString(), 1, DIR, dir.ToString());

            // 重命名 opens the same AddTreeNode dialog as adding, so AddDir drives it; the taken name
            // is refused.
            Assert.Equal("名称已存在：" + taken, AddDir(menu, "重命名", taken, refused: true));
            // A plain name is enough here, as the parent dir is new and holds no such name.
            Assert.Equal("重命名成功", AddDir(menu, "重命名", "新名"));
            // A successful rename refreshes the parent dir with nodetype 3.
            Assert.Equal(1, Count("fnRefresh('" + dir + "',3,1);"));
            Assert.Equal("新名", (string)Api("/Project/GetDirInfo", "dirId", sub.ToString())["dir"]["DirName"]);
        }

        [Fact]
        public void DownloadDirFetchesCheckedFilesOfThatDirIntoItsWorkFolder()
        {
            Select("P1");
            string dirName = U("目录下载"), want = "要.dwg", text = Dwg(want);
            int dir = NewDir(dirName);
            NewFile(dir, want, text);
            NewFile(dir, "不要.dwg", Dwg("不要"));
            // A file in a sub dir, which the dir download must not list.
            NewFile(NewDir(U("其他"), dir), "子目录的.dwg", Dwg("子"));

            Task click = Click(NodeMenu(dir.ToString(), 1, DIR, "W111_2"), "下载");
            downloadSecFolder form = Plugin.WaitForm<downloadSecFolder>();
            Host.Invoke(() =>
            {
                CheckedListBox list = Plugin.Find<CheckedListBox>(form, "clb_files");
                // Only files directly in the dir appear, in the order they were recorded.
                Assert.Equal(new[] { want, "不要.dwg" }, list.Items.Cast<string>());
                // Only the first file is checked.
                list.SetItemChecked(0, true);
            });
            // Pressed off the test thread, since it ends in a message box.
            Press(form, "btn_download");
            Assert.Equal("下载完成", Plugin.AnswerMessage());
            Done(click);
            // The checked file lands in the dir's folder under the special folder's work folder,
            // under its own name.
            Assert.Equal(text, File.ReadAllText(Path.Combine(Sec, dirName, want)));
            // The unchecked file is not fetched.
            Assert.False(File.Exists(Path.Combine(Sec, dirName, "不要.dwg")));
        }

        [Fact]
        public void AddFileUploadsPickedFilesWithReferencesThenOpenAndDownloadBringThemBack()
        {
            Select("P1");
            // A local folder standing for where the user picks files.
            string dirName = U("文件"), local = Directory.CreateDirectory(Path.Combine(Plugin.Dir, "pick", dirName)).FullName;
            // The main drawing has an external reference to 底图.dwg, which lies next to it.
            string host = Dwg("总图", xref: "底图.dwg"), basemap = Dwg("底图"), note = "说明 " + dirName;
            File.WriteAllText(Path.Combine(local, "总图.dwg"), host);
            File.WriteAllText(Path.Combine(local, "底图.dwg"), basemap);
            File.WriteAllText(Path.Combine(local, "说明.txt"), note);
            int dir = NewDir(dirName);

            Task click = Click(NodeMenu(dir.ToString(), 1, DIR, "W111_2"), "添加/添加文件");
            // Mono's dialog takes several names quoted and separated by a space; 底图.dwg is not
            // picked.
            FileDialog("添加文件", "\"" + Path.Combine(local, "总图.dwg") + "\" \"" + Path.Combine(local, "说明.txt") + "\"");
            Done(click);
            // The upload goes on after the click has returned, so the test waits for the dir
            // refresh.
            Plugin.Until(() => Count("fnRefreshDir('" + dir + "',3,1);") == 1);

            // Ids are found by name and by the path ending in this dir.
            int hostId = FileId("总图.dwg", dirName), noteId = FileId("说明.txt", dirName);
            JObject info = Api("/file/FileInfo", "fileid", hostId.ToString());
            // The stored FTP content matches the local file byte for byte through UTF-8.
            Assert.Equal(host, Plugin.FtpText((string)info["detail"]["FilePath"]));
            // The referenced drawing was found through the main drawing and uploaded as its single
            // reference.
            Assert.Equal("底图.dwg", (string)info["refs"].Single()["RefName"]);
            Assert.Equal(basemap, Plugin.FtpText((string)info["refs"][0]["FtpPath"]));
            Assert.Equal(note, Plugin.FtpText((string)Api("/file/FileInfo", "fileid", noteId.ToString())["detail"]["FilePath"]));
            // Picking a name the dir already holds is refused, and the service's message is shown.
            click = Click(NodeMenu(dir.ToString(), 1, DIR, "W111_2"), "添加/添加文件");
            FileDialog("添加文件", Path.Combine(local, "说明.txt"));
            Assert.Equal("文件已存在：说明.txt", Plugin.AnswerMessage());     // refused by the service
            Done(click);

            // Open brings the drawing and its reference, under their names, into the work folder.
            string work = Path.Combine(Sec, dirName);
            // Open runs on the UI thread and writes the files later; Read gives null while a file
            // is missing or locked.
            Now(NodeMenu(hostId.ToString(), 1, FILE, dir.ToString(), "", "总图.dwg"), "打开");
            Plugin.Until(() => Read(Path.Combine(work, "总图.dwg")) == host && Read(Path.Combine(work, "底图.dwg")) == basemap);

            string saved = Path.Combine(local, "下载.txt");
            click = Click(NodeMenu(noteId.ToString(), 1, FILE, dir.ToString(), "", "说明.txt"), "下载");
            // A save dialog of any title, given the full path to write to.
            FileDialog(null, saved);
            Assert.Equal("下载完成", Plugin.AnswerMessage());
            Done(click);
            // The written file is checked, as the shell open after a download cannot be observed.
            Plugin.Until(() => File.Exists(saved) && File.ReadAllText(saved) == note);
        }

        [Fact]
        public void CancelledFileDownloadSaysNothing()
        {
            Select("P1");
            // File 13 of dir 1 is data the service already holds.
            Task click = Click(NodeMenu("13", 1, FILE, "1", "", "设计说明.pdf"), "下载");
            // Cancels the save dialog.
            FileDialog(null, null);
            // If the click has not ended within 5 seconds a message box is open; the failure text
            // answers it, closing it and showing what it said.
            bool ended = click.Wait(5000);
            Assert.True(ended, "after a cancelled download the plug-in says: " + (ended ? "" : Plugin.AnswerMessage()));
        }

        [Fact]
        public void CheckOutOpensFilePublishVersionUploadsItAndVersionsListIt()
        {
            Select("P1");
            string dirName = U("签出"), v1 = Dwg("第一版"), v2 = Dwg("第二版");
            int dir = NewDir(dirName), id = NewFile(dir, "签出图.dwg", v1);
            string local = Path.Combine(Sec, dirName, "签出图.dwg"), pid = dir.ToString();

            // Check-out opens nothing modal, so it runs synchronously.
            Now(NodeMenu(id.ToString(), 1, FILE, pid, "", "签出图.dwg"), "签出修改");
            // The page is told the file's new state, with the dir as parent.
            Assert.Equal(1, Count("fnChangeFileState('" + dir + "','" + id + "','checkout');"));
            Assert.Equal("checkout", (string)Info(id)["State"]);
            // The file is opened for editing in its work folder; Read returns null until it is
            // written.
            Plugin.Until(() => Read(local) == v1);          // opened for editing in the work folder

            // The edit is written locally, then the same file is opened in the editor.
            File.WriteAllText(local, v2);
            Host.Execute("OPEN " + local);      // still open in the editor: publishing is refused
            // Passing state "checkout" gives the menu the item 发布版本.
            Task click = Click(NodeMenu(id.ToString(), 1, FILE, pid, "checkout", "签出图.dwg"), "发布版本");
            Assert.Equal("请先保存并关闭该文件，然后再发布新版本。", Plugin.AnswerMessage());
            Done(click);
            // Closing without saving leaves the local file with the second version written above.
            Host.Invoke(() => Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Cast<Document>()
                .First(d => d.Name == "签出图.dwg").CloseAndDiscard());
            click = Click(NodeMenu(id.ToString(), 1, FILE, pid, "checkout", "签出图.dwg"), "发布版本");
            FileCommit commit = Plugin.WaitForm<FileCommit>();
            // The commit note becomes the version's content.
            Fill(commit, "txt_content", "加了说明");
            // OK hands the commit to a pool thread: the window is free at once, with no outcome yet.
            Assert.Null(Host.Invoke(() => { Plugin.Find<Button>(commit, "btn_ok").PerformClick(); return commit.ReturnMsg; }));
            // The click ends at once; the commit itself goes on in the background.
            Done(click);
            // After the commit the state goes back to empty.
            Assert.Equal(1, Count("fnChangeFileState('" + dir + "','" + id + "','');"));
            // The first entry in versions is the newest.
            JToken newest = Api("/file/GetFileVersions", "fileId", id.ToString())["versions"][0];
            // Version 2 with the note and the committing user.
            Assert.Equal(new object[] { 2, "加了说明", "u1001" },
                new object[] { (int)newest["Version"], (string)newest["Content"], (string)newest["CommitUser"] });
            Assert.Equal("", (string)Info(id)["State"]);
            // The upload is asynchronous, so the FTP content is polled until it holds the second
            // version.
            Plugin.Until(() => Plugin.FtpText((string)newest["FilePath"]) == v2);

            // With the state empty again, the owner's menu offers 版本管理.
            click = Click(NodeMenu(id.ToString(), 1, FILE, pid, "", "签出图.dwg"), "版本管理");
            FileVersions versions = Plugin.WaitForm<FileVersions>("查看版本：签出图.dwg");
            // Each row is the version number and sub item 4, the note; version 1 has no note,
            // hence "1 ".
            Assert.Equal(new[] { "2 加了说明", "1 " }, Host.Invoke(() => Plugin.Find<ListView>(versions, "lv_versions")
                .Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[4].Text).ToArray()));
            Plugin.Click(versions, "btn_close");
            Done(click);
        }

        [Fact]
        public void VersionsDialogOpensDownloadsAndOpensVersionForReview()
        {
            Select("P1");
            string dirName = U("版本"), v1 = Dwg("版本一"), mark = U("批注");
            int dir = NewDir(dirName), id = NewFile(dir, "版本图.dwg", v1);
            JToken v = Api("/file/GetFileVersions", "fileId", id.ToString())["versions"][0];
            // A mark drawing under a different user's FTP folder, with a unique name.
            string markPath = "/P1/W111/u1002/" + Guid.NewGuid() + ".dwg";
            // The mark's text is on layer 批阅.
            Plugin.FtpPut(markPath, Dwg(mark, "批阅"));
            // Registers the mark for version 1, using the version's Year, its name and FTP path.
            Api("/file/FileMarkSave", "fileId", id.ToString(), "year", (string)v["Year"], "fileVersion", "1",
                "guidname", Path.GetFileName(markPath), "ftppath", markPath, "content", "意见");

            Task click = Click(NodeMenu(id.ToString(), 1, FILE, dir.ToString(), "", "版本图.dwg"), "版本管理");
            FileVersions form = Plugin.WaitForm<FileVersions>();
            // The file has a single version, at index 0.
            Host.Invoke(() => Plugin.Find<ListView>(form, "lv_versions").Items[0].Selected = true);
            Press(form, "btn_open");
            // Opening the version writes it to the file's place in the work folder.
            Plugin.Until(() => Read(Path.Combine(Sec, dirName, "版本图.dwg")) == v1);

            string saved = Path.Combine(Plugin.Dir, "pick", dirName + ".dwg");
            // Download asks for a place to save through a file dialog.
            Press(form, "btn_download");
            FileDialog(null, saved);
            Assert.Equal("下载完成", Plugin.AnswerMessage());
            Assert.Equal(v1, File.ReadAllText(saved));

            // 批阅 opens the version in the editor with its marks; the dialog is then done.
            Press(form, "btn_remark");
            Done(click);
            Document doc = Host.Invoke(() => Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument);
            try
            {
                // The open document takes the version's GUID name.
                Assert.Equal((string)v["GuidName"], doc.Name);
                // The mark text arrives later, so it is polled; the version's own text must be
                // there too.
                Plugin.Until(() => Texts(doc).Contains(mark));
                Assert.Contains("版本一", Texts(doc));
            }
            finally
            {
                // Closed without saving even when an assertion fails.
                Host.Invoke(() => doc.CloseAndDiscard());
            }
        }

        [Fact]
        public void CancelCheckOutFreesFile()
        {
            Select("P1");
            int dir = NewDir(U("撤销")), id = NewFile(dir, "撤销图.dwg", Dwg("撤销"));
            // Checked out directly through the service, so the menu is built with state
            // "checkout".
            Api("/file/FileCheckout", "fileid", id.ToString());
            Now(NodeMenu(id.ToString(), 1, FILE, dir.ToString(), "checkout", "撤销图.dwg"), "撤销签出");
            // Cancelling the check-out tells the page the file's state is empty again.
            Assert.Equal(1, Count("fnChangeFileState('" + dir + "','" + id + "','');"));
            Assert.Equal("", (string)Info(id)["State"]);
        }

        [Theory]
        [InlineData("撤销签出", "checkout", "该文件没有被您签出")]
        [InlineData("签出修改", "", "该文件已被王工签出")]
        [InlineData("发布版本", "checkout", "没有该文件的签出记录，请确认该文件是否在此电脑上签出？")]
        [InlineData("删除", "", "该文件已被签出，不能删除")]
        public void RefusedFileItemShowsTheReason(string item, string state, string expected)
        {
            Select("P1");
            // File 14 of dir 4 is held by another user, so each item is refused.
            Task click = Click(NodeMenu("14", 1, FILE, "4", state, "S-101 结构平面图.dwg"), item);
            // Deleting asks for confirmation before it is refused.
            if (item == "删除") Assert.Equal("确定要删除该文件？", Plugin.AnswerMessage("Yes"));
            Assert.Equal(expected, Plugin.AnswerMessage());
            Done(click);
            // A refusal leaves the other user's check-out in place.
            Assert.Equal("u1003", (string)Info(14)["CheckoutUser"]);
        }

        [Fact]
        public void RenameRefusesTakenNameThenRenamesAndDeleteRemovesFile()
        {
            Select("P1");
            int dir = NewDir(U("改名")), a = NewFile(dir, "甲.dwg", Dwg("甲")), b = NewFile(dir, "乙.dwg", Dwg("乙"));
            Task click = Click(NodeMenu(a.ToString(), 1, FILE, dir.ToString(), "", "甲.dwg"), "重命名");
            FileRename form = Plugin.WaitForm<FileRename>();
            // The dialog opens with the name without its extension.
            Assert.Equal("甲", Host.Invoke(() => Plugin.Find<TextBox>(form, "txt_content").Text));
            // The extension is kept, so 乙 clashes with 乙.dwg.
            Fill(form, "txt_content", "乙");
            Press(form, "btn_ok");
            Assert.Equal("名称已存在：乙.dwg", Plugin.AnswerMessage());
            Fill(form, "txt_content", "丙");
            // The dialog stays open after the refusal; the accepted name closes it with no message
            // box.
            Plugin.Click(form, "btn_ok");
            Done(click);
            // The page gets the new full name, extension included.
            Assert.Equal(1, Count("fnChangeFileName('" + dir + "','" + a + "','丙.dwg');"));
            Assert.Equal("丙.dwg", (string)Info(a)["FileName"]);

            click = Click(NodeMenu(b.ToString(), 1, FILE, dir.ToString(), "", "乙.dwg"), "删除");
            Assert.Equal("确定要删除该文件？", Plugin.AnswerMessage("Yes"));
            Assert.Equal("删除成功", Plugin.AnswerMessage());
            Done(click);
            Assert.Equal(1, Count("fnRefresh('" + dir + "',3,1);"));
            // A deleted file is no longer known to the service.
            Assert.Equal("文件不存在：" + b, (string)Api("/file/FileInfo", "fileid", b.ToString())["msg"]);
        }

        [Fact]
        public void DownloadSpecialFolderFetchesCheckedFilesUnderTheirNames()
        {
            Select("P1");
            // Names start with the unique dir name, as the folder's list also holds files of other
            // tests.
            string dirName = U("下载"), want = dirName + "要.dwg", skip = dirName + "不要.dwg", text = Dwg(want);
            int dir = NewDir(dirName);
            NewFile(dir, want, text);
            NewFile(dir, skip, Dwg(skip));

            Task click = Click(NodeMenu("W111_2", 1, SECFOLDER, "W111"), "下载");
            downloadSecFolder form = Plugin.WaitForm<downloadSecFolder>();
            Host.Invoke(() =>
            {
                CheckedListBox list = Plugin.Find<CheckedListBox>(form, "clb_files");
                Assert.Contains(skip, list.Items.Cast<string>());
                // Checked by index, since the list order depends on files added before.
                list.SetItemChecked(list.Items.IndexOf(want), true);
            });
            Press(form, "btn_download");
            Assert.Equal("下载完成", Plugin.AnswerMessage());
            Done(click);
            // A special folder download writes straight into the folder, not into the dir's sub
            // folder.
            Assert.Equal(text, File.ReadAllText(Path.Combine(Sec, want)));
            Assert.False(File.Exists(Path.Combine(Sec, skip)));
        }

        [Fact]
        public void TaskStartMenuShowsItsFilledAddressInDetailsPalette()
        {
            Select("P1");
            ContextMenu menu = NodeMenu("W111_1", 1, FOLDER, "W111");
            // 任务 has two sub menus, each with its own items.
            Assert.Equal("设计流程,校审流程", Labels(Item(menu, "任务")));
            Assert.Equal("发起设计任务,专业提资", Labels(Item(menu, "任务/设计流程")));
            Assert.Equal("图纸校审", Labels(Item(menu, "任务/校审流程")));

            // Only the authority of WebHost is kept; the scheme in the expected address is fixed
            // to http.
            string host = new Uri(config.Instance().WebHost).Authority;
            var details = Plugin.Control<righter>("详情", "详细信息");
            // The item fills the details palette's browser with a flow start address and shows the
            // palette.
            Now(menu, "任务/设计流程/专业提资");
            Assert.True(Plugin.Palette("详情").Visible);
            // The 专业提资 address carries project and discipline codes.
            Assert.Equal("http://" + host + "/Flow/Start?flow=2&user=u1001&key=token-u1001&prj=WN-P1-01&sprj=&spe=WN-P1-01-JZ",
                Browser(details).Address);
            Now(menu, "任务/校审流程/图纸校审");
            // The 图纸校审 address carries the node and its parent instead.
            Assert.Equal("http://" + host + "/Flow/Start?flow=3&user=u1001&key=token-u1001&node=W111_1&parent=W111",
                Browser(details).Address);
        }

        static project Tree
        {
            // Start returns at once after the first call, so every access to the tree can start
            // the host.
            get { Plugin.Start(); return Plugin.Control<project>("工作面板", "我的项目"); }
        }

        /// <summary>
        /// Searches the control and all its children for the control named "browser".
        /// </summary>
        static ChromiumWebBrowser Browser(Control c) => (ChromiumWebBrowser)c.Controls.Find("browser", true).First();

        /// <summary>Shows the project tab (its page loads) and selects the project in the page.</summary>
        static void Select(string projectId)
        {
            // The tree control sits in a tab page inside the palette's TabControl.
            project tree = Tree;
            // Selecting its tab lets the page load.
            Host.Invoke(() => ((TabControl)tree.Parent.Parent).SelectedTab = (TabPage)tree.Parent);
            // Waits until the browser's address is the project page.
            Plugin.Until(() => Host.Invoke(() => Browser(tree).Address).Contains("/Project/Index"));
            ((ProjectPage)Browser(tree).JavascriptObjectRepository.GetBoundObject("CoDesign")).SelectProject(projectId);
        }

        /// <summary>
        /// Note the argument order: version is passed fourth to GetTreeNodeMenu but is last here,
        /// with a default of 1.
        /// </summary>
        static ContextMenu NodeMenu(string id, int typeid, int nodetype, string parentid, string state = "", string name = "", int version = 1)
            => Host.Invoke(() => new TreeHelper(Tree).GetTreeNodeMenu(id, typeid, nodetype, version, parentid, state, name));

        /// <summary>The item at a path of labels, e.g. "添加/添加目录".</summary>
        static MenuItem Item(Menu menu, string path)
        {
            // Each label goes one level down the menu; the first item with that text wins, and a
            // missing label throws.
            foreach (string label in path.Split('/')) menu = menu.MenuItems.Cast<MenuItem>().First(i => i.Text == label);
            return (MenuItem)menu;
        }

        static string Labels(Menu menu) => string.Join(",", menu.MenuItems.Cast<MenuItem>().Select(i => i.Text));

        /// <summary>Clicks an item whose handler opens a dialog or a message box.</summary>
        static Task Click(Menu menu, string path)
        {
            // The item is resolved on the test thread; only the click goes through Later.
            MenuItem item = Item(menu, path);
            return Plugin.Later(() => item.PerformClick());
        }

        /// <summary>How often the tree page was asked to run the script.</summary>
        static int Count(string script)
        {
            // Counted under a lock on the list, so the enumeration does not clash with scripts
            // being recorded meanwhile.
            List<string> scripts = Browser(Tree).ExecutedScripts;
            lock (scripts) return scripts.Count(s => s == script);
        }

        /// <summary>
        /// Clicks an item that opens the path with the shell. Mono 6.8 cannot (mono_w32process_shell_execute
        /// finds xdg-open but gives up before running it): Process.Start throws and the shell log stays empty,
        /// so there the exception stands for it. After a download Mono loses that exception: tests check the file.
        /// </summary>
        static void ClickOpens(MenuItem item, string path)
        {
            // The click runs on the UI thread; any exception it throws is caught here.
            Exception e = Record.Exception(() => Host.Invoke(() => item.PerformClick()));
            // Shell log lines are compared after turning backslashes into slashes and trimming a
            // trailing slash.
            if (e != null) Assert.True(e is System.ComponentModel.Win32Exception && e.StackTrace.Contains("Process.Start"), e.ToString());
            else Plugin.Until(() => File.Exists(Plugin.ShellLog) && File.ReadAllLines(Plugin.ShellLog)
                .Any(l => l.Replace('\\', '/').TrimEnd('/') == path.Replace('\\', '/').TrimEnd('/')));
        }

        /// <summary>The text of a file, or null while it is missing or being written.</summary>
        static string Read(string path)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
            // missing file also gives null.
            try { return File.ReadAllText(path); } catch (IOException) { return null; }
        }

        /// <summary>
        /// Waits for the handler, so only for items that open nothing modal.
        /// </summary>
        static void Now(Menu menu, string path) => Host.Invoke(() => Item(menu, path).PerformClick());

        /// <summary>
        /// Returns without waiting for the click, so the test can answer what it opens.
        /// </summary>
        static void Press(Form form, string button) => Plugin.Later(() => Plugin.Find<Button>(form, button).PerformClick());

        /// <summary>
        /// Runs on the UI thread, where the text box may be set.
        /// </summary>
        static void Fill(Form form, string box, string text) => Host.Invoke(() => Plugin.Find<TextBox>(form, box).Text = text);

        /// <summary>
        /// 30 seconds for the handler of a menu click to return.
        /// </summary>
        static void Done(Task click) => Assert.True(click.Wait(30000), "the click did not end");

        /// <summary>Answers Mono's open or save dialog: types the file name(s) and accepts, or cancels (null).</summary>
        static void FileDialog(string title, string names)
        {
            // The last visible dialog form, optionally with that title, is taken.
            Form form = null;
            Plugin.Until(() => (form = Host.Invoke(() => Forms.LastOrDefault(f => f.Visible
                && f.GetType().Name == "DialogForm" && (title == null || f.Text == title)))) != null);
            // The file name box is the combo box with DropDown style.
            if (names != null) Host.Invoke(() => form.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = names);
            // Accepting may lead to a message box, so the button is pressed off the test thread.
            Plugin.Later(() => ((Button)(names == null ? form.CancelButton : form.AcceptButton)).PerformClick());
        }

        static string[] Texts(Document doc) => Host.Invoke(() =>
        {
            // Model space entities are read in a transaction on the UI thread.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // Only DBText entities count; other entities are skipped.
                return model.Cast<ObjectId>().Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<DBText>().Select(t => t.TextString).ToArray();
            }
        });

        /// <summary>
        /// Prefix plus the first six hex digits of a new Guid, for example 加3f2a9c.
        /// </summary>
        static string U(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// The pairs are name and value in turn; an odd count throws on the missing value.
        /// </summary>
        static JObject Api(string path, params string[] pairs)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2) form[pairs[i]] = pairs[i + 1];
            // Waits for the post and parses its reply as a JSON object.
            return JObject.Parse(new ApiHelper().Post(path, form).Result);
        }

        /// <summary>
        /// The file part of the FileInfo reply.
        /// </summary>
        static JToken Info(int file) => Api("/file/FileInfo", "fileid", file.ToString())["file"];

        /// <summary>A new dir of the user in W111_2 (设计图纸), or under the dir parent.</summary>
        static int NewDir(string name, int parent = 0) => (int)Api("/project/createDir", "id", parent == 0 ? "W111_2" : parent.ToString(),
            "nodetype", parent == 0 ? "6" : "3", "typeid", "1", "dirname", name)["dirId"];

        /// <summary>
        /// Scans dir ids from 1 up to 4999 for a live dir (state "1") with that name.
        /// </summary>
        static int DirId(string name)
        {
            for (int id = 1; id < 5000; id++)
            {
                // One service call per id.
                JObject o = Api("/Project/GetDirInfo", "dirId", id.ToString());
                if ((string)o["state"] == "1" && (string)o["dir"]["DirName"] == name) return id;
            }
            // Thrown when no live dir in the range has the name.
            throw new Exception("no dir " + name);
        }

        /// <summary>
        /// Searches the files of W111's special folders for the name in a path ending with that
        /// dir.
        /// </summary>
        static int FileId(string name, string dir) => (int)Api("/file/GetSecFolderFiles", "wbsId", "W111")["files"]
            .Single(f => (string)f["FileName"] == name && ((string)f["Path"]).EndsWith("\\" + dir))["FileId"];

        /// <summary>A new file of the user: its content on the FTP server, recorded in the dir.</summary>
        static int NewFile(int dir, string name, string content)
        {
            // The FTP name is a new Guid plus the original extension, stored under the user's W111
            // folder.
            string guid = Guid.NewGuid() + Path.GetExtension(name), ftp = "/P1/W111/u1001/" + guid;
            Plugin.FtpPut(ftp, content);
            // The files JSON holds one entry under the key "k".
            var files = new JObject { ["k"] = new JObject { ["filename"] = name, ["guidname"] = guid, ["ftppath"] = ftp } };
            // The id of the first recorded file is returned.
            return (int)Api("/file/UploadFiles", "files", files.ToString(), "projectId", "P1", "wbsId", "W111",
                "dirId", dir.ToString())["files"][0]["FileId"];
        }

        /// <summary>A drawing of the AutoCAD stand-in with one text, optionally with an external reference.</summary>
        static string Dwg(string text, string layer = "0", string xref = null) => ("{'format':'acad-stub-drawing 1','clayer':'0',"
            + "'layers':[{'name':'0'},{'name':'批阅'}],'blocks':[{'name':'*Model_Space','layout':true,'entities':[{'type':'DBText',"
            + "'layer':'" + layer + "','text':'" + text + "','position':[0,0,0]}]},{'name':'*Paper_Space','layout':true,'entities':[]}"
            + (xref == null ? "" : ",{'name':'XREF1','xref':'" + xref + "','entities':[]}") + "]}").Replace('\'', '"');
    }
}
