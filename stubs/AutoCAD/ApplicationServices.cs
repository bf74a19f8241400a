// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.ApplicationServices and .Core): the
// application, its open documents and their locks. The host program opens documents through it.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsSystem;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public enum DocumentLockMode { Write = 2, Read = 16 }

    /// <summary>A document lock; one command runs at a time here, so it guards nothing.</summary>
    public class DocumentLock : IDisposable
    {
        internal DocumentLock(Document doc) { }
        public void Dispose() { }
    }

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    /// <summary>An open drawing: its database, its editor and its lock.</summary>
    public class Document : DisposableWrapper
    {
        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        public bool IsNamedDrawing => !string.IsNullOrEmpty(Database.Filename);
        public bool IsReadOnly => false;
        public bool IsActive => Application.DocumentManager.MdiActiveDocument == this;
        public TransactionManager TransactionManager => Database.TransactionManager;
        public GraphicsManager GraphicsManager { get; } = new();

        public DocumentLock LockDocument() => new(this);
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails) => new(this);

        /// <summary>Command strings sent to the command line; the host program runs them after the current command.</summary>
        public Queue<string> SentStrings { get; } = new();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => SentStrings.Enqueue(command);

        public event CommandEventHandler CommandEnded;

        /// <summary>Raised by the host program when a command it ran has ended.</summary>
        public void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
    }

    /// <summary>The open documents; the active one is MdiActiveDocument.</summary>
    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new();
        private Document _active;
        internal DocumentCollection() { }

        public int Count => _docs.Count;
        public Document CurrentDocument => _active;
        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                _active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
            }
        }


        /// <summary>Opens a document on a new database of the given name and makes it active.</summary>
        public Document Add(string templateFileName) => Adopt(new Database(true, false), NextName());

        public Document Open(string fileName) => Open(fileName, false, null);
        public Document Open(string fileName, bool forReadOnly) => Open(fileName, forReadOnly, null);

        public Document Open(string fileName, bool forReadOnly, string password)
        {
            var db = new Database(false, false);
            db.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, password);
            return Adopt(db, fileName);
        }

        /// <summary>Opens a document on a database the host program built, and makes it active.</summary>
        public Document Adopt(Database database, string name)
        {
            var doc = new Document(database, name);
            _docs.Add(doc);
            MdiActiveDocument = doc;
            return doc;
        }

        private string NextName() => "Drawing" + (_docs.Count + 1) + ".dwg";

        public Document AppContextNewDocument(string templateFileName) => Add(templateFileName);
        public Document AppContextOpenDocument(string fileName) => Open(fileName);

        internal void Remove(Document doc)
        {
            _docs.Remove(doc);
            if (_active == doc) MdiActiveDocument = _docs.LastOrDefault();
        }

        public DocumentLock LockDocument() => new(_active);

        /// <summary>Runs the callback as a command would run (there is no other context here).</summary>
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data) => callback(data);

        public IEnumerator GetEnumerator() => _docs.ToList().GetEnumerator();
    }

    /// <summary>The application: documents, system variables and the idle event.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Windows.Window MainWindow => Core.Application.MainWindow;
        public static object Preferences => Core.Application.Preferences;
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static void DoEvents() => Core.Application.DoEvents();
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> _sysvars = new(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new();
        public static Windows.Window MainWindow { get; } = new();

        /// <summary>The host's preferences object; the stand-in has none to offer.</summary>
        public static object Preferences => null;

        public static void ShowAlertDialog(string message) => Editor.Output.WriteLine("[Alert] " + message);

        /// <summary>A variable set before, or null.</summary>
        public static object GetSystemVariable(string name) => _sysvars.TryGetValue(name, out var v) ? v : null;
        public static void SetSystemVariable(string name, object value) => _sysvars[name] = value;

        public static event EventHandler Idle;

        /// <summary>Raised by the host program when it has nothing else to do.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static void DoEvents() { }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The host's main window: no window here, so its handle is zero.</summary>
    public class Window
    {
        public IntPtr Handle => IntPtr.Zero;
        public bool Visible { get; set; } = true;
        public string Text { get; set; } = string.Empty;
    }
}
