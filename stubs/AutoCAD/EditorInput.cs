// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.EditorInput): the command-line editor.
// Prompts are answered from a queue of answers the host program sets (Editor.Answers), and
// messages go to the host's output writer. An empty queue answers Cancel.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Simulates the CAD command line by taking answers one at a time from the static queue through
    /// Next, which echoes the prompt and the answer. The prompt methods turn each answer into a
    /// result: a keyword the options' KeywordCollection.Match recognises, a point, a number (angles
    /// read as degrees and returned in radians), a string, or an entity found by hexadecimal
    /// handle. Selection gathers entities from layout blocks and can narrow them with
    /// SelectionFilter, which evaluates its DXF-code groups recursively. A jig gets exactly one
    /// answer through JigPrompts, and its status decides whether the jig then updates or draws
    /// once.
    /// </summary>
    public enum PromptStatus { None = 5000, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }
    public enum CursorType { NoSpecialCursor = -1, Crosshair = 0, Invisible = 7 }

    [Flags]
    public enum UserInputControls
    {
        Accept3dCoordinates = 0x80, GovernedByOrthoMode = 0x01, GovernedByUCSDetect = 0x1000, NoNegativeResponseAccepted = 0x20, NullResponseAccepted = 0x40000, UseBasePointElevation = 0x4000,
    }

    public class Keyword
    {
        internal Keyword(string global, string local, string display) { GlobalName = global; LocalName = local; DisplayName = display; }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public class KeywordCollection : IEnumerable
    {
        private readonly List<Keyword> _items = new();
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => _items.Add(new Keyword(globalName, localName, displayName));
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) =>
            _items.Add(new Keyword(globalName, localName, displayName) { Visible = visible, Enabled = enabled });
        public void Clear() => _items.Clear();
        public int Count => _items.Count;
        public Keyword this[int index] => _items[index];
        public string Default { get; set; }
        public string GetDisplayString(bool showNoDefault) => _items.Count == 0 ? string.Empty : "[" + string.Join("/", _items.Where(k => k.Visible).Select(k => k.DisplayName)) + "]";
        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        /// <summary>The keyword an answer names: its global or local name, or a unique start of one.</summary>
        internal Keyword Match(string answer)
        {
            if (string.IsNullOrEmpty(answer)) return null;
            var exact = _items.FirstOrDefault(k => k.Enabled && (string.Equals(k.GlobalName, answer, StringComparison.OrdinalIgnoreCase) || string.Equals(k.LocalName, answer, StringComparison.OrdinalIgnoreCase)));
            if (exact != null) return exact;
            var starts = _items.Where(k => k.Enabled && k.LocalName.StartsWith(answer, StringComparison.OrdinalIgnoreCase)).ToList();
            return starts.Count == 1 ? starts[0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message ?? string.Empty; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool IsReadOnly => false;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            var locals = Regex.Match(messageAndKeywords, @"\[(.*)\]").Groups[1].Value.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var globals = globalKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < globals.Length; i++) Keywords.Add(globals[i], i < locals.Length ? locals[i] : globals[i]);
        }
        internal string Display => Message + (AppendKeywordsToMessage && Keywords.Count > 0 ? " " + Keywords.GetDisplayString(true) : string.Empty);
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(null) => SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public class PromptAngleOptions : PromptOptions
    {
        public PromptAngleOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = string.Empty;
        public bool UseDefaultValue { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(null) => SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public PromptIntegerOptions(string messageAndKeywords, string globalKeywords) : base(null) => SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public PromptDoubleOptions(string messageAndKeywords, string globalKeywords) : base(null) => SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        public double DefaultValue { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type type, bool exact)> _allowed = new();
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public string RejectMessage { get; private set; } = string.Empty;
        public void SetRejectMessage(string message) => RejectMessage = message;
        /// <summary>
        /// AutoCAD throws when AddAllowedClass is called before SetRejectMessage, while this stub
        /// accepts the calls in any order.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add((type, exactMatch));
        internal bool Allows(DBObject obj) => _allowed.Count == 0 || _allowed.Any(a => a.exact ? obj.GetType() == a.type : a.type.IsInstanceOfType(obj));
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = string.Empty;
        public bool SingleOnly { get; set; }
        public KeywordCollection Keywords { get; } = new();
        public event SelectionTextInputEventHandler KeywordInput;
        internal void RaiseKeywordInput(Editor editor, string input) => KeywordInput?.Invoke(editor, new SelectionTextInputEventArgs(input));
    }

    public class SelectionTextInputEventArgs : EventArgs
    {
        internal SelectionTextInputEventArgs(string input) { Input = input; }
        public string Input { get; }
    }

    public delegate void SelectionTextInputEventHandler(object sender, SelectionTextInputEventArgs e);

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult ?? string.Empty; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value, string s = null) : base(status, s) { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value, string s = null) : base(status, s) { Value = value; }
        public double Value { get; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value, string s = null) : base(status, s) { Value = value; }
        public int Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id, Point3d picked, string s = null) : base(status, s) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public enum SelectionMethod { NonGraphical = 0, Window = 3, Unavailable = -1 }

    public class SelectedObject
    {
        /// <summary>
        /// The gsMarker argument is dropped, so an object selected here carries no graphics-system
        /// marker, unlike AutoCAD's SelectedObject.
        /// </summary>
        public SelectedObject(ObjectId id, SelectionMethod method, IntPtr gsMarker) { ObjectId = id; SelectionMethod = method; }
        public ObjectId ObjectId { get; }
        public SelectionMethod SelectionMethod { get; }
    }

    public class SelectionSet : IEnumerable
    {
        private readonly List<SelectedObject> _items;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _items = ids.Select(i => new SelectedObject(i, SelectionMethod.NonGraphical, IntPtr.Zero)).ToList(); }
        public int Count => _items.Count;
        public SelectedObject this[int index] => _items[index];
        public ObjectId[] GetObjectIds() => _items.Select(i => i.ObjectId).ToArray();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>A selection filter of DXF codes: 0 type names, 8 layers, 2 block names, 1001 XData applications, -4 and/or groups.</summary>
    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Values = value ?? Array.Empty<TypedValue>(); }
        internal TypedValue[] Values { get; }

        /// <summary>Evaluates values from index i up to the closing operator (or the end) as one group.</summary>
        private static bool Group(Entity e, TypedValue[] values, ref int i, string closer)
        {
            var results = new List<bool>();
            while (i < values.Length)
            {
                var tv = values[i++];
                if (tv.TypeCode == (short)DxfCode.Operator)
                {
                    var s = (tv.Value as string ?? string.Empty).ToLowerInvariant();
                    if (s == closer) break;
                    if (s.StartsWith("<")) { results.Add(Group(e, values, ref i, s.Substring(1) + ">")); continue; }
                }
                results.Add(One(e, tv));
            }
            return closer switch
            {
                "or>" => results.Any(r => r),
                "not>" => !results.All(r => r),
                "xor>" => results.Count(r => r) == 1,
                _ => results.All(r => r),
            };
        }

        private static bool One(Entity e, TypedValue tv)
        {
            var s = tv.Value?.ToString() ?? string.Empty;
            switch (tv.TypeCode)
            {
                case 0: return Wild(DxfName(e), s);
                case 8: return Wild(e.Layer, s);
                case 2: return e is BlockReference br && Wild(br.Name, s);
                case 1001: return e.GetXDataForApplication(s) != null;
                case 62: return e.ColorIndex == Convert.ToInt32(tv.Value);
                // Any DXF code not handled above matches every entity in this stub, so a filter
                // entry such as group code 40 removes nothing, where AutoCAD would test the
                // entity's value.
                default: return true;
            }
        }

        internal static string DxfName(Entity e) => e switch
        {
            Table => "ACAD_TABLE", BlockReference => "INSERT", Polyline => "LWPOLYLINE", DBText and not AttributeDefinition and not AttributeReference => "TEXT",
            AttributeDefinition => "ATTDEF", AttributeReference => "ATTRIB", MText => "MTEXT", DBPoint => "POINT",
            _ => e.GetType().Name.ToUpperInvariant(),
        };

        private static bool Wild(string value, string pattern) =>
            pattern.Split(',').Any(p => Regex.IsMatch(value ?? string.Empty, "^" + Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));

        internal IEnumerable<Entity> Apply(IEnumerable<Entity> entities)
        {
            foreach (var e in entities)
            {
                int i = 0;
                if (Group(e, Values, ref i, "and>")) yield return e;
            }
        }
    }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        protected Entity Entity { get; }
        public Entity GetEntity() => Entity;
        protected abstract bool Update();
        internal bool RunUpdate() => Update();
    }

    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(WorldDraw draw);
        internal bool RunWorldDraw(WorldDraw draw) => WorldDraw(draw);
    }

    public abstract class JigPromptOptions
    {
        protected JigPromptOptions(string message) { Message = message ?? string.Empty; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new();
        public UserInputControls UserInputControls { get; set; }
        public CursorType Cursor { get; set; }
        public bool AppendKeywordsToMessage { get; set; } = true;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            foreach (var g in globalKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(g);
        }
    }

    public class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions() : base(null) { }
        public JigPromptPointOptions(string message) : base(message) { }
        public JigPromptPointOptions(string messageAndKeywords, string globalKeywords) : base(null) => SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class JigPromptAngleOptions : JigPromptOptions
    {
        public JigPromptAngleOptions() : base(null) { }
        public JigPromptAngleOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public double DefaultValue { get; set; }
    }

    /// <summary>What a jig's sampler acquires; each call takes the next answer from the editor's queue.</summary>
    public class JigPrompts
    {
        private readonly Editor _editor;
        internal JigPrompts(Editor editor) { _editor = editor; }
        internal PromptStatus Last { get; private set; } = PromptStatus.OK;
        internal string LastString { get; private set; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            var r = _editor.PointAnswer(options.Message, options.Keywords, options.UseBasePoint ? options.BasePoint : null,
                (options.UserInputControls & UserInputControls.NullResponseAccepted) != 0);
            Last = r.Status; LastString = r.StringResult;
            return r;
        }

        public PromptPointResult AcquirePoint(string message) => AcquirePoint(new JigPromptPointOptions(message));

        public PromptDoubleResult AcquireAngle(JigPromptAngleOptions options)
        {
            var r = _editor.NumberAnswer(options.Message, options.Keywords, false, options.DefaultValue, isAngle: true);
            Last = r.Status; LastString = r.StringResult;
            return r;
        }
    }

    public class PointMonitorEventArgs : EventArgs
    {
        internal PointMonitorEventArgs(InputPointContext context) { Context = context; }
        public InputPointContext Context { get; }
    }

    public class InputPointContext
    {
        internal InputPointContext(Point3d point) { ComputedPoint = RawPoint = point; }
        public Point3d ComputedPoint { get; }
        public Point3d RawPoint { get; }
    }

    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    /// <summary>The command line of one document.</summary>
    public class Editor
    {
        private readonly Document _document;
        private ObjectId[] _implied = Array.Empty<ObjectId>();
        private ViewTableRecord _view = new() { Height = 100, Width = 100 };

        internal Editor(Document document) { _document = document; }

        /// <summary>Answers the host program gives to the prompts, in order (points as "x,y[,z]", entities as handles).</summary>
        public static Queue<string> Answers { get; } = new();

        /// <summary>Where the editor's messages and prompts are written (the host's console by default).</summary>
        public static TextWriter Output { get; set; } = Console.Out;

        public Document Document => _document;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        /// <summary>
        /// Raised once for each point answer that parses, in PointAnswer, rather than continually
        /// as the cursor moves, as in AutoCAD.
        /// </summary>
        public event PointMonitorEventHandler PointMonitor;

        public void WriteMessage(string message) => Output.Write(message);
        public void WriteMessage(string message, params object[] parameter) => Output.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));

        /// <summary>
        /// An empty body: nothing is regenerated, unlike AutoCAD's Regen, which regenerates the
        /// drawing.
        /// </summary>
        public void Regen() { }
        public ViewTableRecord GetCurrentView() => (ViewTableRecord)_view.Clone();
        public void SetCurrentView(ViewTableRecord value) => _view = (ViewTableRecord)value.Clone();

        public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = selectedObjects?.ToArray() ?? Array.Empty<ObjectId>();
        public void SetImpliedSelection(SelectionSet selectionSet) => _implied = selectionSet?.GetObjectIds() ?? Array.Empty<ObjectId>();

        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(i => i.IsValid && !i.IsErased).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        private IEnumerable<Entity> AllEntities()
        {
            var db = _document.Database;
            var bt = (BlockTable)db.BlockTableId.Slot.Object;
            return bt.Records.Cast<BlockTableRecord>().Where(b => b.IsLayout).SelectMany(b => b.Entities());
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);

        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ents = filter == null ? AllEntities() : filter.Apply(AllEntities());
            var ids = ents.Select(e => e.ObjectId).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        /// <summary>Answer "all", or the entities' handles separated by spaces or commas.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var a = Next(options.MessageForAdding.Length > 0 ? options.MessageForAdding : "Select objects:");
            // A keyword answer goes to the options' handler, then selection goes on with the next answer.
            for (var k = options.Keywords.Match(a); a != null && k != null; k = options.Keywords.Match(a))
            {
                options.RaiseKeywordInput(this, k.GlobalName);
                a = Next(options.MessageForAdding);
            }
            if (a == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            IEnumerable<Entity> ents = a.Trim().Equals("all", StringComparison.OrdinalIgnoreCase)
                ? AllEntities()
                : a.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(h => ByHandle(h)).Where(i => i.IsValid).Select(i => i.Slot.Object).OfType<Entity>();
            if (filter != null) ents = filter.Apply(ents);
            var ids = ents.Select(e => e.ObjectId).ToArray();
            if (options.SingleOnly) ids = ids.Take(1).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        private ObjectId ByHandle(string text)
        {
            text = text.TrimStart('#');
            return long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) && _document.Database.TryGetObjectId(new Handle(h), out var id) ? id : ObjectId.Null;
        }

        /// <summary>Takes the next answer, echoing the prompt and the answer; null when there is none.</summary>
        internal string Next(string prompt)
        {
            Output.Write(prompt);
            if (Answers.Count == 0) { Output.WriteLine(" *Cancel*"); return null; }
            var a = Answers.Dequeue();
            Output.WriteLine((prompt.EndsWith(" ") ? "" : " ") + a);
            return a;
        }

        internal PromptPointResult PointAnswer(string prompt, KeywordCollection keywords, Point3d? basePoint, bool allowNone)
        {
            var a = Next(prompt);
            if (a == null) return new PromptPointResult(PromptStatus.Cancel, default);
            if (a.Length == 0) return new PromptPointResult(allowNone ? PromptStatus.None : PromptStatus.Error, default);
            var k = keywords.Match(a);
            if (k != null) return new PromptPointResult(PromptStatus.Keyword, default, k.GlobalName);
            var relative = a.StartsWith("@");
            var parts = a.TrimStart('@').Split(',').Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
            // A malformed point answer returns Error carrying the answer text here, whereas
            // AutoCAD's editor reports the bad input and prompts again rather than returning.
            if (parts.Length < 2 || parts.Length > 3 || parts.Any(double.IsNaN)) return new PromptPointResult(PromptStatus.Error, default, a);
            var p = new Point3d(parts[0], parts[1], parts.Length > 2 ? parts[2] : 0);
            if (relative && basePoint.HasValue) p = basePoint.Value + p.GetAsVector();
            PointMonitor?.Invoke(this, new PointMonitorEventArgs(new InputPointContext(p)));
            return new PromptPointResult(PromptStatus.OK, p);
        }

        internal PromptDoubleResult NumberAnswer(string prompt, KeywordCollection keywords, bool allowNone, double defaultValue, bool useDefault = false, bool isAngle = false)
        {
            var a = Next(prompt);
            if (a == null) return new PromptDoubleResult(PromptStatus.Cancel, 0);
            if (a.Length == 0)
                return useDefault ? new PromptDoubleResult(PromptStatus.OK, defaultValue) : new PromptDoubleResult(allowNone ? PromptStatus.None : PromptStatus.Error, 0);
            var k = keywords.Match(a);
            if (k != null) return new PromptDoubleResult(PromptStatus.Keyword, 0, k.GlobalName);
            if (!double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return new PromptDoubleResult(PromptStatus.Error, 0, a);
            return new PromptDoubleResult(PromptStatus.OK, isAngle ? v * Math.PI / 180 : v);
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options) =>
            PointAnswer(options.Display, options.Keywords, options.UseBasePoint ? options.BasePoint : null, options.AllowNone);

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions options)
        {
            var a = Next(options.Display);
            if (a == null) return new PromptResult(PromptStatus.Cancel, null);
            if (a.Length == 0 && options.UseDefaultValue) a = options.DefaultValue;
            if (!options.AllowSpaces) a = a.Split(' ')[0];
            return new PromptResult(PromptStatus.OK, a);
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var o = new PromptKeywordOptions(message);
            foreach (var k in globalKeywords) o.Keywords.Add(k);
            return GetKeywords(o);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            var a = Next(options.Display);
            if (a == null) return new PromptResult(PromptStatus.Cancel, null);
            if (a.Length == 0)
            {
                if (!string.IsNullOrEmpty(options.Keywords.Default)) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                return new PromptResult(options.AllowNone ? PromptStatus.None : PromptStatus.Error, null);
            }
            var k = options.Keywords.Match(a);
            if (k != null) return new PromptResult(PromptStatus.OK, k.GlobalName);
            // An answer that names no keyword returns Error here, while AutoCAD reports an invalid
            // keyword and asks again unless arbitrary input is allowed.
            return options.AllowArbitraryInput ? new PromptResult(PromptStatus.OK, a) : new PromptResult(PromptStatus.Error, a);
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            var r = NumberAnswer(options.Display, options.Keywords, options.AllowNone, options.DefaultValue, options.UseDefaultValue);
            if (r.Status != PromptStatus.OK) return new PromptIntegerResult(r.Status, 0, r.StringResult);
            // A fractional or out-of-range answer returns Error in this stub, while AutoCAD
            // rejects it on the command line and prompts again.
            if (r.Value != Math.Floor(r.Value)) return new PromptIntegerResult(PromptStatus.Error, 0);
            var v = (int)r.Value;
            if ((!options.AllowZero && v == 0) || (!options.AllowNegative && v < 0) || v < options.LowerLimit || v > options.UpperLimit)
                return new PromptIntegerResult(PromptStatus.Error, v);
            return new PromptIntegerResult(PromptStatus.OK, v);
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            var r = NumberAnswer(options.Display, options.Keywords, options.AllowNone, options.DefaultValue, options.UseDefaultValue);
            if (r.Status == PromptStatus.OK && ((!options.AllowZero && r.Value == 0) || (!options.AllowNegative && r.Value < 0)))
                return new PromptDoubleResult(PromptStatus.Error, r.Value);
            return r;
        }

        public PromptDoubleResult GetAngle(string message) => GetAngle(new PromptAngleOptions(message));
        public PromptDoubleResult GetAngle(PromptAngleOptions options) =>
            NumberAnswer(options.Display, options.Keywords, options.AllowNone, options.DefaultValue, options.UseDefaultValue, isAngle: true);

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        /// <summary>Answer an entity's handle, optionally followed by "@x,y" for the picked point.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            var a = Next(options.Display);
            if (a == null) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, default);
            if (a.Length == 0) return new PromptEntityResult(options.AllowNone ? PromptStatus.None : PromptStatus.Error, ObjectId.Null, default);
            var k = options.Keywords.Match(a);
            if (k != null) return new PromptEntityResult(PromptStatus.Keyword, ObjectId.Null, default, k.GlobalName);
            var parts = a.Split('@');
            var id = ByHandle(parts[0].Trim());
            if (!id.IsValid || id.IsErased || id.Slot.Object is not Entity e) return new PromptEntityResult(PromptStatus.Error, ObjectId.Null, default);
            if (!options.Allows(e)) { if (options.RejectMessage.Length > 0) Output.WriteLine(options.RejectMessage); return new PromptEntityResult(PromptStatus.Error, ObjectId.Null, default); }
            var picked = parts.Length > 1 ? PointAnswerParse(parts[1]) : (e.TryGetExtents(out var x) ? x.MinPoint + (x.MaxPoint - x.MinPoint) / 2 : Point3d.Origin);
            return new PromptEntityResult(PromptStatus.OK, id, picked);
        }

        private static Point3d PointAnswerParse(string s)
        {
            var d = s.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(d[0], d[1], d.Length > 2 ? d[2] : 0);
        }

        /// <summary>Runs a jig for one answer (the user's click): the sampler takes it, then the jig updates or draws once.</summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            var s = jig.RunSampler(prompts);
            if (prompts.Last != PromptStatus.OK) return new PromptResult(prompts.Last, prompts.LastString);
            if (s == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel, null);
            if (jig is EntityJig ej) ej.RunUpdate();
            else if (jig is DrawJig dj) dj.RunWorldDraw(new WorldDraw());
            return new PromptResult(PromptStatus.OK, null);
        }

        /// <summary>
        /// Only writes the arguments to Output and runs no command, unlike AutoCAD's
        /// Editor.Command, which executes them.
        /// </summary>
        public void Command(params object[] parameter) => Output.WriteLine("Command: " + string.Join(" ", parameter));
    }
}
