// Stand-in for AutoCAD's DWG reading and writing: drawings are UTF-8 JSON files in the format
// "acad-stub-drawing 1" (see the shared spec); also the in-process file sharing rules and the
// copying of entities between drawings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    static class DrawingFile
    {
        const string Format = "acad-stub-drawing 1";

        /// <summary>Backslash paths work on Unix too.</summary>
        internal static string Native(string path) => Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        static string Key(string path) => Path.GetFullPath(Native(path));

        // ---- sharing: who holds which drawing file open in this process, and how ----

        internal sealed class FileLock { internal string Key; internal FileAccess Access; internal FileShare Share; internal Database Owner; }
        static readonly List<FileLock> locks = new List<FileLock>();

        static bool Conflicts(FileAccess access, FileShare share, FileLock held) =>
            ((access & FileAccess.Write) != 0 && (held.Share & FileShare.Write) == 0) ||
            ((access & FileAccess.Read) != 0 && (held.Share & FileShare.Read) == 0) ||
            ((held.Access & FileAccess.Write) != 0 && (share & FileShare.Write) == 0) ||
            ((held.Access & FileAccess.Read) != 0 && (share & FileShare.Read) == 0);

        internal static FileLock Acquire(string path, FileAccess access, FileShare share, Database owner)
        {
            var l = new FileLock { Key = Key(path), Access = access, Share = share, Owner = owner };
            lock (locks)
            {
                if (locks.Any(h => h.Owner != owner && string.Equals(h.Key, l.Key, StringComparison.OrdinalIgnoreCase) && Conflicts(access, share, h)))
                    throw new AcEx(ErrorStatus.FileSharingViolation, path + " is open elsewhere");
                locks.Add(l);
            }
            return l;
        }

        internal static void Release(FileLock l) { if (l != null) lock (locks) locks.Remove(l); }

        // ---- reading and writing ----

        internal static JObject EmptyDrawing() => new JObject
        {
            ["format"] = Format, ["clayer"] = "0", ["layers"] = new JArray(new JObject { ["name"] = "0" }),
            ["blocks"] = new JArray(new JObject { ["name"] = BlockTableRecord.ModelSpace, ["layout"] = true, ["entities"] = new JArray() },
                                    new JObject { ["name"] = BlockTableRecord.PaperSpace, ["layout"] = true, ["entities"] = new JArray() }),
        };

        internal static JObject ReadJson(string path)
        {
            string text;
            try { text = File.ReadAllText(Native(path), Encoding.UTF8); }
            catch (System.Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException) { throw new AcEx(ErrorStatus.FileNotFound, path); }
            catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) { throw new AcEx(ErrorStatus.FileAccessErr, path + ": " + e.Message); }
            try
            {
                var j = JObject.Parse(text);
                if ((string)j["format"] != Format) throw new AcEx(ErrorStatus.BadDwgHeader, path + " is not a drawing");
                return j;
            }
            catch (JsonException) { throw new AcEx(ErrorStatus.BadDwgHeader, path + " is not a drawing"); }
        }

        internal static void Write(Database db, string path)
        {
            // Indented, but each point or vertex on one line.
            string text = Regex.Replace(Save(db).ToString(Formatting.Indented), @"\[\s*(-?[0-9][0-9.eE+-]*(\s*,\s*-?[0-9][0-9.eE+-]*)*)\s*\]",
                m => "[" + Regex.Replace(m.Groups[1].Value, @"\s+", " ") + "]");
            var probe = Acquire(path, FileAccess.Write, FileShare.ReadWrite, db);   // fails if another drawing holds it
            try { File.WriteAllText(Native(path), text, new UTF8Encoding(false)); }
            catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) { throw new AcEx(ErrorStatus.FileAccessErr, path + ": " + e.Message); }
            finally { Release(probe); }
        }

        static Point3d P3(JToken t, Point3d def = default(Point3d))
        {
            if (t == null || t.Type == JTokenType.Null) return def;
            var a = (JArray)t;
            return new Point3d((double)a[0], (double)a[1], a.Count > 2 ? (double)a[2] : 0);
        }
        static JArray A(Point3d p) => new JArray(p.X, p.Y, p.Z);

        /// <summary>Replaces the contents of db with the drawing j.</summary>
        internal static void Load(Database db, JObject j)
        {
            try
            {
                db.layerTable.records.Clear();
                db.blockTable.records.Clear();
                foreach (JToken l in (JArray)j["layers"] ?? new JArray()) EnsureLayer(db, (string)l["name"]).IsLocked = (bool?)l["locked"] ?? false;
                EnsureLayer(db, "0");
                var blocks = ((JArray)j["blocks"] ?? new JArray()).Cast<JObject>().ToList();
                foreach (JObject b in blocks) NewBlock(db, (string)b["name"], (string)b["xref"]);
                NewBlock(db, BlockTableRecord.ModelSpace, null);
                NewBlock(db, BlockTableRecord.PaperSpace, null);
                foreach (JObject b in blocks)
                {
                    var btr = (BlockTableRecord)db.blockTable.Find((string)b["name"]);
                    foreach (JObject e in (JArray)b["entities"] ?? new JArray())
                    {
                        EnsureLayer(db, (string)e["layer"] ?? "0");
                        btr.AppendEntity(EntityFromJson(e, db));
                    }
                }
                db.SetClayer((LayerTableRecord)(db.layerTable.Find((string)j["clayer"] ?? "0") ?? db.layerTable.Find("0")));
            }
            catch (AcEx) { throw; }
            catch (System.Exception e) { throw new AcEx(ErrorStatus.BadDwgHeader, "bad drawing: " + e.Message); }
        }

        static void NewBlock(Database db, string name, string xref)
        {
            if (string.IsNullOrEmpty(name) || db.blockTable.Has(name)) return;
            var btr = new BlockTableRecord { Name = name, PathName = xref ?? "" };
            db.blockTable.records.Add(db.Register(btr));
            btr.owner = db.blockTable;
        }

        static LayerTableRecord EnsureLayer(Database db, string name)
        {
            if (db.layerTable.Find(name) is LayerTableRecord l) return l;
            db.layerTable.Add(l = new LayerTableRecord { Name = name });
            return l;
        }

        internal static JObject Save(Database db)
        {
            var blocks = new JArray();
            foreach (BlockTableRecord b in db.blockTable.records.Where(r => !r.erased))
            {
                var jb = new JObject { ["name"] = b.Name };
                if (b.IsLayout) jb["layout"] = true;
                if (b.IsFromExternalReference) jb["xref"] = b.PathName;
                jb["entities"] = new JArray(b.Live.Select(EntityToJson));
                blocks.Add(jb);
            }
            return new JObject
            {
                ["format"] = Format,
                ["clayer"] = (db.Clayer.obj as LayerTableRecord)?.Name ?? "0",
                ["layers"] = new JArray(db.layerTable.records.Where(r => !r.erased).Cast<LayerTableRecord>().Select(r => r.IsLocked ? new JObject { ["name"] = r.Name, ["locked"] = true } : new JObject { ["name"] = r.Name })),
                ["blocks"] = blocks,
            };
        }

        internal static JObject EntityToJson(Entity e)
        {
            // Only the type name, layer, colour and the fields listed per type below are stored;
            // linetype, lineweight, extended data and the like, which a DWG keeps, are dropped.
            var j = new JObject { ["type"] = e.GetType().Name, ["layer"] = e.Layer, ["color"] = e.color?.ToString() };
            switch (e)
            {
                case DBText t:
                    j["text"] = t.TextString; j["position"] = A(t.Position); j["height"] = t.Height; break;
                case Polyline p:
                    j["closed"] = p.Closed;
                    j["vertices"] = new JArray(p.vertices.Select(v => new JArray(v.P.X, v.P.Y, v.Bulge))); break;
                case MLeader m:
                    j["frame"] = m.EnableFrameText; j["landing"] = m.EnableLanding;
                    j["leaders"] = new JArray(m.lines.Select(l => new JArray(l.Select(A))));
                    j["mtext"] = m.mtext == null ? null : MTextJson(m.mtext); break;
                case MText t:
                    foreach (var p in MTextJson(t)) if (p.Key != "color") j[p.Key] = p.Value;
                    break;
                case BlockReference b:
                    j["block"] = b.Name; j["position"] = A(b.Position);
                    j["scale"] = new JArray(b.ScaleFactors.X, b.ScaleFactors.Y, b.ScaleFactors.Z); j["rotation"] = b.Rotation; break;
            }
            return j;
        }

        static JObject MTextJson(MText t) =>
            new JObject { ["contents"] = t.Contents, ["location"] = A(t.Location), ["width"] = t.Width, ["color"] = t.color?.ToString() };

        static MText MTextFrom(JObject j, JToken color) => new MText
        {
            Contents = (string)j["contents"] ?? "", Location = P3(j["location"]), Width = (double?)j["width"] ?? 0,
            color = Colors.Color.Parse((string)color),
        };

        /// <summary>A new entity (not yet in a drawing) from its JSON; block references look their
        /// definition up by name in db.</summary>
        internal static Entity EntityFromJson(JObject j, Database db)
        {
            Entity e;
            string type = (string)j["type"];
            switch (type)
            {
                case "DBText":
                    e = new DBText { TextString = (string)j["text"] ?? "", Position = P3(j["position"]), Height = (double?)j["height"] ?? 2.5 }; break;
                case "Polyline":
                    var p = new Polyline { Closed = (bool?)j["closed"] ?? false };
                    foreach (JArray v in (JArray)j["vertices"] ?? new JArray())
                        p.vertices.Add(new Polyline.Vertex { P = new Point2d((double)v[0], (double)v[1]), Bulge = v.Count > 2 ? (double)v[2] : 0 });
                    e = p; break;
                case "MLeader":
                    var m = new MLeader { EnableFrameText = (bool?)j["frame"] ?? false, EnableLanding = (bool?)j["landing"] ?? true };
                    foreach (JArray l in (JArray)j["leaders"] ?? new JArray())
                    {
                        int line = m.AddLeaderLine(m.AddLeader());
                        foreach (JToken pt in l) m.AddLastVertex(line, P3(pt));
                    }
                    if (j["mtext"] is JObject mt) m.mtext = MTextFrom(mt, mt["color"]);
                    e = m; break;
                case "MText":
                    e = MTextFrom(j, null); break;
                case "BlockReference":
                    string name = (string)j["block"];
                    var def = db.blockTable.Find(name) ?? throw new AcEx(ErrorStatus.KeyNotFound, "block " + name);
                    var s = (JArray)j["scale"];
                    e = new BlockReference(P3(j["position"]), def.ObjectId)
                    {
                        ScaleFactors = s == null ? new Scale3d(1, 1, 1) : new Scale3d((double)s[0], (double)s[1], (double)s[2]),
                        Rotation = (double?)j["rotation"] ?? 0,
                    };
                    break;
                default:
                    // Only the five types above can be read back in this stub, while AutoCAD reads
                    // every entity type a drawing holds.
                    throw new AcEx(ErrorStatus.BadDwgHeader, "unknown entity type " + type);
            }
            e.layer = (string)j["layer"] ?? "0";
            e.color = Colors.Color.Parse((string)j["color"]);
            return e;
        }

        // ---- copying between drawings ----

        /// <summary>A copy of e for dest, after adding there the layer and block definitions it needs.</summary>
        internal static Entity CloneEntity(Entity e, Database dest, DuplicateRecordCloning cloning)
        {
            EnsureLayer(dest, e.Layer);
            if (e is BlockReference br && br.blockId.obj is BlockTableRecord def && def.database != dest)
                CopyBlock(def.Name, def.entities, dest, cloning == DuplicateRecordCloning.Replace, def.PathName);
            // The copy is rebuilt from the same JSON a save writes, so it keeps only the
            // properties that format stores, whereas AutoCAD's cloning copies the whole object.
            return EntityFromJson(EntityToJson(e), dest);
        }

        /// <summary>Makes block definition name in dest from entities (kept if it exists and redefine is false).</summary>
        internal static BlockTableRecord CopyBlock(string name, List<Entity> entities, Database dest, bool redefine, string pathName)
        {
            var btr = dest.blockTable.Find(name) as BlockTableRecord;
            if (btr != null && !redefine) return btr;
            if (btr == null) dest.blockTable.Add(btr = new BlockTableRecord { Name = name, PathName = pathName ?? "" });
            else
            {
                btr.WillWrite();
                foreach (Entity old in btr.entities) old.erased = true;
                btr.entities.Clear();
            }
            foreach (Entity e in entities.Where(x => !x.erased).ToList())
                btr.AppendEntity(CloneEntity(e, dest, DuplicateRecordCloning.Ignore));
            return btr;
        }
    }
}
