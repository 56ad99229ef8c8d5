using AcadHost;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CefSharp.WinForms;
using GARSATO.CoDesign.controllers;
using System.Linq;
using Xunit;

namespace GARSATO.CoDesign.Tests
{
    /// <summary>The template commands, showForm, showLeft and ESMISDEBUG, typed at the host's command line.</summary>
    public class CommandTests
    {
        [Fact]
        public void TemplateCommandsRun()
        {
            Plugin.Start();
            Document doc = Drawings.Open(new object[] { Drawings.Text("0", "图框") });
            Assert.Contains("Hello, this is your first command.", Host.Execute("MyCommand"));
            // With a pick set MyPickFirst takes it instead of asking for objects.
            Host.Invoke(() => doc.Editor.SetImpliedSelection(doc.Editor.SelectAll().Value));
            Assert.DoesNotContain("选择对象", Host.Execute("MyPickFirst"));
            Assert.Equal("命令: MySessionCmd", Host.Execute("MySessionCmd").Trim());
            Assert.Equal("命令: (MyLispFunction)\n1", Host.Execute("(MyLispFunction)").Trim());
            Drawings.Close(doc);
        }

        [Fact]
        public void ShowFormLoadsAddressInDetailsPalette()
        {
            Plugin.Start();
            const string address = "http://example.org/review/page?id=7";
            Host.Invoke(() => Plugin.Palette("详情").Visible = false);
            // The command line shows the typed answer, then the command writes the address.
            Assert.EndsWith("请输入地址: " + address + "\n" + address, Host.Execute("showForm " + address).TrimEnd());
            Assert.True(Host.Invoke(() => Plugin.Palette("详情").Visible));
            var browser = Plugin.Find<ChromiumWebBrowser>(Plugin.Control<righter>("详情", "详细信息"), "browser");
            Assert.Equal(address, browser.Address);
        }

        [Fact]
        public void ShowLeftShowsWorkPalette()
        {
            Plugin.Start();
            Host.Invoke(() => Plugin.Palette("工作面板").Visible = false);
            Host.Execute("showLeft");
            Assert.True(Host.Invoke(() => Plugin.Palette("工作面板").Visible));
        }

        [Fact]
        public void EsmisDebugOpensDebugPalette()
        {
            Plugin.Start();
            Assert.Equal("命令: ESMISDEBUG\nDEBUG", Host.Execute("ESMISDEBUG").Trim());
            Assert.True(Host.Invoke(() => Plugin.Palette("DEBUG").Visible));
            Assert.NotNull(Plugin.Control<debug>("DEBUG", "DEBUG控件"));
        }

        /// <summary>The copy button, pressed in the palette outside any command, brings D:\test.dwg's
        /// entities into the active drawing (a folder "D:" in the working folder stands for the drive).</summary>
        [Fact]
        public void DebugCopyButtonCopiesTestDrawingIntoActiveOne()
        {
            Plugin.Start();
            Host.Execute("ESMISDEBUG");
            Document source = Drawings.Open(new object[] { Drawings.Text("0", "复制我") });
            System.IO.Directory.CreateDirectory("D:");
            Host.Invoke(() => source.Database.SaveAs(@"D:\test.dwg", DwgVersion.Current));
            Drawings.Close(source);
            Document doc = Drawings.Open();

            Plugin.Click(Plugin.Control<debug>("DEBUG", "DEBUG控件"), "btn_test");

            Assert.Equal(new[] { "复制我" }, Drawings.Entities(doc).OfType<DBText>().Select(t => t.TextString));
            Drawings.Close(doc);
        }
    }
}
