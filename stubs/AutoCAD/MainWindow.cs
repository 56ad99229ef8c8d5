// Stand-in for the AutoCAD host program's main window: the menu bar the plug-in builds, a view of
// the active drawing's model space, the command-line history and a command box.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Interop;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AcadHost
{
    sealed class MainForm : Form
    {
        readonly MenuStrip menu = new MenuStrip();
        readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 150 };
        readonly TextBox entry = new TextBox { Dock = DockStyle.Bottom };
        internal readonly DrawingView View = new DrawingView { Dock = DockStyle.Fill };

        public MainForm()
        {
            Text = "AutoCAD (替身)";
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(200, 40, 900, 700);
            Controls.Add(View);
            Controls.Add(log);
            Controls.Add(entry);
            Controls.Add(menu);
            MainMenuStrip = menu;
            entry.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                Host.TypeLine(entry.Text);
                entry.Text = "";
            };
            FormClosing += (s, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                Host.TypeLine("QUIT");
            };
        }

        internal void AppendLog(string text)
        {
            if (log.TextLength > 200000) log.Text = log.Text.Substring(100000);
            log.AppendText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
        }

        internal void UpdateTitle()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            Text = "AutoCAD (替身)" + (doc == null ? "" : " - [" + doc.Name + "]");
        }

        internal void RebuildMenu(AcadMenuBar bar)
        {
            menu.Items.Clear();
            foreach (AcadPopupMenu m in bar.menus) menu.Items.Add(Build(m.Name, m));
        }

        static ToolStripMenuItem Build(string label, AcadPopupMenu m)
        {
            var top = new ToolStripMenuItem(label.Trim());
            foreach (AcadPopupMenuItem i in m.items)
            {
                if (i.Type == AcMenuItemType.acMenuSeparator) top.DropDownItems.Add(new ToolStripSeparator());
                else if (i.Type == AcMenuItemType.acMenuSubMenu) top.DropDownItems.Add(Build(i.Label, i.SubMenu));
                else
                {
                    AcadPopupMenuItem item = i;
                    top.DropDownItems.Add(new ToolStripMenuItem(i.Label.Trim(), null, (s, e) => Host.MenuClicked(item)));
                }
            }
            return top;
        }
    }

    /// <summary>Draws the active drawing's model space fitted to the view, plus the editor's temporary vectors.</summary>
    sealed class DrawingView : Control
    {
        /// <summary>
        /// Only eight colour indices are mapped, and temporary vectors with an index above 7 are
        /// drawn white, while AutoCAD has 256 indexed colours (index 8, for example, is a grey).
        /// </summary>
        static readonly Color[] aci = { Color.Black, Color.Red, Color.Yellow, Color.Lime, Color.Cyan, Color.Blue, Color.Magenta, Color.White };

        public DrawingView()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(33, 40, 48);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var ms = doc?.Database.ModelSpace;
            if (ms == null) return;
            var ents = ms.Live.ToList();
            var vectors = doc.Editor.vectors.ToList();
            var ext = new ExtentsBuilder();
            foreach (Entity en in ents) ext.Add(en.Bounds);
            foreach (var v in vectors) { ext.Add(v.Item1); ext.Add(v.Item2); }
            // Every repaint fits all geometry into the control with a 20-pixel margin, so the view
            // can never be panned or zoomed, unlike AutoCAD, which keeps the view where the user
            // left it.
            if (!(ext.Result is Extents3d box)) return;
            double dx = Math.Max(box.MaxPoint.X - box.MinPoint.X, 1e-6), dy = Math.Max(box.MaxPoint.Y - box.MinPoint.Y, 1e-6);
            double s = Math.Min((Width - 40) / dx, (Height - 40) / dy);
            PointF Map(Point3d p) => new PointF((float)(20 + (p.X - box.MinPoint.X) * s), (float)(Height - 20 - (p.Y - box.MinPoint.Y) * s));
            Graphics g = e.Graphics;
            try
            {
                foreach (Entity en in ents) Draw(g, en, p => p, Map, Color.White, 0);
                foreach (var v in vectors)
                    using (var pen = new Pen(aci[Math.Max(0, Math.Min(7, (int)v.Item3))])) g.DrawLine(pen, Map(v.Item1), Map(v.Item2));
            }
            catch (Exception) { }
        }

        static void Draw(Graphics g, Entity en, Func<Point3d, Point3d> xf, Func<Point3d, PointF> map, Color inherited, int depth)
        {
            Color c = en.color?.ColorValue ?? inherited;
            using (var pen = new Pen(c))
            using (var brush = new SolidBrush(c))
            {
                // Only polylines, single-line text, multiline text, multileaders and block
                // references are drawn, and block nesting stops after 16 levels; AutoCAD displays
                // every entity type, and any entity not in this list is silently skipped here.
                switch (en)
                {
                    case Polyline pl:
                        var pts = new List<PointF>();
                        for (int i = 0; i < pl.SegmentCount; i++)
                        {
                            pl.Segment(i, out var a, out var b, out double bu);
                            // Bulged segments are drawn as 12 straight chords, where AutoCAD draws
                            // true arcs.
                            int n = Math.Abs(bu) > 1e-12 ? 12 : 1;
                            for (int k = 0; k < n; k++) { var p = Bulge.At(a, b, bu, k / (double)n); pts.Add(map(xf(new Point3d(p.X, p.Y, 0)))); }
                        }
                        var last = pl.Closed ? pl.GetPoint2dAt(0) : pl.GetPoint2dAt(pl.NumberOfVertices - 1);
                        if (pl.NumberOfVertices > 0) pts.Add(map(xf(new Point3d(last.X, last.Y, 0))));
                        if (pts.Count > 1) g.DrawLines(pen, pts.ToArray());
                        break;
                    case DBText t:
                        DrawText(g, t.TextString, t.Position, t.Height, xf, map, brush, false);
                        break;
                    case MText mt:
                        DrawText(g, string.Join(" ", mt.PlainLines()), mt.Location, mt.TextHeight, xf, map, brush, true);
                        break;
                    case MLeader ml:
                        foreach (var line in ml.lines.Where(l => l.Count > 1)) g.DrawLines(pen, line.Select(p => map(xf(p))).ToArray());
                        if (ml.mtext != null)
                        {
                            Draw(g, ml.mtext, xf, map, c, depth);
                            if (ml.EnableFrameText && ml.mtext.Bounds is Extents3d f)
                                g.DrawPolygon(pen, new[] { f.MinPoint, new Point3d(f.MaxPoint.X, f.MinPoint.Y, 0), f.MaxPoint, new Point3d(f.MinPoint.X, f.MaxPoint.Y, 0) }.Select(p => map(xf(p))).ToArray());
                        }
                        break;
                    case BlockReference br when depth < 16:
                        foreach (Entity child in ((BlockTableRecord)br.blockId.obj).Live.ToList())
                            Draw(g, child, p => xf(br.Transform(p)), map, c, depth + 1);
                        break;
                }
            }
        }

        /// <summary>
        /// Text rotation, justification and text style are ignored, and a generic sans-serif font
        /// is drawn upright, whereas AutoCAD draws text in its style's font along its rotation.
        /// </summary>
        static void DrawText(Graphics g, string text, Point3d at, double height, Func<Point3d, Point3d> xf, Func<Point3d, PointF> map, Brush brush, bool top)
        {
            PointF p0 = map(xf(at)), p1 = map(xf(at + new Vector3d(0, height, 0)));
            float px = (float)Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
            if (px < 2 || string.IsNullOrEmpty(text)) return;
            using (var font = new Font(FontFamily.GenericSansSerif, Math.Min(px, 200), GraphicsUnit.Pixel))
                g.DrawString(text, font, brush, top ? p0 : new PointF(p0.X, p0.Y - px));
        }
    }
}
