/*
 * Registers the AutoCAD commands that the plugin menu sends, along with a LISP function and a few
 * sample commands. The remark commands prompt for points in sequence and pass them to MyPlugin's
 * static methods, which open the dialogs, only if every prompt ends with OK status; Esc at any
 * prompt ends the command with no dialog. Other commands open MyPlugin's palettes, save remarks
 * through DwgHelper, erase remark-layer entities directly in the drawing, or open a debug palette
 * kept in a static field between runs.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace menuPlug1
{

    public class MyCommands
    {

        /// <summary>
        /// Modal: AutoCAD runs it only when no other command is active; it belongs to command group
        /// ttt.
        /// </summary>
        [CommandMethod("ttt", "MyCommand", "MyCommandLocal", CommandFlags.Modal)]

        public void MyCommand()

        {

            // MdiActiveDocument is null when no drawing is open, hence the check before the
            // message is written.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (doc != null)

            {

                Editor ed = doc.Editor;

                ed.WriteMessage("Hello, this is your first command.");

            }

        }

        /// <summary>
        /// UsePickSet: objects already selected when the command starts are taken by GetSelection
        /// as the selection instead of prompting anew.
        /// </summary>
        [CommandMethod("MyGroup", "MyPickFirst", "MyPickFirstLocal", CommandFlags.UsePickSet)]

        public void MyPickFirst()

        {

            PromptSelectionResult result = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.GetSelection();

            // Status is OK when something was selected and Cancel on Esc; both branches are empty,
            // so the command has no visible effect.
            if (result.Status == PromptStatus.OK)

            {

                // There are selected entities

            }

            else

            {

                // There are no selected entities

            }

        }

        /// <summary>
        /// Session: runs in the application context rather than in a single document's; the body is
        /// empty.
        /// </summary>
        [CommandMethod("MyGroup", "MySessionCmd", "MySessionCmdLocal", CommandFlags.Session)]

        public void MySessionCmd()

        {

        }

        /// <summary>
        /// Callable from LISP as (MyLispFunction); args is ignored and the result is always 1.
        /// </summary>
        [LispFunction("MyLispFunction", "MyLispFunctionLocal")]

        public int MyLispFunction(ResultBuffer args)

        {

            return 1;

        }

        [CommandMethod("showForm")]
        public void showForm()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // GetString with a plain message does not allow spaces, so a space ends input like
            // Enter and an address is cut at its first space.
            PromptResult pr = ed.GetString("请输入地址");
            if (pr.Status == PromptStatus.OK)
            {
                Document activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                if (activeDoc != null)
                {
                    Editor activeEd = activeDoc.Editor;
                    string address = pr.StringResult;
                    // The address is echoed, then MyPlugin.showForm shows the details palette and
                    // loads it.
                    activeEd.WriteMessage(address);
                    GARSATO.CoDesign.MyPlugin.showForm(address);
                }
            }
        }

        [CommandMethod("showLeft")]
        public void showLeft()
        {
            // Run by the work-panel menu item; it only reveals the left palette set.
            GARSATO.CoDesign.MyPlugin.showLeft();
        }

        /// <summary>
        /// Two picks, start then end; points are in the current UCS as GetPoint returns them, and
        /// each is echoed, e.g. "(10,20,0)".
        /// </summary>
        [CommandMethod("esmisRemarkLE")]
        public void esmisRemarkLE()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptPointResult pr = ed.GetPoint("\n请选择起点");
            if (pr.Status == PromptStatus.OK)
            {
                Document activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                if (activeDoc != null)
                {
                    Editor activeEd = activeDoc.Editor;
                    Point3d point1 = pr.Value;
                    activeEd.WriteMessage(point1.ToString() + "\n");
                    // pr is reused for the second pick; Esc here ends the command without any
                    // dialog.
                    pr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.GetPoint("\n请选择终点");
                    if (pr.Status == PromptStatus.OK)
                    {
                        Point3d point2 = pr.Value;
                        activeEd.WriteMessage(point2.ToString() + "\n");
                        GARSATO.CoDesign.MyPlugin.esmisRemarkLE(point1, point2);
                    }
                }
            }
        }

        /// <summary>
        /// Three picks: two opposite corners, then where the text goes. Nothing checks that the
        /// first lies upper-left of the second; the points are passed on as picked.
        /// </summary>
        [CommandMethod("esmisRemarkREC")]
        public void esmisRemarkREC()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptPointResult pr = ed.GetPoint("\n请选择左上顶点");
            if (pr.Status == PromptStatus.OK)
            {
                Document activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                if (activeDoc != null)
                {
                    Editor activeEd = activeDoc.Editor;
                    Point3d point1 = pr.Value;
                    activeEd.WriteMessage(point1.ToString() + "\n");
                    pr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.GetPoint("\n请选择右下顶点");
                    if (pr.Status == PromptStatus.OK)
                    {
                        Point3d point2 = pr.Value;
                        activeEd.WriteMessage(point2.ToString() + "\n");
                        pr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.GetPoint("\n请选择文本所在位置");
                        if (pr.Status == PromptStatus.OK)
                        {
                            Point3d point3 = pr.Value;
                            activeEd.WriteMessage(point3.ToString() + "\n");
                            GARSATO.CoDesign.MyPlugin.esmisRemarkREC(point1, point2, point3);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same three prompts as esmisRemarkREC, ending in MyPlugin.esmisRemarkCir.
        /// </summary>
        [CommandMethod("esmisRemarkCir")]
        public void esmisRemarkCir()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptPointResult pr = ed.GetPoint("\n请选择左上顶点");
            if (pr.Status == PromptStatus.OK)
            {
                Document activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                if (activeDoc != null)
                {
                    Editor activeEd = activeDoc.Editor;
                    Point3d point1 = pr.Value;
                    activeEd.WriteMessage(point1.ToString() + "\n");
                    pr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.GetPoint("\n请选择右下顶点");
                    if (pr.Status == PromptStatus.OK)
                    {
                        Point3d point2 = pr.Value;
                        activeEd.WriteMessage(point2.ToString() + "\n");
                        pr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.GetPoint("\n请选择文本所在位置");
                        if (pr.Status == PromptStatus.OK)
                        {
                            Point3d point3 = pr.Value;
                            activeEd.WriteMessage(point3.ToString() + "\n");
                            GARSATO.CoDesign.MyPlugin.esmisRemarkCir(point1, point2, point3);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Freehand remark: collects points until a prompt is not OK, draws each new segment as
        /// temporary vectors while picking, then asks for the text position.
        /// </summary>
        [CommandMethod("esmisRemarkHnd")]
        public void esmisRemarkHnd()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.Windows.Window docwindow = doc.Window;
            System.Windows.Size size = docwindow.DeviceIndependentSize;
            Editor ed = null;
            if (doc != null)
            {
                ed = doc.Editor;
            }
            // Colour number given to DrawVectors as the first Int16 entry of the buffer.
            int color = 1;
            PromptPointResult pr = ed.GetPoint("请选择起点");
            // Esc at the first point cancels the command.
            if (pr.Status != PromptStatus.OK)
            {
                return;
            }
            System.Collections.Generic.List<Point3d> points = new System.Collections.Generic.List<Point3d>();
            // Points are collected until a prompt returns anything other than OK, such as Esc; the
            // list may therefore hold a single point.
            while (pr.Status == PromptStatus.OK)
            {
                points.Add(pr.Value);
                // From the second point on, each pick draws one segment from the previous point to
                // it: after the third pick, points[1] to points[2].
                if (points.Count >= 2)
                {
                    // DrawVectors reads a colour followed by point pairs; Z is dropped because the
                    // pairs are Point2d, and Matrix3d.Identity applies no transform. The vectors
                    // are temporary display, not drawing entities.
                    using (ResultBuffer resultBuffer = new ResultBuffer())
                    {
                        resultBuffer.Add(new TypedValue((int)LispDataType.Int16, color));
                        resultBuffer.Add(new TypedValue((int)LispDataType.Point2d, new Point2d(points[points.Count - 2].X, points[points.Count - 2].Y)));
                        resultBuffer.Add(new TypedValue((int)LispDataType.Point2d, new Point2d(points[points.Count - 1].X, points[points.Count - 1].Y)));
                        ed.DrawVectors(resultBuffer, Matrix3d.Identity);
                    }
                }
                pr = ed.GetPoint("请选择下一点，按ESC结束选择");
            }
            // Esc here drops all collected points, and no dialog opens.
            pr = ed.GetPoint("请选择文本位置");
            if (pr.Status == PromptStatus.OK)
            {
                GARSATO.CoDesign.MyPlugin.esmisRemarkHnd(points, pr.Value);
            }
        }

        // 保存批阅
        [CommandMethod("esmisRemarkSave")]
        public void esmisRemarkSave()
        {
            // Saving is delegated entirely to DwgHelper.SaveRemark.
            GARSATO.CoDesign.lib.DwgHelper.SaveRemark();
        }

        // 撤销批阅
        [CommandMethod("esmisRemarkCancel")]
        public void esmisRemarkCancel()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            // Like SignClear for the sign layer: every entity on the remark layer in any layout is erased.
            using (doc.LockDocument())
            {
                // All erasures happen in one transaction and take effect together at Commit; if an
                // exception leaves it uncommitted, disposing it rolls back every erase.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in bt)
                    {
                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // IsLayout holds for model space and each paper-space layout, so block
                        // definitions are skipped and entities inside blocks stay.
                        if (btr.IsLayout)
                        {
                            foreach (ObjectId entId in btr)
                            {
                                // Opened for write only when on the remark layer: entities on locked layers stay.
                                Entity ent = (Entity)tr.GetObject(entId, OpenMode.ForRead);
                                // Layer names compare case-insensitively, so a layer spelled in a
                                // different case from config.RemarkLayerName still matches.
                                if (ent.Layer.Equals(GARSATO.CoDesign.lib.config.RemarkLayerName, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // UpgradeOpen switches the entity already opened for read to
                                    // write, so that Erase can mark it erased.
                                    ent.UpgradeOpen();
                                    ent.Erase();
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            // Redraws so the erased remarks vanish from the screen at once.
            doc.Editor.UpdateScreen();
        }

        [CommandMethod("esmis", "ESMISDEBUG", "ESMISDEBUG", CommandFlags.Modal)]
        public void ESMISDEBUG()
        {
            // Writes DEBUG to the command line, then shows a 400-by-400 palette holding
            // controllers.debug.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Editor ed = doc.Editor;
                ed.WriteMessage("DEBUG");
            }
            // The palette set made by the first run is shown again by the next ones.
            if (debugPalette != null)
            {
                debugPalette.Visible = true;
                return;
            }

            // 创建 PaletteSet
            var paletteSet = new Autodesk.AutoCAD.Windows.PaletteSet("DEBUG", Guid.NewGuid());

            GARSATO.CoDesign.controllers.debug debugControl = new GARSATO.CoDesign.controllers.debug();
            paletteSet.Size = new System.Drawing.Size(400, 400);
            paletteSet.MinimumSize = new System.Drawing.Size(400, 400);
            paletteSet.Style = Autodesk.AutoCAD.Windows.PaletteSetStyles.Snappable | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowPropertiesMenu | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowCloseButton;
            paletteSet.DockEnabled = Autodesk.AutoCAD.Windows.DockSides.Left | Autodesk.AutoCAD.Windows.DockSides.Right;
            // 将UserControl添加到PaletteSet
            debugControl.Dock = System.Windows.Forms.DockStyle.Fill;
            paletteSet.Add("DEBUG控件", debugControl);
            // Activate(0) selects the first and only palette, the DEBUG control.
            paletteSet.Activate(0);
            paletteSet.Visible = true;
            // Docking is applied while visible, and the set is then hidden and shown again;
            // debugPalette is assigned only after all this, so an exception above leaves it null
            // and the next run rebuilds.
            paletteSet.Dock = Autodesk.AutoCAD.Windows.DockSides.Right;
            paletteSet.Visible = false;
            paletteSet.Visible = true;
            debugPalette = paletteSet;
        }

        /// <summary>
        /// Null until the first ESMISDEBUG run; being static, it outlives the MyCommands instance
        /// that created it.
        /// </summary>
        private static Autodesk.AutoCAD.Windows.PaletteSet debugPalette;
    }

}
