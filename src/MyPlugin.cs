/*
 * Gates the plugin on a local login program and, only after the reply "true", builds the plugin's
 * AutoCAD interface. Initialize asks the question through _Pipe, which runs a named-pipe exchange
 * on a background task and gathers the reply with ReadMessage. It then adds a pull-down menu whose
 * items send command names and arranges two palette sets. The palette sets and their controller
 * panels are static and built at type initialization, so the static methods that commands call
 * (showForm, showLeft and the remark dialogs) work on the same instances Initialize set up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Interop;
using CefSharp;
using GARSATO.CoDesign.lib;

namespace GARSATO.CoDesign
{
    public class MyPlugin : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {

        void Autodesk.AutoCAD.Runtime.IExtensionApplication.Initialize()
        {
            // .Result blocks AutoCAD's load thread until the pipe answers. Connect gives up after
            // 5 seconds when no login program is running; if one connects but never replies,
            // loading waits indefinitely.
            string result = _Pipe("login").Result;
            // Only the reply "true" in any letter case lets loading continue: "True" passes, while
            // "" from a failed connect, "1" or "false" return here with no menu and no palettes.
            if (result == null || result.ToLower() != "true")
            {
                return;
            }

            // 在菜单栏中添加菜单
            // 遍历app.MenuGroups.Item(0)菜单项, 检查是否添加过菜单
            for (int i = 0; i < app.MenuGroups.Item(0).Menus.Count; i++)
            {
                // The menu added below is titled with the user name.
                if(app.MenuGroups.Item(0).Menus.Item(i).Name == "协作工具：" + UserHelper.GetUserName())
                {
                    // A menu of this name already exists in the first menu group, so the whole
                    // setup, palettes included, is skipped.
                    return;
                }
            }
            // 顶级菜单
            AcadPopupMenu menu = app.MenuGroups.Item(0).Menus.Add("协作工具：" + UserHelper.GetUserName());
            // 批阅
            AcadPopupMenu remarkMenu = menu.AddSubMenu(menu.Count + 1, "插入批阅");
            // Each macro ends in "\n", which acts as Enter, so clicking the item runs the command
            // of that name at once, e.g. esmisRemarkLE in MyCommands.
            AcadPopupMenuItem remarkLE = remarkMenu.AddMenuItem(1, "直线      ", "esmisRemarkLE\n");
            AcadPopupMenuItem remarkREC = remarkMenu.AddMenuItem(2, "矩形云图  ", "esmisRemarkREC\n");
            AcadPopupMenuItem remarkCir = remarkMenu.AddMenuItem(3, "圆型云图  ", "esmisRemarkCir\n");
            AcadPopupMenuItem remarkHnd = remarkMenu.AddMenuItem(4, "自定义云图", "esmisRemarkHnd\n");
            // menu.Count + 1 is read afresh on each call, so each item is appended after the last
            // one: with only the submenu present, Count + 1 is 2 here.
            AcadPopupMenuItem remarkSave = menu.AddMenuItem(menu.Count + 1, "保存批阅  ", "esmisRemarkSave\n");
            AcadPopupMenuItem remarkClear = menu.AddMenuItem(menu.Count + 1, "撤销批阅  ", "esmisRemarkCancel\n");
            // 分割线
            menu.AddSeparator(menu.Count + 1);
            // 显示面板
            menu.AddMenuItem(menu.Count + 1, "显示工作面板", "showLeft\n");
            // 退出
            AcadPopupMenuItem exitMenu = menu.AddMenuItem(menu.Count + 1, "退出  ", "EXIT\n");
            menu.InsertInMenuBar(app.MenuBar.Count + 1);

            // 创建 PaletteSet
            ps.DockEnabled = DockSides.Right;
            ps.Style = PaletteSetStyles.SingleRowDock | PaletteSetStyles.UsePaletteNameAsTitleForSingle | PaletteSetStyles.Snappable | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowPropertiesMenu;
            // The details panel keeps a reference to the task panel; both are static, so they are
            // created before this line runs.
            controller_righter.TaskPanel = controller_task;
            controller_righter.Dock = System.Windows.Forms.DockStyle.Fill;
            ps.Add("详细信息", controller_righter);
            // The details palette starts hidden; showForm makes it visible and loads a page into
            // controller_righter.
            ps.Visible = false;
            // 840 wide by 100 high; showForm reapplies the same size and right dock each time it
            // runs.
            ps.Size = new System.Drawing.Size(840, 100);
            ps.Dock = DockSides.Right;

            // 左侧界面
            left.DockEnabled = DockSides.Left;
            left.Style = PaletteSetStyles.SingleColDock | PaletteSetStyles.SingleRowDock | PaletteSetStyles.UsePaletteNameAsTitleForSingle | PaletteSetStyles.Snappable | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowPropertiesMenu;
            controller_task.Dock = DockStyle.Fill;
            left.Add("我的任务", controller_task);
            controller_project.Dock = DockStyle.Fill;
            left.Add("我的项目", controller_project);
            left.Add("资源中心", controller_resource);
            controller_resource.Dock = DockStyle.Fill;
            left.Visible = true;
            left.Size = new System.Drawing.Size(480, 100);
            left.Dock = DockSides.Left;
        }

        /// <summary>
        /// Returns an already started task whose result is the server's whole reply decoded as
        /// UTF-8, or "" when the connect fails.
        /// </summary>
        Task<string> _Pipe(string question)
        {
            string input = "";

            // 创建一个新任务
            Task<string> pipeTask = new Task<string>(() =>
            {
                // 创建命名管道
                NamedPipeClientStream pipeClient = new NamedPipeClientStream("esmis3Login");

                // 连接服务端
                try
                {
                    // Waits at most 5000 ms for a pipe named esmis3Login on the local machine; a
                    // timeout or any other connect error is caught and becomes "", which
                    // Initialize treats like a refusal.
                    pipeClient.Connect(5000);
                }
                catch
                {
                    return "";
                }

                // The loop runs only once: it writes the question, flushes it, then reads one
                // reply.
                while (true)
                {
                    // 发送数据到服务端
                    byte[] question_bytes = Encoding.UTF8.GetBytes(question);
                    // The question goes out as raw UTF-8 bytes with no length prefix or
                    // terminator; "login" is 5 bytes.
                    pipeClient.Write(question_bytes, 0, question_bytes.Length);
                    pipeClient.Flush();

                    // 读取服务端发来的数据
                    input = Encoding.UTF8.GetString(ReadMessage(pipeClient));
                    break;
                }

                // 关闭管道
                pipeClient.Close();
                pipeClient.Dispose();
                return input;
            });

            // 启动任务
            pipeTask.Start();
            return pipeTask;
        }

        /// <summary>
        /// Reads in 4096-byte chunks until the server closes its end after its one reply; a reply
        /// longer than the buffer is joined in order.
        /// </summary>
        byte[] ReadMessage(PipeStream s)
        {
            MemoryStream ms = new MemoryStream();

            byte[] buffer = new byte[0x1000];

            int count;
            // Only count bytes of each read are copied, so a 5000-byte reply read as 4096 then 904
            // bytes yields exactly 5000 bytes, not 8192.
            while ((count = s.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, count);
            }

            // An empty array comes back if the server closes without writing, which _Pipe decodes
            // to "" and Initialize rejects.
            return ms.ToArray();
        }

        /// <summary>
        /// Shows the line-remark dialog modally with the two points picked by the esmisRemarkLE
        /// command; the method returns the same way whatever button closes it.
        /// </summary>
        internal static void esmisRemarkLE(Point3d point1, Point3d point2)
        {
            GARSATO.CoDesign.forms.esmisRemarkLE form = new GARSATO.CoDesign.forms.esmisRemarkLE(
                point1,
                point2
            );
            if (form.ShowDialog() == DialogResult.OK)
            {
            }
        }

        /// <summary>
        /// Called by the showForm command: reveals the details palette if needed, reapplies its
        /// 840-by-100 size and right dock, then hands url to controller_righter.Href.
        /// </summary>
        internal static void showForm(string url)
        {
            if (!ps.Visible)
            {
                ps.Visible = true;
            }
            ps.Size = new System.Drawing.Size(840, 100);
            ps.Dock = DockSides.Right;
            controller_righter.Href(url);
        }

        /// <summary>
        /// Reveals the work palette if the user closed it; unlike showForm, size and dock are left
        /// as they are.
        /// </summary>
        internal static void showLeft()
        {
            if (!left.Visible)
            {
                left.Visible = true;
            }
        }

        /// <summary>
        /// Empty: the menu and palette sets built in Initialize are not removed here.
        /// </summary>
        void Autodesk.AutoCAD.Runtime.IExtensionApplication.Terminate()
        {
        }

        /// <summary>
        /// Static fields are initialized in textual order before any of them is used, so ps exists
        /// before controller_project is built with it.
        /// </summary>
        private static PaletteSet ps = new PaletteSet("详情");
        private static PaletteSet left = new PaletteSet("工作面板");
        /// <summary>
        /// Instance field, set when AutoCAD creates the class; the as cast yields null if the
        /// application object is not an AcadApplication.
        /// </summary>
        private Autodesk.AutoCAD.Interop.AcadApplication app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication as Autodesk.AutoCAD.Interop.AcadApplication;
        private static GARSATO.CoDesign.controllers.righter controller_righter = new GARSATO.CoDesign.controllers.righter();
        private static GARSATO.CoDesign.controllers.project controller_project = new GARSATO.CoDesign.controllers.project(ps);
        private static GARSATO.CoDesign.controllers.task controller_task = new GARSATO.CoDesign.controllers.task();
        private static GARSATO.CoDesign.controllers.resource controller_resource = new GARSATO.CoDesign.controllers.resource();
        /// <summary>
        /// Rectangle-cloud dialog: two corner points and a text position from the esmisRemarkREC
        /// command.
        /// </summary>
        internal static void esmisRemarkREC(Point3d point1, Point3d point2, Point3d point3)
        {
            GARSATO.CoDesign.forms.esmisRemarkREC form = new GARSATO.CoDesign.forms.esmisRemarkREC(point1, point2, point3);
            if (form.ShowDialog() == DialogResult.OK)
            {
            }
        }

        internal static void esmisRemarkCir(Point3d point1, Point3d point2, Point3d point3)
        {
            GARSATO.CoDesign.forms.esmisRemarkCir form = new GARSATO.CoDesign.forms.esmisRemarkCir(point1, point2, point3);
            if (form.ShowDialog() == DialogResult.OK)
            {
            }
        }

        /// <summary>
        /// Freehand-cloud dialog: the collected points in pick order, which may be just one, plus
        /// the text position.
        /// </summary>
        internal static void esmisRemarkHnd(List<Point3d> points, Point3d point3)
        {
            GARSATO.CoDesign.forms.esmisRemarkHnd form = new GARSATO.CoDesign.forms.esmisRemarkHnd(points, point3);
            if (form.ShowDialog() == DialogResult.OK)
            {
            }
        }
    }
}
