// Stand-in for AutoCAD's .NET API: Autodesk.AutoCAD.Runtime (extension entry point, command and
// LISP attributes, RX classes, AutoCAD's exception type).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoMultiple = 16,
        NoTileMode = 32, NoPaperSpace = 64, NoOem = 256, Undefined = 512, InProgress = 1024, Defun = 2048,
        NoInternalLock = 0x4000, DocReadLock = 0x80000, DocExclusiveLock = 0x100000, Session = 0x200000,
        Interruptible = 0x400000, NoHistory = 0x800000, NoUndoMarker = 0x1000000, NoBlockEditor = 0x2000000,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName; GlobalName = globalName; LocalizedNameId = localizedNameId; Flags = flags;
        }
        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) : this(globalName, null) { }
        public LispFunctionAttribute(string globalName, string localizedNameId) { GlobalName = globalName; LocalizedNameId = localizedNameId; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
    }

    public enum LispDataType
    {
        None = 5000, Double = 5001, Point2d = 5002, Int16 = 5003, Angle = 5004, Text = 5005, ObjectId = 5006,
        SelectionSet = 5007, Orientation = 5008, Point3d = 5009, Int32 = 5010, Void = 5014, ListBegin = 5016,
        ListEnd = 5017, DottedPair = 5018, Nil = 5019, T_atom = 5021,
    }

    /// <summary>Base of the database objects; GetClass hands out one RXClass per type.</summary>
    public abstract class RXObject : IDisposable
    {
        static readonly Dictionary<Type, RXClass> classes = new Dictionary<Type, RXClass>();

        public static RXClass GetClass(Type type)
        {
            lock (classes)
            {
                if (!classes.TryGetValue(type, out RXClass c)) classes[type] = c = new RXClass(type);
                return c;
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, while AutoCAD's wrapper releases the underlying
        /// native object.
        /// </summary>
        public virtual void Dispose() { }
    }

    public sealed class RXClass
    {
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["DBText"] = new[] { "AcDbText", "TEXT" }, ["Polyline"] = new[] { "AcDbPolyline", "LWPOLYLINE" },
            ["MLeader"] = new[] { "AcDbMLeader", "MULTILEADER" }, ["MText"] = new[] { "AcDbMText", "MTEXT" },
            ["BlockReference"] = new[] { "AcDbBlockReference", "INSERT" },
        };
        readonly Type type;

        internal RXClass(Type type)
        {
            this.type = type;
            // For types not in the table, both names are formed from the .NET type name, which can
            // differ from AutoCAD's registered names: DBPoint would give AcDbDBPoint and DBPOINT
            // here, where AutoCAD uses AcDbPoint and POINT.
            string[] names = known.TryGetValue(type.Name, out var n) ? n : new[] { "AcDb" + type.Name, type.Name.ToUpperInvariant() };
            Name = names[0]; DxfName = names[1];
        }

        public string Name { get; }
        public string DxfName { get; }
        public bool IsDerivedFrom(RXClass other) => other != null && other.type.IsAssignableFrom(type);
        public override string ToString() => Name;
    }

    public enum ErrorStatus
    {
        OK = 0, NotApplicable = 3, InvalidInput = 4, InvalidIndex = 5, KeyNotFound = 23, DuplicateRecordName = 24,
        NullObjectId = 67, WasErased = 84, NoDatabase = 86, AlreadyInDb = 88, FileAccessErr = 114,
        FileSharingViolation = 119, FileNotFound = 111, BadDwgHeader = 138, LockViolation = 413,
        WasOpenForRead = 80, WasOpenForWrite = 81, OnLockedLayer = 143, NoActiveTransactions = 367,
    }

    /// <summary>AutoCAD's own exception; Message is the status name, such as "eFileNotFound".</summary>
    public class Exception : System.Exception
    {
        public Exception() : this(ErrorStatus.NotApplicable) { }
        public Exception(ErrorStatus status) : base("e" + status) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base("e" + status + ": " + message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }
}
