/*
 * Tests the signing calls that the details page's bound object RighterPage offers, namely
 * automatic signing, hand signing and the sign-layer check, together with ParaHelper.GetParas,
 * which parses their parameter strings. Each test first publishes its own drawing through Publish.
 * Publish edits a copy of a seed drawing, puts it on FTP and registers it in a directory created
 * once and kept in dirId. Tests then call the page with a parameter string built by Paras and
 * check the drawing read back from FTP. For hand signing they also count signature block
 * references in the open drawing, driving the dwgHandSign form and its prompts and message boxes.
 */
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using CefSharp.WinForms;
using GARSATO.CoDesign.controllers;
using GARSATO.CoDesign.forms;
using GARSATO.CoDesign.lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GARSATO.CoDesign.Tests
{
    /// <summary>The details page hands signing work to the plug-in (RighterPage). Each test
    /// signs its own copy of file 11's newest drawing, published in a directory of its own under dir 1.</summary>
    public class SigningTests
    {
        /// <summary>
        /// Set by the first Publish call and shared by every later test in the process; 0 means the
        /// directory does not exist yet.
        /// </summary>
        static int dirId;

        /// <summary>The details page's object; the page is shown, so its calls reach the UI thread.</summary>
        static RighterPage Page
        {
            get
            {
                // The palette must be shown before the browser control is looked up; the page's
                // object is bound under the name "CoDesign".
                Host.Invoke(() => Plugin.Palette("详情").Visible = true);
                return (RighterPage)Plugin.Find<ChromiumWebBrowser>(Plugin.Control<righter>("详情", "详细信息"), "browser")
                    .JavascriptObjectRepository.GetBoundObject("CoDesign");
            }
        }

        /// <summary>
        /// Builds the page's {$key|value$} parameter string. For example, Paras(11) gives
        /// "{$FileID|11$}{$FileVer|2147483647$}".
        /// </summary>
        static string Paras(int fileId) => "{$FileID|" + fileId + "$}{$FileVer|2147483647$}";

        /// <summary>
        /// Blocks on the request and parses the reply as a JSON object.
        /// </summary>
        static JObject Post(string path, Dictionary<string, string> fields)
            => JObject.Parse(new ApiHelper().Post(path, fields).Result);

        /// <summary>Publishes a copy of the seed drawing with the "{设计}" and "{审核}" placeholders on
        /// layer SIGN (and the text given there too), its layer WALL locked: FTP upload, then
        /// /file/UploadFiles. Gives back the file id and its FTP path.</summary>
        static (int id, string ftp) Publish(string name, string signText = null)
        {
            Plugin.Start();
            if (dirId == 0)
            {
                // A node of type 3 under id 1; six hex characters of a Guid keep the directory
                // name apart from those of other runs.
                dirId = (int)Post("/Project/createDir", new Dictionary<string, string> { ["nodetype"] = "3", ["id"] = "1",
                    ["dirname"] = "签名测试" + Guid.NewGuid().ToString("N").Substring(0, 6) })["dirId"];
            }
            // Every published file goes to the same FTP folder under a new Guid name.
            string guid = Guid.NewGuid() + ".dwg", ftp = "/P1/W111/u1001/" + guid;
            string seed = Path.Combine(Plugin.Dir, "../../../../stubs/webservice/data/files/70282a28-a8bb-40d3-83a1-8ab92e5b5a1f.dwg");
            JObject drawing = JObject.Parse(File.ReadAllText(seed));
            // WALL is locked so the hand-signing clear can be shown to leave that layer alone.
            drawing["layers"].First(l => (string)l["name"] == "WALL")["locked"] = true;
            // An extra text on SIGN at 100,40, such as a "{Sigu1}" countersign slot.
            if (signText != null)
                ((JArray)drawing["blocks"].First(b => (string)b["name"] == "*Model_Space")["entities"]).Add(JObject.FromObject(
                    new { type = "DBText", layer = "SIGN", text = signText, position = new[] { 100, 40, 0 } }));
            Plugin.FtpPut(ftp, drawing.ToString());
            var files = new { f = new { filename = name, guidname = guid, ftppath = ftp } };
            JObject reply = Post("/file/UploadFiles", new Dictionary<string, string>
                { ["dirId"] = dirId.ToString(), ["files"] = JsonConvert.SerializeObject(files) });
            // The id of the first file in the reply, returned with the FTP path so tests can read
            // the signed drawing back.
            return ((int)reply["files"][0]["FileId"], ftp);
        }

        /// <summary>The drawing on the FTP server (the stand-in's drawings are JSON).</summary>
        static JObject Drawing(string ftp) => JObject.Parse(Plugin.FtpText(ftp));

        /// <summary>
        /// Model-space entities of the JSON drawing, filtered by both entity type and layer.
        /// </summary>
        static IEnumerable<JToken> ModelSpace(JObject drawing, string type, string layer)
            => drawing["blocks"].First(b => (string)b["name"] == "*Model_Space")["entities"]
                .Where(e => (string)e["type"] == type && (string)e["layer"] == layer);

        /// <summary>Signature block references in the open drawing.</summary>
        static int Signatures() => Host.Invoke(() =>
        {
            // Counts in the active document, which is where hand signing inserts its blocks on
            // SIGNBLOCK.
            Database db = AcApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                    [BlockTableRecord.ModelSpace], OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead))
                    .Count(o => o is BlockReference r && r.Layer == "SIGNBLOCK");
            }
        });

        /// <summary>Insert, then the two corners of the signature's box.</summary>
        static void Insert(dwgHandSign form)
        {
            // The corner answers are queued before the click because the insert prompts for them
            // right away.
            Host.Answer("150,25", "170,15");
            Plugin.Click(form, "btn_insert");
        }

        [Fact]
        public void GetParasReadsKeyValuePairs()
        {
            // As the expected values show: a repeated key keeps its last value (a is 4), a key
            // without a value maps to "", only the first value after a key is kept (c is 2), and
            // d|x y is read even without a leading "{$".
            Assert.Equal(new Dictionary<string, string> { ["a"] = "4", ["b"] = "", ["c"] = "2", ["d"] = "x y" },
                ParaHelper.GetParas("{$a|1$}{$b$}{$c|2|3$}{$a|4$}$d|x y}"));
        }

        /// <summary>
        /// The two rows differ only by a trailing '#', which must give the same result.
        /// </summary>
        [Theory]
        [InlineData("设计@u1001#审核@u1002")]
        [InlineData("设计@u1001#审核@u1002#")]
        public void FileAutoSignInsertsTheSignersDrawingsAtTheirPlaceholders(string roleUsers)
        {
            string name = "自动签名" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".dwg";
            var (id, ftp) = Publish(name);

            // On success the reply is the file's name.
            string msg = Page.FileAutoSign(Paras(id) + "{$SignRoleUser|" + roleUsers + "$}", "");

            Assert.Equal(name, msg);
            JObject drawing = Drawing(ftp);
            // Once signed, every placeholder text on SIGN is emptied.
            Assert.All(ModelSpace(drawing, "DBText", "SIGN"), t => Assert.Equal("", (string)t["text"]));
            // Each signer's drawing is inserted on layer "0" as a block named role_user, designer
            // first at 152,19 and checker at 152,4.
            Assert.Equal(new[] { "设计_u1001 152,19", "审核_u1002 152,4" }, ModelSpace(drawing, "BlockReference", "0")
                .Select(r => (string)r["block"] + " " + r["position"][0] + "," + r["position"][1]));
            // The block definition holds the text from that signer's signature drawing.
            Assert.Contains(drawing["blocks"].First(b => (string)b["name"] == "审核_u1002")["entities"],
                e => (string)e["text"] == "李工");
        }

        /// <summary>Countersigning roles go to their "{Sigu<n>}" slots; a role with no slot is passed over.</summary>
        [Fact]
        public void FileAutoSignCountersignsTheRolesThatHaveASlot()
        {
            // Only one countersign slot, {Sigu1}, is published on SIGN.
            var (id, ftp) = Publish("会签.dwg", "{Sigu1}");

            // Two countersigning roles are given but there is only one slot, so the second role,
            // 电气, gets no block.
            Assert.Equal("会签.dwg", Page.FileAutoSign(Paras(id) + "{$SignSpecial|给排水@u1002#电气@u1003$}{$SignRoleUser|设计@u1001$}", ""));
            // Sorted because the order of the references is not fixed.
            Assert.Equal(new[] { "给排水_u1002", "设计_u1001" }, ModelSpace(Drawing(ftp), "BlockReference", "0").Select(r => (string)r["block"]).OrderBy(b => b));
        }

        /// <summary>A signing with no signers, or with a signer whose signature cannot be had, is
        /// answered with its reason; the drawing stays unsigned.</summary>
        [Theory]
        [InlineData("", "没有指定签名人员")]
        [InlineData("设计@u1001#审核@u9999", "无法读取签名：u9999")]
        public void FileAutoSignThatCannotSignLeavesTheDrawing(string roleUsers, string reason)
        {
            string name = "未签名" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".dwg";
            var (id, ftp) = Publish(name);

            // The reply is the reason, and the placeholders stay as published.
            Assert.Equal(reason, Page.FileAutoSign(Paras(id) + "{$SignRoleUser|" + roleUsers + "$}", ""));
            Assert.Equal(new[] { "{设计}", "{审核}" }, ModelSpace(Drawing(ftp), "DBText", "SIGN").Select(t => (string)t["text"]));
        }

        [Fact]
        public void FileHandSignInsertsBacksClearsAndSaves()
        {
            var (id, ftp) = Publish("手动签名.dwg");
            // Hand signing answers with an empty string and opens the dwgHandSign form.
            Assert.Equal("", Page.FileHandSign(Paras(id)));
            dwgHandSign form = Plugin.WaitForm<dwgHandSign>();

            Insert(form);
            Assert.Equal(1, Signatures());
            // Back removes the last insert.
            Plugin.Click(form, "btn_back");
            Assert.Equal(0, Signatures());
            Insert(form);
            Insert(form);
            // Clear removes both inserts made after the back.
            Plugin.Click(form, "btn_clear");
            Assert.Equal(0, Signatures());
            Insert(form);
            Plugin.Click(form, "btn_save");

            Assert.Equal("签名保存成功", Plugin.AnswerMessage());
            // Only the one insert made after the clear reaches the saved file.
            Assert.Equal(new[] { "u1001" }, ModelSpace(Drawing(ftp), "BlockReference", "SIGNBLOCK").Select(r => (string)r["block"]));
            // Three polylines on WALL survive because Publish locked that layer.
            Assert.Equal(3, ModelSpace(Drawing(ftp), "Polyline", "WALL").Count());     // the clear leaves the locked layer
        }

        /// <summary>A signature that cannot be fetched is shown, and the signing window comes back.</summary>
        [Fact]
        public void FileHandSignShowsASignatureThatCannotBeHad()
        {
            var (id, _) = Publish("签名不可得.dwg");
            Assert.Equal("", Page.FileHandSign(Paras(id)));
            dwgHandSign form = Plugin.WaitForm<dwgHandSign>();
            string service = config.Instance().ServiceHost;
            // Port 9 on the local host is used so that fetching the signature fails; the old host
            // is restored in finally because config.Instance() holds one shared setting.
            config.Instance().ServiceHost = "http://127.0.0.1:9";      // nothing answers there
            try
            {
                Host.Answer("150,25", "170,15");
                // The click runs through Plugin.Later because the failure is shown in a modal
                // message box.
                Task insert = Plugin.Later(() => Plugin.Click(form, "btn_insert"));
                Assert.Contains("eFileNotFound", Plugin.AnswerMessage());
                Assert.True(insert.Wait(30000));
            }
            finally { config.Instance().ServiceHost = service; }
            // After the failure the signing form is still shown and nothing was inserted.
            Assert.True(Host.Invoke(() => form.Visible));
            Assert.Equal(0, Signatures());
            Plugin.Click(form, "btn_close");
        }

        [Fact]
        public async Task FileHandSignCloseAsksAndDropsTheSignatures()
        {
            var (id, ftp) = Publish("放弃签名.dwg");
            Assert.Equal("", Page.FileHandSign(Paras(id)));
            dwgHandSign form = Plugin.WaitForm<dwgHandSign>();
            Insert(form);
            string path = Host.Invoke(() => AcApp.DocumentManager.MdiActiveDocument.Database.Filename);

            // Close asks for confirmation in a message box, which is answered Yes.
            var closing = Plugin.Later(() => Plugin.Click(form, "btn_close"));
            Assert.Equal("放弃之前的签名操作？", Plugin.AnswerMessage("Yes"));
            await closing;

            // Giving up disposes the form, closes the drawing without saving it, and leaves the
            // FTP copy free of signatures.
            Assert.True(Host.Invoke(() => form.IsDisposed));
            Assert.DoesNotContain(Host.Invoke(() => AcApp.DocumentManager.Select(d => d.Database.Filename).ToList()), f => f == path);
            Assert.Empty(ModelSpace(Drawing(ftp), "BlockReference", "SIGNBLOCK"));
        }

        /// <summary>
        /// Each row gives the roles, the sign layer and the expected reply: "" when every role's
        /// placeholder is on the layer, otherwise the message followed by what is missing, with
        /// nothing after it when the layer itself is missing.
        /// </summary>
        [Theory]
        [InlineData("设计,审核", "SIGN", "")]
        [InlineData("设计,校对,批准", "SIGN", "指定签名图层不存在校对,批准,标记")]
        [InlineData("设计", "图签", "指定签名图层不存在")]
        public void FileCheckSignConfigNamesTheMissingPlaceholders(string roles, string layer, string expected)
        {
            var (id, _) = Publish("签名检查" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".dwg");
            Assert.Equal(expected, Page.FileCheckSignConfig(Paras(id) + "{$SignRole|" + roles + "$}{$SignLayerName|" + layer + "$}"));
        }
    }
}
