// Stand-in for AutoCAD's .NET API: the Autodesk.AutoCAD.DatabaseServices entities the plug-in draws
// and reads (DBText, Polyline, MText, MLeader, BlockReference) with their geometric extents.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;
using BTR = Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2, ToleranceContent = 3 }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    /// <summary>Collects points into extents; null when nothing was added.</summary>
    sealed class ExtentsBuilder
    {
        Extents3d ext; bool any;
        public void Add(Point3d p) { if (any) ext.AddPoint(p); else { ext = new Extents3d(p, p); any = true; } }
        public void Add(double x, double y, double z = 0) => Add(new Point3d(x, y, z));
        public void Add(Extents3d? e) { if (e.HasValue) { Add(e.Value.MinPoint); Add(e.Value.MaxPoint); } }
        public Extents3d? Result => any ? ext : (Extents3d?)null;
    }

    /// <summary>Geometry of a polyline segment from a to b with a bulge (tan of a quarter of the
    /// included angle; positive turns counter-clockwise).</summary>
    static class Bulge
    {
        internal static void Arc(Point2d a, Point2d b, double bulge, out Point2d c, out double r, out double a0, out double sweep)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, d = Math.Sqrt(dx * dx + dy * dy);
            double k = (d / 2) * (1 - bulge * bulge) / (2 * bulge);
            c = new Point2d((a.X + b.X) / 2 - dy / d * k, (a.Y + b.Y) / 2 + dx / d * k);
            r = (d / 2) * (1 + bulge * bulge) / (2 * Math.Abs(bulge));
            a0 = Math.Atan2(a.Y - c.Y, a.X - c.X);
            sweep = 4 * Math.Atan(bulge);
        }

        static bool IsArc(Point2d a, Point2d b, double bulge) => Math.Abs(bulge) > 1e-12 && a.GetDistanceTo(b) > 1e-12;

        internal static Point2d At(Point2d a, Point2d b, double bulge, double t)
        {
            if (!IsArc(a, b, bulge)) return new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
            Arc(a, b, bulge, out Point2d c, out double r, out double a0, out double sweep);
            return new Point2d(c.X + r * Math.Cos(a0 + t * sweep), c.Y + r * Math.Sin(a0 + t * sweep));
        }

        internal static double Length(Point2d a, Point2d b, double bulge)
        {
            if (!IsArc(a, b, bulge)) return a.GetDistanceTo(b);
            Arc(a, b, bulge, out _, out double r, out _, out double sweep);
            return r * Math.Abs(sweep);
        }

        internal static void Extend(ExtentsBuilder ext, Point2d a, Point2d b, double bulge, double z)
        {
            ext.Add(a.X, a.Y, z); ext.Add(b.X, b.Y, z);
            if (!IsArc(a, b, bulge)) return;
            Arc(a, b, bulge, out Point2d c, out double r, out double a0, out double sweep);
            for (int q = 0; q < 4; q++)
            {
                double ang = q * Math.PI / 2;
                double d = sweep > 0 ? Mod(ang - a0) : Mod(a0 - ang);
                if (d <= Math.Abs(sweep)) ext.Add(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang), z);
            }
        }

        static double Mod(double x) { x %= 2 * Math.PI; return x < 0 ? x + 2 * Math.PI : x; }
    }

    public abstract class Entity : DBObject
    {
        internal string layer;
        internal Colors.Color color;

        /// <summary>Setting it on an entity of a drawing needs the layer to exist there.</summary>
        public string Layer
        {
            get => layer ?? "0";
            set
            {
                if (database == null) { layer = value; return; }
                layer = (database.layerTable.Find(value) ?? throw new AcEx(ErrorStatus.KeyNotFound, "layer " + value)).Name;
            }
        }

        public Colors.Color Color
        {
            get => color ?? Colors.Color.ByLayer;
            set => color = value == null || value.IsByLayer ? null : value;
        }

        public virtual Extents3d? Bounds => null;

        internal abstract string Describe();
        protected static string F(double d) => d.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;

        /// <summary>Estimated box: CJK characters one height wide, others 0.6.</summary>
        public override Extents3d? Bounds
        {
            get
            {
                if (string.IsNullOrEmpty(TextString)) return null;
                double w = TextString.Sum(ch => ch >= 0x2E80 ? 1.0 : 0.6) * Height;
                return new Extents3d(Position, new Point3d(Position.X + w, Position.Y + Height, Position.Z));
            }
        }

        internal override string Describe() => "文字: \"" + TextString + "\" 位置: " + Position + " 高度: " + F(Height);
    }

    public class Polyline : Entity
    {
        internal struct Vertex { internal Point2d P; internal double Bulge; }
        internal readonly List<Vertex> vertices = new List<Vertex>();

        public int NumberOfVertices => vertices.Count;
        public bool Closed { get; set; }

        void Check(int index) { if (index < 0 || index >= vertices.Count) throw new AcEx(ErrorStatus.InvalidIndex, "vertex " + index); }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > vertices.Count) throw new AcEx(ErrorStatus.InvalidIndex, "vertex " + index);
            vertices.Insert(index, new Vertex { P = pt, Bulge = bulge });
        }

        public void RemoveVertexAt(int index) { Check(index); vertices.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) { Check(index); return vertices[index].P; }
        public Point3d GetPoint3dAt(int index) { Check(index); return new Point3d(vertices[index].P.X, vertices[index].P.Y, 0); }
        public void SetPointAt(int index, Point2d pt) { Check(index); vertices[index] = new Vertex { P = pt, Bulge = vertices[index].Bulge }; }
        public double GetBulgeAt(int index) { Check(index); return vertices[index].Bulge; }
        public void SetBulgeAt(int index, double bulge) { Check(index); vertices[index] = new Vertex { P = vertices[index].P, Bulge = bulge }; }

        internal int SegmentCount => vertices.Count < 2 ? 0 : Closed ? vertices.Count : vertices.Count - 1;
        internal void Segment(int i, out Point2d a, out Point2d b, out double bulge)
        {
            a = vertices[i].P; b = vertices[(i + 1) % vertices.Count].P; bulge = vertices[i].Bulge;
        }

        public double Length
        {
            get
            {
                double len = 0;
                for (int i = 0; i < SegmentCount; i++) { Segment(i, out var a, out var b, out double bu); len += Bulge.Length(a, b, bu); }
                return len;
            }
        }

        public override Extents3d? Bounds
        {
            get
            {
                var ext = new ExtentsBuilder();
                foreach (var v in vertices) ext.Add(v.P.X, v.P.Y);
                for (int i = 0; i < SegmentCount; i++) { Segment(i, out var a, out var b, out double bu); Bulge.Extend(ext, a, b, bu, 0); }
                return ext.Result;
            }
        }

        internal override string Describe() =>
            "闭合: " + (Closed ? "是" : "否") + " 顶点: " + vertices.Count + " " +
            string.Join(" ", vertices.Select(v => "(" + F(Math.Round(v.P.X, 4)) + "," + F(Math.Round(v.P.Y, 4)) + "," + F(Math.Round(v.Bulge, 4)) + ")"));
    }

    public sealed class MText : Entity
    {
        public string Contents { get; set; } = "";
        public Point3d Location { get; set; }
        public double Width { get; set; }
        public double TextHeight { get; set; } = 2.5;

        /// <summary>Contents without formatting codes, one string per line.</summary>
        internal string[] PlainLines()
        {
            string s = Regex.Replace(Contents ?? "", @"\\P|\r\n|\n\r|\n|\r", "\n");
            s = Regex.Replace(s, @"\\[A-OQ-Za-oq-z][^;\\{}]*;", "");
            return s.Replace("{", "").Replace("}", "").Split('\n');
        }

        /// <summary>Top-left attachment: the box hangs down and right from Location.</summary>
        public override Extents3d? Bounds
        {
            get
            {
                string[] lines = PlainLines();
                double w = Width > 0 ? Width : lines.Max(l => l.Sum(ch => ch >= 0x2E80 ? 1.0 : 0.6)) * TextHeight;
                double h = lines.Length * TextHeight * 1.667;
                return new Extents3d(new Point3d(Location.X, Location.Y - h, Location.Z), new Point3d(Location.X + w, Location.Y, Location.Z));
            }
        }

        internal MText Copy() => new MText { Contents = Contents, Location = Location, Width = Width, TextHeight = TextHeight, color = color, layer = layer };

        internal override string Describe() => "内容: \"" + Contents + "\" 位置: " + Location + " 宽度: " + F(Width);
    }

    public sealed class MLeader : Entity
    {
        internal readonly List<List<Point3d>> lines = new List<List<Point3d>>();
        internal int leaders;
        internal MText mtext;

        public int AddLeader() => leaders++;

        public int AddLeaderLine(int leaderIndex)
        {
            if (leaderIndex < 0 || leaderIndex >= leaders) throw new AcEx(ErrorStatus.InvalidIndex, "leader " + leaderIndex);
            lines.Add(new List<Point3d>());
            return lines.Count - 1;
        }

        List<Point3d> Line(int i) => i >= 0 && i < lines.Count ? lines[i] : throw new AcEx(ErrorStatus.InvalidIndex, "leader line " + i);
        public void AddFirstVertex(int leaderLineIndex, Point3d point) => Line(leaderLineIndex).Insert(0, point);
        public void AddLastVertex(int leaderLineIndex, Point3d point) => Line(leaderLineIndex).Add(point);

        public bool EnableFrameText { get; set; }
        public bool EnableLanding { get; set; } = true;
        public ContentType ContentType { get; set; } = ContentType.MTextContent;

        /// <summary>Like AutoCAD, the leader keeps its own copy of the text.</summary>
        public MText MText
        {
            get => mtext?.Copy();
            set => mtext = value?.Copy();
        }

        public override Extents3d? Bounds
        {
            get
            {
                var ext = new ExtentsBuilder();
                foreach (var l in lines) foreach (var p in l) ext.Add(p);
                if (mtext != null && ContentType == ContentType.MTextContent) ext.Add(mtext.Bounds);
                return ext.Result;
            }
        }

        internal override string Describe() =>
            "引线: " + string.Join(" ", lines.Select(l => string.Join("->", l))) + " 边框: " + (EnableFrameText ? "是" : "否") +
            (mtext == null ? "" : " 文字: \"" + mtext.Contents.Replace("\n", "\\n").Replace("\r", "\\r") + "\" 文字位置: " + mtext.Location +
                                  (mtext.color != null ? " 文字颜色: " + mtext.color : ""));
    }

    /// <summary>An insert of a block definition, scaled, then rotated about Z, then moved to Position.</summary>
    public sealed class BlockReference : Entity
    {
        internal ObjectId blockId;
        [ThreadStatic] static int depth;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            if (!(blockTableRecord.obj is BTR)) throw new AcEx(ErrorStatus.InvalidInput, "not a block definition");
            Position = position; blockId = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
        public double Rotation { get; set; }
        public ObjectId BlockTableRecord => blockId;
        public string Name => ((BTR)blockId.obj).Name;

        /// <summary>Index 0 is the insertion point, the only stretch point of a block reference.</summary>
        public void MoveStretchPointsAt(Geometry.IntegerCollection indices, Vector3d offset)
        {
            if (indices.Contains(0)) Position += offset;
        }

        internal Point3d Transform(Point3d p)
        {
            double x = p.X * ScaleFactors.X, y = p.Y * ScaleFactors.Y, cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
            return new Point3d(Position.X + x * cos - y * sin, Position.Y + x * sin + y * cos, Position.Z + p.Z * ScaleFactors.Z);
        }

        public override Extents3d? Bounds
        {
            get
            {
                if (depth > 32) return null;
                depth++;
                try
                {
                    var ext = new ExtentsBuilder();
                    foreach (Entity e in ((BTR)blockId.obj).Live)
                    {
                        if (!(e.Bounds is Extents3d b)) continue;
                        foreach (double x in new[] { b.MinPoint.X, b.MaxPoint.X })
                            foreach (double y in new[] { b.MinPoint.Y, b.MaxPoint.Y })
                                foreach (double z in new[] { b.MinPoint.Z, b.MaxPoint.Z })
                                    ext.Add(Transform(new Point3d(x, y, z)));
                    }
                    return ext.Result;
                }
                finally { depth--; }
            }
        }

        internal override string Describe() =>
            "块: " + Name + " 位置: " + Position + " 比例: " + ScaleFactors + " 旋转: " + F(Math.Round(Rotation, 6));
    }
}
