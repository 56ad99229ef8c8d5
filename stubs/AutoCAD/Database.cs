// Stand-in for AutoCAD's .NET API: Autodesk.AutoCAD.DatabaseServices, the drawing database
// (Database, transactions, object ids, symbol tables, dictionaries, typed values).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }
    public enum DwgVersion { AC1015 = 23, AC1800 = 25, AC1021 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33, Current = 33, Newest = 33 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4 }
    public enum DxfCode { Invalid = -9999, Start = 0, Text = 1, BlockName = 2, LayerName = 8, Color = 62 }

    /// <summary>A drawing: layers, blocks (model space, paper space, block definitions, xrefs) and
    /// the multileader styles, read from and saved to the stand-in's JSON drawing files.</summary>
    public sealed class Database : IDisposable
    {
        internal readonly LayerTable layerTable;
        internal readonly BlockTable blockTable;
        internal readonly DBDictionary mleaderStyles;
        internal ApplicationServices.Document OwnerDocument;
        internal DrawingFile.FileLock FileLock;
        long nextHandle = 1;
        ObjectId clayer;

        /// <summary>
        /// noDocument is ignored in this stub. In AutoCAD it keeps the new database from being tied
        /// to the current document.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            layerTable = Register(new LayerTable());
            blockTable = Register(new BlockTable());
            mleaderStyles = Register(new DBDictionary());
            mleaderStyles.items.Add(new KeyValuePair<string, DBObject>("Standard", Register(new MLeaderStyle())));
            if (buildDefaultDrawing) DrawingFile.Load(this, DrawingFile.EmptyDrawing());
        }

        internal T Register<T>(T o) where T : DBObject { o.database = this; o.handle = nextHandle++; return o; }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; internal set; } = "";
        public ObjectId LayerTableId => layerTable.ObjectId;
        public ObjectId BlockTableId => blockTable.ObjectId;
        public ObjectId MLeaderStyleDictionaryId => mleaderStyles.ObjectId;
        public ObjectId CurrentSpaceId => blockTable.Find(BlockTableRecord.ModelSpace)?.ObjectId ?? ObjectId.Null;

        public ObjectId Clayer
        {
            get => clayer;
            set
            {
                AssertWritable();
                if (!(value.obj is LayerTableRecord l) || l.database != this || l.erased) throw new AcEx(ErrorStatus.InvalidInput, "not a layer of this drawing");
                clayer = value;
            }
        }
        internal void SetClayer(LayerTableRecord l) => clayer = l.ObjectId;
        internal BlockTableRecord ModelSpace => (BlockTableRecord)blockTable.Find(BlockTableRecord.ModelSpace);

        /// <summary>Throws eLockViolation when the drawing belongs to an open document that is not locked.</summary>
        internal void AssertWritable()
        {
            var d = OwnerDocument;
            if (d != null && d.IsOpen && d.lockCount <= 0) throw new AcEx(ErrorStatus.LockViolation, "document not locked");
        }

        /// <summary>
        /// allowCPConversion and password are ignored here, unlike AutoCAD, which uses them for
        /// code-page conversion and for password-protected drawings.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            FileAccess access = mode == FileOpenMode.OpenForReadAndWriteNoShare ? FileAccess.ReadWrite : FileAccess.Read;
            FileShare share = mode == FileOpenMode.OpenForReadAndWriteNoShare ? FileShare.None
                : mode == FileOpenMode.OpenForReadAndAllShare ? FileShare.ReadWrite : FileShare.Read;
            Read(fileName, access, share, keepLock: true);
        }

        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
            => Read(fileName, FileAccess.Read, fileSharing, keepLock: true);

        internal void Read(string fileName, FileAccess access, FileShare share, bool keepLock)
        {
            var json = DrawingFile.ReadJson(fileName);          // throws for a missing or foreign file
            var newLock = DrawingFile.Acquire(fileName, access, share, this);
            try { DrawingFile.Load(this, json); }
            catch { DrawingFile.Release(newLock); throw; }
            DrawingFile.Release(FileLock);
            FileLock = keepLock ? newLock : null;
            if (!keepLock) DrawingFile.Release(newLock);
            Filename = fileName;
        }

        /// <summary>
        /// The version argument is ignored in this stub, while AutoCAD saves the drawing in the DWG
        /// release that version names.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            DrawingFile.Write(this, fileName);
            Filename = fileName;
        }

        /// <summary>Deep-copies the entities into the owner block of (usually) another drawing,
        /// adding the layers and block definitions they need there.</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // deferTranslation is ignored here, and mapping gets a pair only for each copied
            // entity. AutoCAD's mapping also lists the layers and block definitions cloned along
            // with them.
            if (!(id.obj is BlockTableRecord owner) || owner.database == null) throw new AcEx(ErrorStatus.InvalidInput, "owner is not a block");
            foreach (ObjectId src in identifiers)
            {
                if (!(src.obj is Entity e) || e.erased) continue;
                ObjectId copy = owner.AppendEntity(DrawingFile.CloneEntity(e, owner.database, cloning));
                mapping?.Add(new IdPair(src, copy, true));
            }
        }

        /// <summary>Makes (or redefines) the block definition blockName from the model space of
        /// dataBase and returns its id.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            // preserveSourceDatabase is ignored in this stub, so the source is never changed. In
            // AutoCAD, false lets Insert take objects from the source database instead of copying
            // them.
            AssertWritable();
            return DrawingFile.CopyBlock(blockName, dataBase.ModelSpace?.entities ?? new List<Entity>(), this, redefine: true, pathName: "").ObjectId;
        }

        /// <summary>Releases the file; a database still used by an open document is left alone.</summary>
        public void Dispose()
        {
            if (OwnerDocument != null && OwnerDocument.IsOpen) return;
            DrawingFile.Release(FileLock);
            FileLock = null;
        }
    }

    public class TransactionManager
    {
        internal readonly List<Transaction> stack = new List<Transaction>();
        internal TransactionManager(Database db) { Database = db; }
        internal Database Database { get; }

        public Transaction StartTransaction() { var t = new Transaction(this); stack.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); openClose.Add(t); return t; }
        /// <summary>The open-close transactions not yet ended.</summary>
        internal readonly List<Transaction> openClose = new List<Transaction>();
        public Transaction TopTransaction => stack.Count == 0 ? null : stack[stack.Count - 1];
        public int NumberOfActiveTransactions => stack.Count;
    }

    /// <summary>Commit keeps the changes (a nested transaction hands them to its parent); Abort, or
    /// Dispose without Commit, puts back every object opened for write through it.</summary>
    public class Transaction : IDisposable
    {
        readonly TransactionManager manager;
        readonly List<Action> undo = new List<Action>();
        readonly HashSet<DBObject> saved = new HashSet<DBObject>();
        /// <summary>Objects it holds open for write, and (an open-close transaction) open for read.</summary>
        internal readonly HashSet<DBObject> writing = new HashSet<DBObject>(), reading = new HashSet<DBObject>();
        bool done;

        internal Transaction(TransactionManager manager) { this.manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            DBObject o = id.obj ?? throw new AcEx(ErrorStatus.NullObjectId);
            if (o.erased && !openErased) throw new AcEx(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) o.OpenForWrite(this);
            else if (this is OpenCloseTransaction) reading.Add(o);
            return o;
        }

        /// <summary>
        /// In this stub the method only checks that an object being added already has a database. A
        /// call with add set to false does nothing here, while in AutoCAD it takes the object back
        /// out of the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.database == null) throw new AcEx(ErrorStatus.NoDatabase, "object was not added to a database");
        }

        internal void Save(DBObject o)
        {
            if (!done && saved.Add(o)) undo.Add(Snapshot.Take(o));
        }

        public void Commit()
        {
            if (done) return;
            done = true;
            manager.openClose.Remove(this);
            // Any transaction on the stack can be committed here, not only the top one as AutoCAD
            // requires. A nested one passes its undo actions, saved objects and write set to the
            // transaction just below it.
            int i = manager.stack.IndexOf(this);
            if (i >= 0) manager.stack.RemoveAt(i);
            if (i > 0)
            {
                Transaction parent = manager.stack[i - 1];
                parent.undo.AddRange(undo);
                parent.saved.UnionWith(saved);
                parent.writing.UnionWith(writing);
            }
        }

        public void Abort()
        {
            if (done) return;
            done = true;
            manager.openClose.Remove(this);
            manager.stack.Remove(this);
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
        }

        public void Dispose() => Abort();
    }

    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    /// <summary>Copies an object's fields (lists are copied) and gives back an action that restores them.</summary>
    static class Snapshot
    {
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type t)
        {
            lock (cache)
            {
                if (cache.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (Type x = t; x != null && x != typeof(RXObject); x = x.BaseType)
                    list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return cache[t] = list.ToArray();
            }
        }

        static object Copy(object v)
        {
            if (!(v is IList list) || !v.GetType().IsGenericType) return v;
            var n = (IList)Activator.CreateInstance(v.GetType());
            foreach (object e in list) n.Add(Copy(e));
            return n;
        }

        internal static Action Take(DBObject o)
        {
            FieldInfo[] fields = Fields(o.GetType());
            object[] values = fields.Select(f => Copy(f.GetValue(o))).ToArray();
            return () =>
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i].GetValue(o) is IList cur && values[i] is IList old && cur.GetType().IsGenericType)
                    {
                        cur.Clear();
                        foreach (object e in old) cur.Add(Copy(e));
                    }
                    else fields[i].SetValue(o, values[i]);
                }
            };
        }
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject obj;
        internal ObjectId(DBObject o) { obj = o; }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => obj == null;
        public bool IsErased => obj != null && obj.erased;
        public bool IsValid => obj != null && obj.database != null;
        public Database Database => obj?.database;
        public RXClass ObjectClass => obj == null ? null : RXObject.GetClass(obj.GetType());

        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);

        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            Transaction top = obj?.database?.TransactionManager.TopTransaction;
            if (top != null) return top.GetObject(this, mode, openErased);
            if (obj == null) throw new AcEx(ErrorStatus.NullObjectId);
            // As in AutoCAD, opening through the id takes the top transaction of the id's drawing.
            throw new AcEx(ErrorStatus.NoActiveTransactions);
        }

        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.obj, b.obj);
        public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.obj, b.obj);
        public bool Equals(ObjectId other) => ReferenceEquals(obj, other.obj);
        public override bool Equals(object o) => o is ObjectId id && Equals(id);
        public override int GetHashCode() => obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        public override string ToString() => "(" + (obj?.handle ?? 0) + ")";
    }

    public class ObjectIdCollection : Collection<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(new List<ObjectId>(ids)) { }
    }

    public struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
    }

    public sealed class IdMapping : IEnumerable<IdPair>, IDisposable
    {
        readonly List<IdPair> pairs = new List<IdPair>();
        public void Add(IdPair pair) => pairs.Add(pair);
        public IdPair this[ObjectId key] => pairs.First(p => p.Key == key);
        public IEnumerator<IdPair> GetEnumerator() => pairs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public abstract class DBObject : RXObject
    {
        internal Database database;
        internal long handle;
        internal bool erased;
        internal DBObject owner;

        public ObjectId ObjectId => database == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId Id => ObjectId;
        public ObjectId OwnerId => owner?.ObjectId ?? ObjectId.Null;
        public Database Database => database;
        public bool IsErased => erased;

        public void Erase() => Erase(true);
        /// <summary>
        /// Only the document lock is checked here. AutoCAD throws eNotOpenForWrite when the object
        /// was not opened for write.
        /// </summary>
        public void Erase(bool erasing) { WillWrite(); erased = erasing; }
        /// <summary>As in AutoCAD, an object already open for write cannot be upgraded.</summary>
        public void UpgradeOpen()
        {
            Transaction top = database?.TransactionManager.TopTransaction;
            if (top == null) { WillWrite(); return; }
            if (database.TransactionManager.stack.Any(t => t.writing.Contains(this))) throw new AcEx(ErrorStatus.WasOpenForWrite);
            OpenForWrite(top);
        }

        public void DowngradeOpen()
        {
            if (database != null) foreach (Transaction t in database.TransactionManager.stack) t.writing.Remove(this);
        }

        /// <summary>As in AutoCAD, a write open fails while an open-close transaction still holds the
        /// object open for read, and for an entity on a locked layer.</summary>
        internal void OpenForWrite(Transaction by)
        {
            if (database == null) return;
            if (database.TransactionManager.openClose.Any(t => t != by && t.reading.Contains(this))) throw new AcEx(ErrorStatus.WasOpenForRead);
            if (this is Entity e && database.layerTable.Find(e.Layer) is LayerTableRecord l && l.IsLocked) throw new AcEx(ErrorStatus.OnLockedLayer, e.Layer);
            database.AssertWritable();
            by.Save(this);
            by.writing.Add(this);
        }

        /// <summary>Objects belong to their database: disposing one does nothing.</summary>
        public override void Dispose() { }

        /// <summary>Checks the document lock and lets the open transaction undo the change.</summary>
        internal void WillWrite()
        {
            if (database == null) return;
            database.AssertWritable();
            database.TransactionManager.TopTransaction?.Save(this);
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();

        internal SymbolTableRecord Find(string name) =>
            records.FirstOrDefault(r => !r.erased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => Find(key) != null;
        public bool Has(ObjectId id) => id.obj is SymbolTableRecord r && records.Contains(r) && !r.erased;
        public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new AcEx(ErrorStatus.KeyNotFound, key);

        /// <summary>
        /// The table need not be open for write in this stub, whereas AutoCAD's Add throws
        /// eNotOpenForWrite on a table opened only for read.
        /// </summary>
        protected ObjectId AddRecord(SymbolTableRecord record)
        {
            if (database == null) throw new AcEx(ErrorStatus.NoDatabase);
            if (record.database != null) throw new AcEx(ErrorStatus.AlreadyInDb);
            if (string.IsNullOrEmpty(record.Name)) throw new AcEx(ErrorStatus.InvalidInput, "record has no name");
            if (Has(record.Name)) throw new AcEx(ErrorStatus.DuplicateRecordName, record.Name);
            WillWrite();
            database.Register(record);
            record.owner = this;
            records.Add(record);
            return record.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => records.Where(r => !r.erased).Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayerTable : SymbolTable
    {
        public ObjectId Add(LayerTableRecord value) => AddRecord(value);
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        /// <summary>Entities on a locked layer cannot be opened for write.</summary>
        public bool IsLocked { get; set; }
    }

    public sealed class BlockTable : SymbolTable
    {
        public ObjectId Add(BlockTableRecord value) => AddRecord(value);
    }

    /// <summary>Model space, paper space, a block definition or an external reference (PathName set).
    /// Enumerating gives the ids of its entities that are not erased.</summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<Entity> entities = new List<Entity>();

        public string PathName { get; set; } = "";
        public bool IsFromExternalReference => !string.IsNullOrEmpty(PathName);
        public bool IsLayout => Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase) || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);

        /// <summary>An entity whose layer was never set goes on the current layer.</summary>
        public ObjectId AppendEntity(Entity entity)
        {
            // The block need not be open for write in this stub, unlike AutoCAD, where
            // AppendEntity on a block opened for read throws eNotOpenForWrite.
            if (database == null) throw new AcEx(ErrorStatus.NoDatabase);
            if (entity.database != null) throw new AcEx(ErrorStatus.AlreadyInDb);
            if (entity.layer == null) entity.layer = (database.Clayer.obj as LayerTableRecord)?.Name ?? "0";
            else if (database.layerTable.Find(entity.layer) is SymbolTableRecord l) entity.layer = l.Name;
            else throw new AcEx(ErrorStatus.KeyNotFound, "layer " + entity.layer);
            WillWrite();
            database.Register(entity);
            entity.owner = this;
            entities.Add(entity);
            return entity.ObjectId;
        }

        internal IEnumerable<Entity> Live => entities.Where(e => !e.erased);
        public IEnumerator<ObjectId> GetEnumerator() => Live.Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal readonly List<KeyValuePair<string, DBObject>> items = new List<KeyValuePair<string, DBObject>>();
        public int Count => items.Count(i => !i.Value.erased);
        public bool Contains(string key) => items.Any(i => !i.Value.erased && string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// A missing or erased key gives ObjectId.Null here, while AutoCAD's GetAt throws
        /// eKeyNotFound.
        /// </summary>
        public ObjectId GetAt(string key) =>
            items.Where(i => !i.Value.erased && string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase)).Select(i => i.Value.ObjectId).FirstOrDefault();
        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            items.Where(i => !i.Value.erased).Select(i => new DBDictionaryEntry(i.Key, i.Value.ObjectId)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MLeaderStyle : DBObject
    {
        public double TextHeight { get; set; } = 2.5;
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
