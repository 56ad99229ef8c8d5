// Stand-in for AutoCAD's .NET API: Autodesk.AutoCAD.EditorInput (the command line: prompts for
// points, strings and selections answered from the host's input, messages, selection sets and
// filters, transient vectors, and Editor.Command with a working REVCLOUD).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Host = global::AcadHost.Host;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Error = -5001, Cancel = -5002, Keyword = -5005 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text ?? ""; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status, null) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(SelectionSet value) : base(value == null ? PromptStatus.Error : PromptStatus.OK, null) { Value = value; }
        internal PromptSelectionResult(PromptStatus status) : base(status, null) { }
        public SelectionSet Value { get; }
    }

    public sealed class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class SelectionSet : IEnumerable<SelectedObject>
    {
        readonly ObjectId[] ids;
        SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet((ObjectId[])ids.Clone());
        public int Count => ids.Length;
        public SelectedObject this[int index] => new SelectedObject(ids[index]);
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
        public IEnumerator<SelectedObject> GetEnumerator() => ids.Select(i => new SelectedObject(i)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>All values must match. Supported: DxfCode.Start (DXF type name), LayerName and
    /// BlockName, with AutoCAD wildcards (*, ?, #, @, comma lists, ~ negation), ignoring case.</summary>
    public sealed class SelectionFilter
    {
        readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value ?? new TypedValue[0]; }
        public TypedValue[] GetFilter() => (TypedValue[])values.Clone();

        internal bool Matches(Entity e) => values.All(v =>
        {
            string text = Convert.ToString(v.Value, CultureInfo.InvariantCulture);
            switch ((DxfCode)v.TypeCode)
            {
                case DxfCode.Start: return WildMatch(RXObject.GetClass(e.GetType()).DxfName, text);
                case DxfCode.LayerName: return WildMatch(e.Layer, text);
                case DxfCode.BlockName: return e is BlockReference b && WildMatch(b.Name, text);
                // Any other DXF code, including the -4 grouping and logical operators that AutoCAD
                // filters accept, rejects every entity here.
                default: return false;
            }
        });

        static bool WildMatch(string value, string pattern) => pattern.Split(',').Any(p =>
        {
            bool not = p.StartsWith("~");
            // Only *, ?, #, @, commas and a leading ~ are wildcards here; AutoCAD also treats '.',
            // '[...]' ranges and the backquote escape as special, but this stub matches those
            // characters literally.
            string rx = "^" + Regex.Replace(not ? p.Substring(1) : p, @"[*?#@]|[^*?#@]+", m =>
                m.Value == "*" ? ".*" : m.Value == "?" ? "." : m.Value == "#" ? "[0-9]" : m.Value == "@" ? "[A-Za-z]" : Regex.Escape(m.Value)) + "$";
            return Regex.IsMatch(value ?? "", rx, RegexOptions.IgnoreCase) != not;
        });
    }

    /// <summary>The command line of one document. Prompts write their message and take the next
    /// input line from the host; an empty line, "esc" or the end of input cancels.</summary>
    public sealed class Editor
    {
        readonly List<ObjectId> implied = new List<ObjectId>();
        internal readonly List<Tuple<Point3d, Point3d, short>> vectors = new List<Tuple<Point3d, Point3d, short>>();

        internal Editor(Document document) { Document = document; }
        public Document Document { get; }

        public void WriteMessage(string message, params object[] parameter) =>
            Host.Write(parameter != null && parameter.Length > 0 ? string.Format(message, parameter) : message);

        static bool Cancelled(string s) => s == null || s.Trim().Length == 0 || s.Trim().Equals("esc", StringComparison.OrdinalIgnoreCase);

        internal static bool TryParsePoint(string s, out Point3d p)
        {
            p = default(Point3d);
            var parts = s.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var d = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d[i])) return false;
            p = new Point3d(d[0], d[1], d[2]);
            return true;
        }

        public PromptPointResult GetPoint(string message)
        {
            while (true)
            {
                string s = Host.ReadInput(message);
                if (Cancelled(s)) return new PromptPointResult(PromptStatus.Cancel, default(Point3d));
                if (TryParsePoint(s, out Point3d p)) return new PromptPointResult(PromptStatus.OK, p);
                Host.Write("需要点或选项关键字。\n");
            }
        }

        /// <summary>
        /// basePoint is ignored, so this acts just like GetPoint; AutoCAD instead drags a rectangle
        /// from the base point while the user picks the corner.
        /// </summary>
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(message);

        public PromptResult GetString(string message)
        {
            string s = Host.ReadInput(message);
            // An empty line gives Cancel in this stub; at AutoCAD's string prompt, pressing Enter
            // returns OK with an empty string.
            return Cancelled(s) ? new PromptResult(PromptStatus.Cancel, null) : new PromptResult(PromptStatus.OK, s);
        }

        IEnumerable<Entity> LayoutEntities() =>
            Document.Database.blockTable.records.OfType<BlockTableRecord>().Where(b => !b.erased && b.IsLayout).SelectMany(b => b.Live);

        static PromptSelectionResult Result(IEnumerable<Entity> ents)
        {
            var ids = ents.Select(e => e.ObjectId).ToArray();
            return new PromptSelectionResult(ids.Length == 0 ? null : SelectionSet.FromObjectIds(ids));
        }

        /// <summary>Newest first, as AutoCAD's "all" selection comes.</summary>
        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter) =>
            Result(LayoutEntities().Where(e => filter == null || filter.Matches(e)).OrderByDescending(e => e.handle));

        public PromptSelectionResult SelectLast() => Result(LayoutEntities().OrderByDescending(e => e.handle).Take(1));

        public PromptSelectionResult SelectImplied() =>
            implied.Count == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(SelectionSet.FromObjectIds(implied.ToArray()));

        public void SetImpliedSelection(ObjectId[] selectedObjects) { implied.Clear(); implied.AddRange(selectedObjects.Where(i => !i.IsNull && !i.IsErased)); }
        public void SetImpliedSelection(SelectionSet selectionSet) => SetImpliedSelection(selectionSet?.GetObjectIds() ?? new ObjectId[0]);

        /// <summary>The pick-first set if there is one, else asks: "all", "last"/"l"; empty cancels.</summary>
        public PromptSelectionResult GetSelection() => GetSelection(null);

        public PromptSelectionResult GetSelection(SelectionFilter filter)
        {
            var picked = implied.Where(i => !i.IsErased && (filter == null || filter.Matches((Entity)i.obj))).ToArray();
            if (picked.Length > 0) return new PromptSelectionResult(SelectionSet.FromObjectIds(picked));
            while (true)
            {
                string s = Host.ReadInput("\n选择对象: ");
                if (Cancelled(s)) return new PromptSelectionResult(PromptStatus.Cancel);
                string k = s.Trim().ToLowerInvariant();
                IEnumerable<Entity> found;
                if (k == "all") found = LayoutEntities().Where(e => e.owner is BlockTableRecord b && b.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase));
                else if (k == "last" || k == "l") found = LayoutEntities().OrderByDescending(e => e.handle).Take(1);
                else { Host.Write("*无效选择*\n需要 ALL 或 上一个(L)\n"); continue; }
                var result = Result(found.Where(e => filter == null || filter.Matches(e)).OrderBy(e => e.handle));
                Host.Write("找到 " + (result.Value?.Count ?? 0) + " 个\n");
                return result;
            }
        }

        /// <summary>Temporary vectors shown in the drawing window until the command ends: a colour
        /// (Int16) followed by pairs of 2D or 3D end points.</summary>
        public void DrawVectors(ResultBuffer vectors, Matrix3d transform)
        {
            short color = 7;
            Point3d? from = null;
            foreach (TypedValue v in vectors)
            {
                if (v.Value is Point2d p2) Add(new Point3d(p2.X, p2.Y, 0));
                else if (v.Value is Point3d p3) Add(p3);
                else color = Convert.ToInt16(v.Value, CultureInfo.InvariantCulture);
            }
            Host.Refresh();

            void Add(Point3d p)
            {
                p = p.TransformBy(transform);
                if (from == null) { from = p; return; }
                this.vectors.Add(Tuple.Create(from.Value, p, color));
                from = null;
            }
        }

        public void UpdateScreen() => Host.Refresh();
        public void Regen() { vectors.Clear(); Host.Refresh(); }

        internal void EndCommand() { implied.Clear(); vectors.Clear(); }
        internal void ClearImplied() => implied.Clear();

        /// <summary>Writes the command line; REVCLOUD is carried out, other commands are only told.</summary>
        public void Command(params object[] parameter)
        {
            Host.Write("命令: " + string.Join(" ", parameter.Select(Show)) + "\n");
            if (parameter.Length > 0 && parameter[0] is string name && name.TrimStart('_', '.').Equals("REVCLOUD", StringComparison.OrdinalIgnoreCase))
                RevCloud.Run(this, parameter.Skip(1).ToArray());
        }

        static string Show(object a)
        {
            switch (a)
            {
                case null: return "";
                case SelectionSet ss: return "<选择集: " + ss.Count + ">";
                case ObjectId id: return "<图元 " + id + ">";
                case Point3d p: return p.X.ToString(CultureInfo.InvariantCulture) + "," + p.Y.ToString(CultureInfo.InvariantCulture) + "," + p.Z.ToString(CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return a.ToString();
            }
        }
    }

    /// <summary>REVCLOUD with "a" minArc maxArc "o" objects: each polyline becomes, in place, a
    /// chain of arcs of about the mean arc length, every arc bulging outwards.</summary>
    static class RevCloud
    {
        const double IncludedAngle = 110 * Math.PI / 180;

        internal static void Run(Editor ed, object[] args)
        {
            double min = 0, max = 0;
            var ids = new List<ObjectId>();
            for (int i = 0; i < args.Length; i++)
            {
                string opt = (args[i] as string ?? "").Trim().ToLowerInvariant();
                if (opt == "a" && i + 2 < args.Length)
                {
                    min = Convert.ToDouble(args[++i], CultureInfo.InvariantCulture);
                    max = Convert.ToDouble(args[++i], CultureInfo.InvariantCulture);
                }
                else if (opt == "o" && i + 1 < args.Length)
                {
                    object o = args[++i];
                    if (o is SelectionSet ss) ids.AddRange(ss.GetObjectIds());
                    else if (o is ObjectId id) ids.Add(id);
                    else if (o is IEnumerable<ObjectId> many) ids.AddRange(many);
                }
            }
            if (max < min) { double t = min; min = max; max = t; }
            double arc = (min + max) / 2;
            if (arc <= 0) { Host.Write("弧长必须大于零。\n"); return; }
            Host.Write("最小弧长: " + min.ToString(CultureInfo.InvariantCulture) + "   最大弧长: " + max.ToString(CultureInfo.InvariantCulture) + "\n");
            int done = 0;
            foreach (ObjectId id in ids)
            {
                if (id.obj is Polyline pl && !pl.erased && pl.NumberOfVertices >= 2) { Cloud(pl, arc); done++; }
                else Host.Write("对象不是多段线。\n");
            }
            if (done > 0) Host.Write("修订云线完成。\n");
            ed.UpdateScreen();
        }

        internal static void Cloud(Polyline pl, double arcLength)
        {
            pl.WillWrite();
            // Outline orientation (shoelace over a sampled path): outwards is to the right of a
            // counter-clockwise outline, where a positive bulge puts the arc.
            var path = new List<Point2d>();
            for (int s = 0; s < pl.SegmentCount; s++)
            {
                pl.Segment(s, out var a, out var b, out double bu);
                for (int k = 0; k < 8; k++) path.Add(Bulge.At(a, b, bu, k / 8.0));
            }
            double area = 0;
            for (int i = 0; i < path.Count; i++) { var p = path[i]; var q = path[(i + 1) % path.Count]; area += p.X * q.Y - q.X * p.Y; }
            double bulge = Math.Tan(IncludedAngle / 4) * (area >= 0 ? 1 : -1);
            double chord = arcLength * Math.Sin(IncludedAngle / 2) / (IncludedAngle / 2);

            var pts = new List<Point2d>();
            for (int s = 0; s < pl.SegmentCount; s++)
            {
                pl.Segment(s, out var a, out var b, out double bu);
                int n = Math.Max(1, (int)Math.Round(Bulge.Length(a, b, bu) / chord));
                for (int k = 0; k < n; k++) pts.Add(Bulge.At(a, b, bu, k / (double)n));
            }
            if (!pl.Closed) pts.Add(pl.GetPoint2dAt(pl.NumberOfVertices - 1));
            pl.vertices.Clear();
            for (int i = 0; i < pts.Count; i++)
                pl.vertices.Add(new Polyline.Vertex { P = pts[i], Bulge = !pl.Closed && i == pts.Count - 1 ? 0 : bulge });
        }
    }
}
