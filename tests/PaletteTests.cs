using AcadHost;
using CefSharp.WinForms;
using GARSATO.CoDesign.controllers;
using GARSATO.CoDesign.lib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GARSATO.CoDesign.Tests
{
    /// <summary>The work palette's task and resource pages, tasks opened in the details
    /// palette, the project tab's start-up; and the task menus' rules (MenuHelper).</summary>
    public class PaletteTests
    {
        /// <summary>
        /// Base of every expected address; each expected string adds a path and query to it.
        /// </summary>
        static readonly string Web = config.Instance().WebHost;

        /// <summary>Shows the palette's tab (so its control loads) and gives back its browser.</summary>
        static ChromiumWebBrowser ShowTab(string palette, string tab)
        {
            Control control = Plugin.Control<Control>(palette, tab);
            Host.Invoke(() =>
            {
                Plugin.Palette(palette).Visible = true;
                ((TabControl)control.Parent.Parent).SelectedTab = (TabPage)control.Parent;
            });
            return Plugin.Find<ChromiumWebBrowser>(control, "browser");
        }

        static string Address(ChromiumWebBrowser browser) => Host.Invoke(() => browser.Address);

        /// <summary>
        /// Both tabs build their address the same way: WebHost, then the tab's path, then the
        /// signed-in user's id and token as query values.
        /// </summary>
        [Theory]
        [InlineData("我的任务", "/Task/Index")]
        [InlineData("资源中心", "/Resource/Index")]
        public void TabLoadsItsPageWithTheUsersIdAndToken(string tab, string path)
        {
            Plugin.Start();
            ChromiumWebBrowser browser = ShowTab("工作面板", tab);
            // The browser starts at about:blank and gets its page only after the control loads, so
            // the test waits for the first other address.
            Plugin.Until(() => Address(browser) != "about:blank");
            Assert.Equal(Web + path + "?userId=u1001&token=token-u1001", Address(browser));
        }

        [Fact]
        public void OpenTaskShowsItsPageInTheDetailsPalette()
        {
            Plugin.Start();
            ChromiumWebBrowser tasks = ShowTab("工作面板", "我的任务");
            // The test acts as the page: it calls the task page object directly, on the test's own
            // thread rather than the host's.
            var page = (TaskPage)tasks.JavascriptObjectRepository.GetBoundObject("CoDesign");
            // Hiding the details palette first means the check below proves that OpenTask shows it
            // again.
            Host.Invoke(() => Plugin.Palette("详情").Visible = false);

            page.OpenTask(Web + "/Task/Detail?id=7&userId=u1001&token=token-u1001");

            Assert.True(Host.Invoke(() => Plugin.Palette("详情").Visible));
            ChromiumWebBrowser details = Plugin.Find<ChromiumWebBrowser>(Plugin.Control<righter>("详情", "详细信息"), "browser");
            Assert.Equal(Web + "/Task/Detail?id=7&userId=u1001&token=token-u1001", Address(details));
        }

        [Fact]
        public void TaskDoneReloadsTheTaskPage()
        {
            Plugin.Start();
            ChromiumWebBrowser tasks = ShowTab("工作面板", "我的任务");
            Plugin.Until(() => Address(tasks) != "about:blank");
            string address = Address(tasks);
            bool reloaded = false;
            // The handler is hooked on the host's thread before TaskDone, so the repaint caused by
            // the reload is caught. The flag is only ever set, never reset.
            Host.Invoke(() => tasks.Invalidated += (s, e) => reloaded = true);
            var page = (RighterPage)Plugin.Find<ChromiumWebBrowser>(Plugin.Control<righter>("详情", "详细信息"), "browser")
                .JavascriptObjectRepository.GetBoundObject("CoDesign");

            // TaskDone is called on the details palette's page object, yet the browser expected to
            // reload is the work palette's task browser.
            page.TaskDone();

            // The browser stand-in shows a load only by repainting its address.
            Plugin.Until(() => reloaded, 5);
            // A reload keeps the same address rather than loading a new one.
            Assert.Equal(address, Address(tasks));
        }

        /// <summary>A new project control stands for the next load: the project selected last comes
        /// back, with its name and the user's rights, and the tree page opens on it.</summary>
        [Fact]
        public void ProjectTabStartsWithTheLastSelectedProject()
        {
            Plugin.Start();
            ChromiumWebBrowser tree = ShowTab("工作面板", "我的项目");
            var page = (ProjectPage)tree.JavascriptObjectRepository.GetBoundObject("CoDesign");
            // Two selections are made, P2 then P1, so the check shows that the latest selection is
            // kept rather than the first.
            page.SelectProject("P2");
            page.SelectProject("P1");

            var result = Host.Invoke(() =>
            {
                using (var form = new Form())
                {
                    // A fresh project control, given the details palette, is built on the host's
                    // thread inside a throwaway form. Showing the form creates the control, which
                    // runs its start-up.
                    var control = new project(Plugin.Palette("详情"));
                    form.Controls.Add(control);
                    form.Show();
                    // The browser is looked up by name among the control's direct children only
                    // (false means nested controls are not searched). Its address is read before
                    // the form is disposed.
                    string address = ((ChromiumWebBrowser)control.Controls.Find("browser", false)[0]).Address;
                    return new { control.ProjectId, control.ProjectName, control.IsProjectManager, address };
                }
            });

            // Anonymous objects with the same property names, order and values are equal, so one
            // assertion checks the id, name, rights flag and address together.
            Assert.Equal(new { ProjectId = "P1", ProjectName = "项目一", IsProjectManager = true,
                address = Web + "/Project/Index?userId=u1001&token=token-u1001&projectId=P1" }, result);
        }

        /// <summary>A form node opens with its address filled; an unknown form shows the service's message.</summary>
        [Fact]
        public void OpenFormLoadsItsFilledAddress()
        {
            Plugin.Start();
            var page = (ProjectPage)ShowTab("工作面板", "我的项目").JavascriptObjectRepository.GetBoundObject("CoDesign");
            ChromiumWebBrowser details = Plugin.Find<ChromiumWebBrowser>(Plugin.Control<righter>("详情", "详细信息"), "browser");

            // Node 2 leads to a known form. Its filled address loads in the details browser, with
            // user u1001 and key token-u1001 from the signed-in record.
            page.OpenForm(2);
            Assert.Equal(Web + "/Form/View?form=2&user=u1001&key=token-u1001&node=2", Address(details));

            // An unknown form ends in a message box, so the call is left to Plugin.Later while
            // Plugin.AnswerMessage answers the box and gives back its text.
            Plugin.Later(() => page.OpenForm(99));
            Assert.Equal("表单不存在", Plugin.AnswerMessage());
        }

        [Theory]
        [InlineData("W1121", "http://{host}/F?u=u1001&k=token-u1001&p=WN-P1-01&s=WN-P1-01-B1&e=WN-P1-01-B1-JG&n=15&x=")]
        [InlineData("NOPE", "http://{host}/F?u=u1001&k=token-u1001&p=&s=&e=&n=&x=")]
        public void ReplaceUrlFillsUserHostWbsAndNodeValues(string parentId, string expected)
        {
            Plugin.Start();
            var node = new Dictionary<string, object> { ["id"] = 15, ["parentid"] = parentId, ["UserCode"] = "u9" };
            string url = MenuHelper.ReplaceUrl("http://{$FlowServer2$}/F?u={$UserCode$}&k={$SessionKey$}" +
                "&p={$PrjWNID$}&s={$SPrjWNID$}&e={$SpeWNID$}&n={$id$}&x={$Unknown$}", node);
            Assert.Equal(expected.Replace("{host}", Web.Substring("http://".Length)), url);
        }

        /// <summary>Only menus stamped later than the newest stored one are applied.</summary>
        [Fact]
        public void DownloadMenusAppliesOnlyNewerStamps()
        {
            Plugin.Start();
            string msg;
            // A first download fills the store from the service and must leave msg empty.
            MenuHelper.DownloadMenus(out msg);
            Assert.Equal("", msg);
            // The store is the plug-in's own UserData.db, which the test edits directly with
            // LiteDB between downloads.
            string db = System.IO.Path.Combine(Plugin.Dir, "UserData.db");
            try
            {
                // Menus 1, 3 and 4 retitled, menus 3 to 5 stamped 1: the newest stored stamp is then
                // menu 2's ...12, so the server's menus 3 to 5 are newer and menu 1 is not.
                using (var lite = new LiteDB.LiteDatabase(db))
                {
                    var col = lite.GetCollection<config_Menu>("ConfigMenus");
                    // ToList reads every menu first, so no Update runs while FindAll is still
                    // being enumerated.
                    foreach (config_Menu m in col.FindAll().ToList())
                    {
                        if (m.menuId == 1) m.Title = "旧一";
                        if (m.menuId == 3) m.Title = "旧三";
                        if (m.menuId == 4) m.Title = "旧四";
                        if (m.menuId >= 3) m.Stamp = 1;
                        col.Update(m);
                    }
                }
                MenuHelper.DownloadMenus(out msg);

                // An empty node and a do-nothing click handler are enough to list the groups. 旧一
                // stays, while neither 旧三 nor 旧四 appears, because the newer copies from the server
                // replaced them.
                MenuItem[] groups = MenuHelper.GetMenuItems(new Dictionary<string, object>(), (s, e) => { });
                Assert.Equal(new[] { "设计流程: 旧一, 专业提资", "校审流程: 图纸校审" }, groups.Select(g =>
                    g.Text + ": " + string.Join(", ", g.MenuItems.Cast<MenuItem>().Select(i => i.Text))));
            }
            finally
            {
                // The stored menus are taken again from the web service.
                using (var lite = new LiteDB.LiteDatabase(db))
                {
                    // With no stored menu there is no newest stamp to beat, so the download that
                    // follows applies every menu the service sends.
                    lite.GetCollection("ConfigMenus").DeleteAll();
                }
                MenuHelper.DownloadMenus(out msg);
            }
        }
    }
}
