/*
 * Tests the remark commands from end to end. Each test starts the plug-in, opens a drawing, runs a
 * command with scripted point answers and drives the modal dialog it shows. It then checks the
 * entities left in the drawing, or the mark records and files on the web service and FTP server.
 * DrawMark starts a command, waits for its dialog and passes InDialog the steps to perform;
 * InDialog makes sure the dialog is gone and the command task has ended before any assert runs.
 * Every touch of a form or drawing goes through Host.Invoke. The save tests rely on file 11, year
 * 2025, version 1, whose marks build up on the service from run to run.
 */
using AcadHost;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FluentFTP;
using GARSATO.CoDesign.forms;
using GARSATO.CoDesign.lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GARSATO.CoDesign.Tests
{
    /// <summary>The review marks: drawing them, saving them to the web service, taking them back.</summary>
    public class RemarkTests
    {
        /// <summary>
        /// Every entity a remark command draws must be on this layer; RemarkCount and the
        /// cancel-menu test also key on it.
        /// </summary>
        const string Layer = "批阅";
        /// <summary>
        /// The message esmisRemarkSave writes to the command output when the active drawing was not
        /// opened through the review path.
        /// </summary>
        const string NotUnderReview = "该文件没有进入批阅状态，无法保存。";

        /// <summary>Drives the dialog the task opened; closes it should that fail, so that no modal dialog
        /// is left behind, and waits for the task.</summary>
        static void InDialog(Task task, Form form, Action drive)
        {
            // The drive steps run on the test thread and reach the form's controls only through
            // Host.Invoke.
            try { drive(); }
            finally
            {
                // If drive threw before pressing OK or Cancel, the dialog is still shown and the
                // command task would stay blocked on it; closing it here lets the wait below end.
                Host.Invoke(() => { if (form.Visible) form.Close(); });
                // Allows the command at most 30000 ms to finish once its dialog is gone.
                Assert.True(task.Wait(30000), "the dialog did not end");
            }
        }

        /// <summary>Runs a remark command with its point answers; in its dialog picks the second common
        /// text, or types the text given, and presses OK. Gives back the text.</summary>
        static string DrawMark(string command, string[] points, string typed = null)
        {
            // The answers are handed to the command's prompts in order; the last one is always the
            // text location, as the first test checks.
            Task run = Plugin.Run(command, points);
            // The type argument is esmisRemarkHnd for every command, while the check after the
            // dialog requires the form's runtime type name to equal the command name.
            var form = Plugin.WaitForm<esmisRemarkHnd>();
            string[] common = null;
            string picked = null;
            InDialog(run, form, () =>
            {
                var list = Plugin.Find<ComboBox>(form, "comboBox2");
                var content = Plugin.Find<TextBox>(form, "txt_content");
                // The combo box belongs to the UI thread, so its items are copied out inside
                // Host.Invoke.
                common = Host.Invoke(() => list.Items.Cast<string>().ToArray());
                // Index 2 is the second common text because index 0 holds an empty entry. For
                // example, a service list ["A","B"] gives items ["","A","B"], so index 2 is "B".
                Host.Invoke(() => list.SelectedIndex = 2);
                // Read after the selection, to check that choosing a common text copies it into
                // txt_content.
                picked = Host.Invoke(() => content.Text);
                // A typed text replaces the picked one only after the pick has been recorded, so
                // the caller can use a unique text and still have the pick checked.
                if (typed != null) Host.Invoke(() => content.Text = typed);
                Plugin.Click(form, "btn_ok");
            });
            Assert.Equal(command, form.GetType().Name);
            // /file/GetMarkContent, posted with no fields, answers with a JSON array of strings;
            // the dialog's list must be exactly that array after the leading empty entry.
            string[] service = JsonConvert.DeserializeObject<string[]>(
                new ApiHelper().Post("/file/GetMarkContent", new Dictionary<string, string>()).Result);
            Assert.Equal(new[] { "" }.Concat(service), common);
            Assert.Equal(common[2], picked);
            // The text the leader is expected to carry: the typed one if given, otherwise the
            // pick.
            return typed ?? picked;
        }

        /// <summary>
        /// Each row gives the command, its point answers separated by ';', and the corners x0,y0
        /// and x1,y1 of the outline the cloud must hug; x1 = 0 means no cloud is drawn. For the REC
        /// row, corners 10,40 and 50,10 give x 10..50 and y 10..40, and 70,60 places the text.
        /// </summary>
        [Theory]
        [InlineData("esmisRemarkLE", "10,10;30,30", 0, 0, 0, 0)]
        [InlineData("esmisRemarkREC", "10,40;50,10;70,60", 10, 10, 50, 40)]
        [InlineData("esmisRemarkCir", "10,10;50,50;70,60", 10, 10, 50, 50)]
        [InlineData("esmisRemarkHnd", "10,10;50,10;30,40;esc;70,60", 10, 10, 50, 40)]
        public void RemarkCommandDrawsFramedLeaderAndCloud(string command, string answers, double x0, double y0, double x1, double y1)
        {
            Plugin.Start();
            Document doc = Drawings.Open();
            string[] points = answers.Split(';');
            string text = DrawMark(command, points);

            // Drawings.Open writes no entities by default, so everything found here was drawn by
            // the command.
            List<Entity> marks = Drawings.Entities(doc);
            Assert.All(marks, e => Assert.Equal(Layer, e.Layer));
            var leader = Assert.Single(marks.OfType<MLeader>());
            Assert.True(leader.EnableFrameText);
            Assert.Contains(text, leader.MText.Contents);
            string[] xy = points.Last().Split(',');
            Assert.Equal(new Point3d(double.Parse(xy[0]), double.Parse(xy[1]), 0), leader.MText.Location);
            // Only the line-leader row has x1 = 0.
            if (x1 == 0)
            {
                Assert.Empty(marks.OfType<Polyline>());
            }
            else
            {
                // A closed cloud of many outward arcs just around the outline.
                var cloud = Assert.Single(marks.OfType<Polyline>());
                Assert.True(cloud.Closed && cloud.NumberOfVertices > 10);
                // A nonzero bulge at every vertex means every segment of the cloud is an arc.
                Assert.All(Enumerable.Range(0, cloud.NumberOfVertices), i => Assert.NotEqual(0, cloud.GetBulgeAt(i)));
                Extents3d b = cloud.Bounds.Value;
                // The bounds may reach up to 5 units beyond the outline on each side but never
                // fall inside it. For the REC row, MinPoint.X must lie in [5, 10].
                Assert.InRange(b.MinPoint.X, x0 - 5, x0);
                Assert.InRange(b.MinPoint.Y, y0 - 5, y0);
                Assert.InRange(b.MaxPoint.X, x1, x1 + 5);
                Assert.InRange(b.MaxPoint.Y, y1, y1 + 5);
            }
            Drawings.Close(doc);
        }

        /// <summary>A line height that is not a number is refused and the dialog stays; a drawing with no
        /// remark layer gets one.</summary>
        [Fact]
        public void RemarkDialogRefusesNonNumberAndMakesRemarkLayer()
        {
            Plugin.Start();
            // A new blank drawing rather than one from Drawings.Open, so the remark layer does not
            // exist until the command makes it.
            Document doc = Host.Invoke(() => Application.DocumentManager.Add(null));
            Task run = Plugin.Run("esmisRemarkLE", "10,10", "30,30");
            var form = Plugin.WaitForm<esmisRemarkHnd>();
            InDialog(run, form, () =>
            {
                var height = Plugin.Find<TextBox>(form, "txt_lineheight");
                Host.Invoke(() => height.Text = "a");
                // The text box drops a non-numeric value as it is set, leaving it empty.
                Assert.Equal("", Host.Invoke(() => height.Text));
                // OK raises a modal message box, so the click runs through Plugin.Later while
                // AnswerMessage reads and dismisses the box.
                Task ok = Plugin.Later(() => Plugin.Click(form, "btn_ok"));
                Assert.Equal("请输入数字。", Plugin.AnswerMessage());
                // After the refusal the click returns but the dialog is still shown.
                Assert.True(ok.Wait(30000) && Host.Invoke(() => form.Visible));
                Host.Invoke(() => height.Text = "1.5");
                Plugin.Click(form, "btn_ok");
            });
            // The line leader draws a single entity and no cloud, and the check shows it went onto
            // the newly made remark layer.
            Assert.Equal(Layer, Assert.Single(Drawings.Entities(doc)).Layer);
            Drawings.Close(doc);
        }

        [Fact]
        public void RemarkCancelDialogDrawsNothing()
        {
            Plugin.Start();
            Document doc = Drawings.Open();
            Task run = Plugin.Run("esmisRemarkREC", "10,40", "50,10", "70,60");
            var form = Plugin.WaitForm<esmisRemarkREC>();
            // The button name is spelled as the form has it.
            InDialog(run, form, () => Plugin.Click(form, "btn_cancle"));
            // Cancelling after all outline points were answered leaves the drawing empty.
            Assert.Empty(Drawings.Entities(doc));
            Drawings.Close(doc);
        }

        /// <summary>
        /// Mark records of file 11, year 2025, version 1; each record carries GuidName and
        /// FilePath.
        /// </summary>
        static JToken[] Marks() => JObject.Parse(new ApiHelper().Post("/file/GetFileMarks", new Dictionary<string, string>
            { { "fileId", "11" }, { "year", "2025" }, { "fileVersion", "1" } }).Result)["marks"].ToArray();

        /// <summary>Opens file 11, 2025 version 1 for review with the versions dialog's 批阅 button.</summary>
        static Document OpenForReview()
        {
            // ShowDialog blocks until the dialog closes, so it runs through Plugin.Later, and
            // InDialog waits for that task.
            Task shown = Plugin.Later(() => new FileVersions(11).ShowDialog());
            var versions = Plugin.WaitForm<FileVersions>();
            InDialog(shown, versions, () =>
            {
                // Picks the row whose Tag JSON has Year 2025 and Version 1; First throws if there
                // is none.
                Host.Invoke(() => Plugin.Find<ListView>(versions, "lv_versions").Items.Cast<ListViewItem>()
                    .First(i => (int)((JToken)i.Tag)["Year"] == 2025 && (int)((JToken)i.Tag)["Version"] == 1).Selected = true);
                Plugin.Click(versions, "btn_remark");
            });
            // The drawing opened for review becomes the active document.
            return Host.Invoke(() => Application.DocumentManager.MdiActiveDocument);
        }

        static int RemarkCount(Document doc) => Drawings.Entities(doc).Count(e => e.Layer == Layer);

        [Fact]
        public void RemarkSaveUploadsMarkAndNextReviewShowsIt()
        {
            Plugin.Start();
            // The service keeps marks from earlier runs, so the new mark is found as the GuidName
            // missing from this snapshot.
            string[] before = Marks().Select(m => (string)m["GuidName"]).ToArray();
            Document doc = OpenForReview();
            // The file name is kept because a successful save closes the document, and the file is
            // reopened from it further down.
            string local = doc.Database.Filename, text;
            try // the drawing opened for review is shared with other tests: never leave it open
            {
                Plugin.Until(() => RemarkCount(doc) > 0); // the earlier marks are merged in
                // The Guid makes the text unique to this run, so it can be found again in the
                // uploaded file.
                text = DrawMark("esmisRemarkLE", new[] { "5,5", "20,20" }, "保存批阅 " + Guid.NewGuid());
                Host.Execute("esmisRemarkSave");
                // A successful save closes the drawing, so the poll waits until the document
                // manager no longer holds it.
                Plugin.Until(() => Host.Invoke(() => !Application.DocumentManager.Contains(doc)));
            }
            finally { Drawings.Close(doc); }

            JToken mark = null;
            // Polls until a record with a GuidName not in the snapshot appears.
            Plugin.Until(() => (mark = Marks().FirstOrDefault(m => !before.Contains((string)m["GuidName"]))) != null);
            // Each mark file is stored under the fixed FTP folder, named by its GuidName.
            Assert.Equal("/P1/W111/u1001/" + mark["GuidName"], (string)mark["FilePath"]);
            // The uploaded drawing holds only remark-layer entities, among them a leader carrying
            // this run's text.
            JToken[] saved = Drawings.ModelSpace(Plugin.FtpText((string)mark["FilePath"]));
            Assert.All(saved, e => Assert.Equal(Layer, (string)e["layer"]));
            Assert.Contains(saved, e => (string)e["type"] == "MLeader" && ((string)e["mtext"]["contents"]).Contains(text));

            // Its mark record is gone: opened again, the file is not under review.
            doc = Host.Invoke(() => Application.DocumentManager.Open(local));
            // Host.Execute returns the command's output text.
            string output = Host.Execute("esmisRemarkSave");
            Drawings.Close(doc);
            Assert.Contains(NotUnderReview, output);

            // The next review shows every mark of the version, this one too.
            int all = Marks().Sum(m => Drawings.ModelSpace(Plugin.FtpText((string)m["FilePath"])).Length);
            doc = OpenForReview();
            // The timeout is swallowed so a mismatch is reported by the count comparison below
            // rather than as a TimeoutException.
            try { Plugin.Until(() => RemarkCount(doc) == all, 10); } catch (TimeoutException) { }
            int shown = RemarkCount(doc);
            Drawings.Close(doc);
            Assert.Equal(all, shown);
        }

        /// <summary>A mark the web service refuses is reported, and the drawing stays open under review.</summary>
        [Fact]
        public void RemarkSaveRefusedByServiceKeepsDrawing()
        {
            Plugin.Start();
            Document doc = Drawings.Open();
            // The name is read and the drawing closed so the same file can be reopened under
            // review for version 99, which the service does not have.
            string path = Host.Invoke(() => doc.Database.Filename);
            Drawings.Close(doc);
            Host.Invoke(() => DwgHelper.OpenDwgRemark(11, 2025, 99, path));
            doc = Host.Invoke(() => Application.DocumentManager.MdiActiveDocument);
            try
            {
                DrawMark("esmisRemarkLE", new[] { "5,5", "20,20" }, "不存在的版本");
                // Only output written after this point belongs to this save.
                int start = Host.Output.Length;
                Host.Execute("esmisRemarkSave");
                Plugin.Until(() => Host.Output.Substring(start).Contains("版本不存在：2025年 第99版"));
                Assert.DoesNotContain("批阅保存成功", Host.Output.Substring(start));
                // A refused save leaves the document open.
                Assert.True(Host.Invoke(() => Application.DocumentManager.Contains(doc)));
            }
            finally { Drawings.Close(doc); }
        }

        [Fact]
        public void RemarkSaveRefusesDrawingNotUnderReview()
        {
            Plugin.Start();
            // A text already on the remark layer does not put a drawing under review; only the
            // review open path does.
            Document doc = Drawings.Open(new object[] { Drawings.Text(Layer, "批阅文字") });
            Assert.Contains(NotUnderReview, Host.Execute("esmisRemarkSave"));
            Assert.True(Host.Invoke(() => Application.DocumentManager.Contains(doc)));
            Drawings.Close(doc);
        }

        [Fact]
        public void RemarkCancelMenuErasesRemarkLayerOnly()
        {
            Plugin.Start();
            // Model space holds texts on layers "0", the remark layer and the locked "锁定"; paper
            // space holds one more remark text.
            Document doc = Drawings.Open(new object[] { Drawings.Text("0", "保留"), Drawings.Text(Layer, "模型空间批阅"), Drawings.Text("锁定", "锁定层") },
                new object[] { Drawings.Text(Layer, "图纸空间批阅") });
            Host.Execute("撤销批阅");
            // Both remark texts are erased, the paper-space one too; the text on the locked layer
            // stays, and the remaining order is kept.
            Assert.Equal(new[] { "保留", "锁定层" }, Drawings.Entities(doc).Select(e => ((DBText)e).TextString));
            Drawings.Close(doc);
        }
    }

    /// <summary>Drawings for the tests, in the AutoCAD stand-in's file format, and what they hold.</summary>
    internal static class Drawings
    {
        /// <summary>
        /// An anonymous object that Open serializes into the drawing's entity list.
        /// </summary>
        public static object Text(string layer, string text) => new { type = "DBText", layer, text, position = new[] { 0, 0, 0 } };

        /// <summary>Writes a drawing with layers "0", "批阅" and the locked "锁定" and opens it (it becomes the active one).</summary>
        public static Document Open(object[] model = null, object[] paper = null)
        {
            // A fresh temp file per call, so no two tests share a drawing.
            string path = Path.Combine(Path.GetTempPath(), "drawing-" + Guid.NewGuid() + ".dwg");
            // Model and paper space are both flagged as layouts, which is what Entities relies on
            // to list them.
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                format = "acad-stub-drawing 1",
                layers = new[] { new { name = "0", locked = false }, new { name = "批阅", locked = false }, new { name = "锁定", locked = true } },
                blocks = new[]
                {
                    new { name = BlockTableRecord.ModelSpace, layout = true, entities = model ?? new object[0] },
                    new { name = BlockTableRecord.PaperSpace, layout = true, entities = paper ?? new object[0] },
                },
            }));
            return Host.Invoke(() => Application.DocumentManager.Open(path));
        }

        /// <summary>Closes the drawing without saving (nothing happens when it is closed already).</summary>
        public static void Close(Document doc) => Host.Invoke(() => doc.CloseAndDiscard());

        /// <summary>The entities of the drawing's model and paper space.</summary>
        public static List<Entity> Entities(Document doc) => Host.Invoke(() =>
        {
            // Read-only; the transaction is disposed without a commit.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                // Walks every block table record flagged as a layout and collects the entities
                // each one holds.
                return blocks.Cast<ObjectId>().Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead))
                    .Where(b => b.IsLayout).SelectMany(b => b.Cast<ObjectId>())
                    .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            }
        });

        /// <summary>
        /// Works on a drawing in its JSON form, such as one read from FTP, and returns the
        /// model-space entity list; First throws if there is no model space.
        /// </summary>
        public static JToken[] ModelSpace(string drawing) => JObject.Parse(drawing)["blocks"]
            .First(b => (string)b["name"] == BlockTableRecord.ModelSpace)["entities"].ToArray();
    }
}
