// Stand-in for AutoCAD's .NET API: Autodesk.AutoCAD.ApplicationServices (the application, its open
// documents, document locks and system variables).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object AcadApplication => Interop.AcadApplication.Instance;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
    }

    /// <summary>The open drawings; the active one is the one activated last.</summary>
    public sealed class DocumentCollection : IEnumerable<Document>
    {
        readonly List<Document> docs = new List<Document>();
        int untitled;

        internal DocumentCollection() { }

        public int Count => docs.Count;

        public Document MdiActiveDocument
        {
            get => docs.Count == 0 ? null : docs[docs.Count - 1];
            set { if (value != null && docs.Remove(value)) docs.Add(value); global::AcadHost.Host.DocumentsChanged(); }
        }

        /// <summary>A new drawing from a template (the host's Template/acad.dwt when none is given).
        /// Like AutoCAD, its Database.Filename is the template until it is saved.</summary>
        public Document Add(string templateFileName)
        {
            if (string.IsNullOrEmpty(templateFileName)) templateFileName = Core.Application.HostFolder + "Template" + Path.DirectorySeparatorChar + "acad.dwt";
            var db = new Database(false, false);
            db.Read(templateFileName, FileAccess.Read, FileShare.ReadWrite, keepLock: false);
            return Register(new Document(db, "Drawing" + (++untitled) + ".dwg", named: false));
        }

        public Document Open(string fileName) => Open(fileName, false, null);
        public Document Open(string fileName, bool forReadOnly) => Open(fileName, forReadOnly, null);

        /// <summary>Opens a drawing (a drawing already open is just activated). A writable document
        /// keeps its file open with write access and shares it for reading only.</summary>
        public Document Open(string fileName, bool forReadOnly, string password)
        {
            // The password argument is ignored in this stub, unlike AutoCAD, which uses it to open
            // a password-protected drawing.
            string key = Path.GetFullPath(DrawingFile.Native(fileName));
            var open = docs.FirstOrDefault(d => d.IsNamedDrawing && string.Equals(Path.GetFullPath(DrawingFile.Native(d.Database.Filename)), key, StringComparison.OrdinalIgnoreCase));
            if (open != null) { MdiActiveDocument = open; return open; }
            var db = new Database(false, false);
            if (forReadOnly) db.Read(fileName, FileAccess.Read, FileShare.ReadWrite, keepLock: true);
            else db.Read(fileName, FileAccess.ReadWrite, FileShare.Read, keepLock: true);
            return Register(new Document(db, Path.GetFileName(DrawingFile.Native(fileName)), named: true) { IsReadOnly = forReadOnly });
        }

        Document Register(Document d)
        {
            docs.Add(d);
            global::AcadHost.Host.DocumentsChanged();
            return d;
        }

        internal void Close(Document d)
        {
            if (!docs.Remove(d)) return;
            d.IsOpen = false;
            DrawingFile.Release(d.Database.FileLock);
            d.Database.FileLock = null;
            global::AcadHost.Host.DocumentsChanged();
        }

        public IEnumerator<Document> GetEnumerator() => docs.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Document
    {
        internal int lockCount;

        internal Document(Database db, string name, bool named)
        {
            Database = db; Name = name; IsNamedDrawing = named; IsOpen = true;
            db.OwnerDocument = this;
            Editor = new Editor(this);
            Window = new Windows.Window(null);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public Windows.Window Window { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        public string Name { get; private set; }
        public bool IsNamedDrawing { get; private set; }
        public bool IsReadOnly { get; internal set; }
        internal bool IsOpen { get; set; }

        /// <summary>Lets code outside a command change this drawing until the lock is disposed.</summary>
        public DocumentLock LockDocument() { lockCount++; return new DocumentLock(this); }

        public void CloseAndDiscard() => Application.DocumentManager.Close(this);

        public void CloseAndSave(string fileName)
        {
            SaveAs(fileName);
            CloseAndDiscard();
        }

        /// <summary>Writes the drawing and makes fileName its name (and its open file).</summary>
        internal void SaveAs(string fileName)
        {
            DrawingFile.Write(Database, fileName);
            var oldLock = Database.FileLock;
            var newLock = DrawingFile.Acquire(fileName, FileAccess.ReadWrite, FileShare.Read, Database);
            DrawingFile.Release(oldLock);
            Database.FileLock = newLock;
            Database.Filename = fileName;
            Name = Path.GetFileName(DrawingFile.Native(fileName));
            IsNamedDrawing = true;
            IsReadOnly = false;
            global::AcadHost.Host.DocumentsChanged();
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        Document doc;
        internal DocumentLock(Document doc) { this.doc = doc; }
        public void Dispose() { if (doc != null) { doc.lockCount--; doc = null; } }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>The host program's folder, ending with a path separator.</summary>
        internal static string HostFolder => Path.GetDirectoryName(typeof(Application).Assembly.Location) + Path.DirectorySeparatorChar;

        /// <summary>
        /// Only LOCALROOTPREFIX, CLAYER, DWGNAME and DWGPREFIX are answered in this stub, and any
        /// other name throws eInvalidInput. AutoCAD instead returns the value of each system
        /// variable it has.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            Document doc = DocumentManager.MdiActiveDocument;
            switch ((name ?? "").ToUpperInvariant())
            {
                case "LOCALROOTPREFIX": return HostFolder;
                case "CLAYER": return (doc?.Database.Clayer.obj as LayerTableRecord)?.Name ?? "0";
                case "DWGNAME": return doc?.Name ?? "";
                case "DWGPREFIX": return doc != null && doc.IsNamedDrawing ? Path.GetDirectoryName(Path.GetFullPath(DrawingFile.Native(doc.Database.Filename))) + Path.DirectorySeparatorChar : "";
                default: throw new AcEx(Runtime.ErrorStatus.InvalidInput, "unknown system variable " + name);
            }
        }
    }
}
