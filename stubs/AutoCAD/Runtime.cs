// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.Runtime): command attributes, the
// plug-in entry interface, runtime classes and overrule registration. Written from the callers.
namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        NoHistory = 8,
        Session = 0x200000,
    }

    /// <summary>Marks a method as a command the host can run by its global name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName; GlobalName = globalName; Flags = flags;
        }
        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>Names a class that holds commands; when an assembly declares any, the host looks only there.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    /// <summary>Names the class the host initializes when it loads the assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    internal enum ErrorStatus
    {
        OK = 0,
        NotApplicable = 3,
        InvalidInput = 4,
        KeyNotFound = 11,
        DuplicateKey = 12,
        NullObjectId = 13,
        NotOpenForWrite = 17,
        WasErased = 19,
        InvalidIndex = 21,
        FileNotFound = 54,
        NoDatabase = 96,
        NotInDatabase = 98,
        DuplicateRecordName = 100,
        WrongDatabase = 101,
        NoActiveTransactions = 136,
        InvalidDwgVersion = 151,
        WrongObjectType = 158,
        InvalidExtents = 175,
        LockViolation = 182,
        UserBreak = 200,
    }

    /// <summary>The error the stand-in throws (the callers catch System.Exception).</summary>
    internal class Exception : System.Exception
    {
        public Exception() : this(ErrorStatus.OK) { }
        public Exception(ErrorStatus status) : this(status, status.ToString()) { }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Runtime class information for a managed wrapper type.</summary>
    public sealed class RXClass
    {
        private static readonly Dictionary<Type, RXClass> _classes = new();
        private RXClass(Type type) { Type = type; }
        internal Type Type { get; }
        public string Name => "AcDb" + Type.Name;
        public string DxfName => Type.Name.ToUpperInvariant();
        internal static RXClass Get(Type type)
        {
            lock (_classes)
            {
                if (!_classes.TryGetValue(type, out var c)) _classes[type] = c = new RXClass(type);
                return c;
            }
        }
        public override string ToString() => Name;
    }

    public abstract class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing) { }
    }

    public abstract class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.Get(type);
    }

    /// <summary>Registry of overrules by runtime class; the database consults it when it clones objects.</summary>
    public abstract class Overrule : RXObject
    {
        private static readonly List<(RXClass Class, Overrule Rule)> _registered = new();
        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtHead)
        {
            lock (_registered)
            {
                if (addAtHead) _registered.Insert(0, (targetClass, overrule));
                else _registered.Add((targetClass, overrule));
            }
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule)
        {
            lock (_registered) _registered.RemoveAll(r => r.Class == targetClass && r.Rule == overrule);
        }

        /// <summary>The overrules of type T that apply to an object of the given type, in order.</summary>
        internal static List<T> For<T>(object subject) where T : Overrule
        {
            if (!Overruling) return new List<T>();
            lock (_registered)
                return _registered.Where(r => r.Rule is T && r.Class.Type.IsInstanceOfType(subject) && r.Rule.IsApplicable(subject))
                    .Select(r => (T)r.Rule).ToList();
        }

        private string _extensionDictionaryEntryFilter;

        /// <summary>Applies the overrule only to objects whose extension dictionary holds the entry.</summary>
        public void SetExtensionDictionaryEntryFilter(string entryName) => _extensionDictionaryEntryFilter = entryName;

        public virtual bool IsApplicable(RXObject overruledSubject) =>
            _extensionDictionaryEntryFilter == null
            || overruledSubject is DatabaseServices.DBObject o && o.ExtensionDictionary.IsValid && !o.ExtensionDictionary.IsErased
               && ((DatabaseServices.DBDictionary)o.ExtensionDictionary.Slot.Object).Contains(_extensionDictionaryEntryFilter);

        private bool IsApplicable(object subject) => subject is not RXObject rx || IsApplicable(rx);
    }
}
