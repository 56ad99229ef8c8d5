/*
 * Checks what loading the plug-in adds to the host. Once the user is signed in, loading adds a
 * menu titled with the user's name, plus the details and work palettes. When sign-in is refused or
 * no login program answers, Host.Initialize still returns, and the menu bar and the visible
 * palettes keep their counts.
 */
using AcadHost;
using Autodesk.AutoCAD.Interop;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace GARSATO.CoDesign.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Gives the last top-level menu with exactly this name, or null when there is none, so a
        /// later menu of the same name wins over an earlier one.
        /// </summary>
        static AcadPopupMenu Menu(string name)
        {
            AcadMenuBar bar = Host.AcadApplication.MenuBar;
            return Enumerable.Range(0, bar.Count).Select(i => bar.Item(i)).LastOrDefault(m => m.Name == name);
        }

        [Fact]
        public void SignedInLoadAddsMenuAndPalettes()
        {
            Plugin.Start();
            AcadPopupMenu menu = Menu("协作工具：张工");
            Assert.NotNull(menu);
            var labels = Enumerable.Range(0, menu.Count).Select(i => menu.Item(i).Label.Trim()).ToArray();
            Assert.Equal(new[] { "插入批阅", "保存批阅", "撤销批阅", "", "显示工作面板", "退出" }, labels);
            // Items are counted from zero, so item 2 is 撤销批阅, and its macro ends in a newline.
            Assert.Equal("esmisRemarkCancel\n", menu.Item(2).Macro);
            Assert.Equal(4, menu.Item(0).SubMenu.Count);
            Assert.Contains(Host.PaletteSets, p => p.Name == "详情");
            Assert.True(Plugin.Palette("工作面板").Visible);
            Assert.Equal(new[] { "我的任务", "我的项目", "资源中心" },
                Enumerable.Range(0, Plugin.Palette("工作面板").Count).Select(i => Plugin.Palette("工作面板")[i].Name));
        }

        /// <summary>The login program answers "false", or none runs: loading gives up and adds nothing.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SignInNotGivenAddsNothing(bool loginRuns)
        {
            Plugin.Start();
            int menus = Host.AcadApplication.MenuBar.Count;
            int palettes = Host.PaletteSets.Count(p => p.Visible);
            if (loginRuns) Plugin.Login(refuse: true);
            // Runs on a task with a 30 second limit, so a load stuck waiting for an answer fails
            // the test instead of hanging it.
            Assert.True(Task.Run(() => Host.Initialize()).Wait(30000), "loading waits for the login program");
            Assert.Equal(menus, Host.AcadApplication.MenuBar.Count);
            Assert.Equal(palettes, Host.PaletteSets.Count(p => p.Visible));
        }
    }
}
