// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.DatabaseServices): the drawing database,
// transactions and the base object class, all in memory. No drawing file format.
using System.Collections;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Database : DisposableWrapper
    {
        private readonly Dictionary<long, ObjectSlot> _byHandle = new();
        private long _nextHandle = 0x20;

        public Database() : this(true, false) { }

        /// <summary>The drawing's identity, kept for the life of the database.</summary>
        public string FingerprintGuid { get; set; } = Guid.NewGuid().ToString("B");

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefaultDrawing();
        }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; private set; } = string.Empty;
        public string OriginalFileName => Filename;
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId LayoutDictionaryId { get; private set; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }
        internal ObjectId Textstyle { get; private set; }
        /// <summary>
        /// These are recomputed from model space on each read, so they follow every change, while
        /// the host keeps stored values that can lag until the extents are updated.
        /// </summary>
        public Point3d Extmin => ModelExtents().MinPoint;
        public Point3d Extmax => ModelExtents().MaxPoint;
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfoBuilder().ToDatabaseSummaryInfo();
        public double Dimscale { get; set; } = 1;
        public Colors.Color Cecolor { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByLayer, 256);
        public AnnotationScale Cannoscale { get; set; } = new() { Name = "1:1", PaperUnits = 1, DrawingUnits = 1 };
        public event DatabaseIOEventHandler BeginSave;


        private void BuildDefaultDrawing()
        {
            var bt = new BlockTable(); BlockTableId = AddOwned(bt, ObjectId.Null);
            var lt = new LayerTable(); LayerTableId = AddOwned(lt, ObjectId.Null);
            var ra = new RegAppTable(); RegAppTableId = AddOwned(ra, ObjectId.Null);
            var ts = new TextStyleTable(); TextStyleTableId = AddOwned(ts, ObjectId.Null);
            var lty = new LinetypeTable(); LinetypeTableId = AddOwned(lty, ObjectId.Null);
            var nod = new DBDictionary(); NamedObjectsDictionaryId = AddOwned(nod, ObjectId.Null);

            Clayer = lt.Add(new LayerTableRecord { Name = "0" });
            ra.Add(new RegAppTableRecord { Name = "ACAD" });
            Textstyle = ts.Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" }) lty.Add(new LinetypeTableRecord { Name = name });

            var layouts = new DBDictionary();
            LayoutDictionaryId = nod.SetAt("ACAD_LAYOUT", layouts);
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            var msId = bt.Add(ms);
            var ps = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            bt.Add(ps);
            var model = new Layout { LayoutName = "Model", TabOrder = 0, ModelType = true };
            ms.LayoutId = layouts.SetAt("Model", model);
            model.BlockTableRecordId = msId;
            var layout1 = new Layout { LayoutName = "Layout1", TabOrder = 1 };
            ps.LayoutId = layouts.SetAt("Layout1", layout1);
            layout1.BlockTableRecordId = ps.ObjectId;
            CurrentSpaceId = msId;
        }

        /// <summary>Gives a new object an id and handle in this database.</summary>
        internal ObjectId AddOwned(DBObject obj, ObjectId ownerId)
        {
            if (obj.ObjectId.IsValid && obj.Database == this) { obj.OwnerId = ownerId; return obj.ObjectId; }
            var slot = new ObjectSlot { Database = this, Handle = new Handle(_nextHandle++), Object = obj };
            _byHandle[slot.Handle.Value] = slot;
            obj.Slot = slot;
            obj.OwnerId = ownerId;
            obj.OnAddedToDatabase();
            return obj.ObjectId;
        }

        /// <summary>Takes a new object out again (its transaction was aborted).</summary>
        internal void RemoveNew(DBObject obj)
        {
            if (obj.Slot == null) return;
            obj.Slot.Removed = true;
            _byHandle.Remove(obj.Slot.Handle.Value);
        }


        internal DBObject Open(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (id.Database != this || !id.IsValid) throw new Runtime.Exception(ErrorStatus.WrongDatabase);
            var obj = id.Slot.Object;
            if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) obj.IsWriteEnabled = true;
            return obj;
        }

        /// <summary>
        /// createIfNotFound and identifier are ignored, so an unknown handle always throws
        /// KeyNotFound, where the host can hand back a new id for the handle when asked to create
        /// one.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (_byHandle.TryGetValue(objHandle.Value, out var slot)) return new ObjectId(slot);
            throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Unknown handle " + objHandle);
        }

        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = _byHandle.TryGetValue(objHandle.Value, out var slot) ? new ObjectId(slot) : ObjectId.Null;
            return !id.IsNull;
        }

        internal IEnumerable<DBObject> AllObjects => _byHandle.Values.Select(s => s.Object);

        internal BlockTableRecord ModelSpaceRecord =>
            (BlockTableRecord)((BlockTable)BlockTableId.Slot.Object)[BlockTableRecord.ModelSpace].Slot.Object;

        private Extents3d ModelExtents()
        {
            var e = new Extents3d(); var any = false;
            foreach (var ent in ModelSpaceRecord.Entities())
                if (ent.TryGetExtents(out var x)) { e.AddExtents(x); any = true; }
            return any ? e : new Extents3d(new Point3d(1e20, 1e20, 1e20), new Point3d(-1e20, -1e20, -1e20));
        }

        /// <summary>The stand-in has no drawing format: reading names the drawing and starts it empty.</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            if (BlockTableId.IsNull) BuildDefaultDrawing();
            Filename = fileName;
        }

        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password) =>
            ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, allowCPConversion, password);

        /// <summary>No drawing format: saving records the name and leaves an empty marker file.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            BeginSave?.Invoke(this, new DatabaseIOEventArgs(fileName));
            File.WriteAllBytes(fileName, Array.Empty<byte>());
            Filename = fileName;
        }

        /// <summary>No DXF writer either: the file is left empty, as for SaveAs.</summary>
        public void DxfOut(string fileName, int precision, DwgVersion dwgVersion) => SaveAs(fileName, dwgVersion);

        /// <summary>No DXF reader either: reading names the drawing and starts it empty, as ReadDwgFile.</summary>
        public void DxfIn(string fileName, string logFilename) => ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, null);

        /// <summary>A new database holding a copy of the block's entities in its model space.</summary>
        public Database Wblock(ObjectId blockId)
        {
            var target = new Database(true, true);
            var src = (BlockTableRecord)blockId.Slot.Object;
            var ms = target.ModelSpaceRecord;
            foreach (var e in src.Entities()) ms.AppendEntity((Entity)e.Clone());
            return target;
        }

        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security) => SaveAs(fileName, version);

        /// <summary>Defines (or redefines) the named block in this drawing from the source drawing's model space.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var table = (BlockTable)BlockTableId.Slot.Object;
            BlockTableRecord block;
            if (table.Has(blockName)) { block = (BlockTableRecord)table[blockName].Slot.Object; foreach (var e in block.Entities().ToList()) e.Erase(); }
            else { block = new BlockTableRecord { Name = blockName }; table.Add(block); }
            // Only entities are copied. Layers, text styles and other records they name are not
            // brought across as the host's deep clone would bring them, so a copied entity may
            // name a layer this drawing lacks. preserveSourceDatabase is ignored.
            foreach (var e in dataBase.ModelSpaceRecord.Entities()) block.AppendEntity((Entity)e.Clone());
            return block.ObjectId;
        }

        /// <summary>Copies objects (and what they own) under a new owner, recording the pairs.</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            // deferXlation is ignored and no id translation follows, so a copy keeps the original
            // ids in its fields, where the host repoints them through the mapping.
            var owner = id.Slot.Object;
            foreach (ObjectId src in identifiers)
            {
                var obj = src.Slot.Object;
                var overrules = Overrule.For<ObjectOverrule>(obj);
                var clone = overrules.Count > 0
                    ? overrules[0].DeepClone(obj, owner, mapping, true)
                    : ObjectOverrule.CloneInto(obj, owner, mapping, true);
                _ = clone;
            }
        }

        /// <summary>Keeps in the collection only the ids nothing else refers to (all of them here).</summary>
        public void Purge(ObjectIdCollection ids)
        {
            foreach (var id in ids.ToList())
                if (!id.IsValid || IsReferenced(id)) ids.Remove(id);
        }

        /// <summary>
        /// Only these uses count as references here: block references, layouts, the current layer
        /// and layer 0, text styles in use and XData applications. A linetype record, for example,
        /// always comes out unreferenced, and layer names compare case-sensitively, unlike the
        /// host's case-insensitive symbol names.
        /// </summary>
        private bool IsReferenced(ObjectId id)
        {
            var target = id.Slot.Object;
            foreach (var o in AllObjects)
            {
                if (o.IsErased) continue;
                switch (target)
                {
                    case BlockTableRecord btr when o is BlockReference br && br.BlockTableRecord == id: return true;
                    case BlockTableRecord btr2 when btr2.IsLayout: return true;
                    case LayerTableRecord ltr when ltr.Name == "0" || o is Entity e && e.Layer == ltr.Name: return true;
                    case LayerTableRecord ltr2 when Clayer == id: return true;
                    case TextStyleTableRecord tsr when Textstyle == id || o is DBText t && t.TextStyleId == id || o is MText m && m.TextStyleId == id: return true;
                    case RegAppTableRecord rap when o.XDataApps.Contains(rap.Name, StringComparer.OrdinalIgnoreCase) || rap.Name == "ACAD": return true;
                }
            }
            return false;
        }

        protected override void Dispose(bool disposing) { }
    }

    public enum FileOpenMode { OpenForReadAndAllShare = 3 }

    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public class DatabaseIOEventArgs : EventArgs
    {
        public DatabaseIOEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public abstract class ObjectContext : RXObject
    {
        public string Name { get; set; } = string.Empty;
    }

    public class AnnotationScale : ObjectContext
    {
        public double PaperUnits { get; set; } = 1;
        public double DrawingUnits { get; set; } = 1;
        public double Scale => DrawingUnits == 0 ? 0 : PaperUnits / DrawingUnits;
    }


    public class TransactionManager : RXObject
    {
        private readonly Stack<Transaction> _stack = new();
        internal TransactionManager(Database db) { Database = db; }
        internal Database Database { get; }
        public Transaction TopTransaction => _stack.Count > 0 ? _stack.Peek() : null;
        public Transaction StartTransaction() { var t = new Transaction(this); _stack.Push(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(this);
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) =>
            (TopTransaction ?? throw new Runtime.Exception(ErrorStatus.NoActiveTransactions)).GetObject(id, mode, openErased, forceOpenOnLockedLayer);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) =>
            (TopTransaction ?? throw new Runtime.Exception(ErrorStatus.NoActiveTransactions)).AddNewlyCreatedDBObject(obj, add);

        internal void End(Transaction t)
        {
            if (_stack.Count > 0 && _stack.Peek() == t) _stack.Pop();
        }

        internal Transaction Parent(Transaction t) => _stack.SkipWhile(x => x != t).Skip(1).FirstOrDefault();
    }

    /// <summary>
    /// Opens objects, takes in new ones, and on Abort (or Dispose without Commit) puts every object it
    /// opened for write back as it was and takes its new objects out of the database again.
    /// </summary>
    public class Transaction : DisposableWrapper
    {
        private readonly Dictionary<DBObject, Dictionary<FieldInfo, object>> _undo = new();
        private readonly List<DBObject> _added = new();
        private readonly HashSet<DBObject> _opened = new();
        private bool _done;

        internal Transaction(TransactionManager manager) { TransactionManager = manager; }
        public TransactionManager TransactionManager { get; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        /// <summary>
        /// forceOpenOnLockedLayer is ignored and layers have no lock here, so opening for write
        /// never fails with eOnLockedLayer as it can in the host.
        /// </summary>
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var obj = id.Database.Open(id, mode, openErased);
            _opened.Add(obj);
            obj.OpenedBy = this;
            if (mode == OpenMode.ForWrite) RecordForUndo(obj);
            return obj;
        }

        internal void RecordForUndo(DBObject obj)
        {
            if (!_undo.ContainsKey(obj) && !_added.Contains(obj)) _undo[obj] = ObjectState.Take(obj);
        }

        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) { _added.Add(obj); _opened.Add(obj); obj.OpenedBy = this; obj.IsWriteEnabled = true; }
            else _added.Remove(obj);
        }

        public virtual void Commit()
        {
            if (_done) return;
            _done = true;
            var parent = TransactionManager.Parent(this);
            if (parent != null)
            {
                // An inner commit is final only when the outer transaction commits too.
                foreach (var kv in _undo) if (!parent._undo.ContainsKey(kv.Key) && !parent._added.Contains(kv.Key)) parent._undo[kv.Key] = kv.Value;
                parent._added.AddRange(_added);
                foreach (var o in _opened) { parent._opened.Add(o); o.OpenedBy = parent; }
            }
            else Close();
            TransactionManager.End(this);
        }

        public virtual void Abort()
        {
            if (_done) return;
            _done = true;
            foreach (var kv in _undo) ObjectState.Restore(kv.Key, kv.Value);
            foreach (var o in _added) o.Database?.RemoveNew(o);
            Close();
            TransactionManager.End(this);
        }

        private void Close()
        {
            foreach (var o in _opened) { o.IsWriteEnabled = false; if (o.OpenedBy == this) o.OpenedBy = null; }
        }

        protected override void Dispose(bool disposing) { if (!_done) Abort(); }
    }

    /// <summary>In this stand-in the open-close transaction behaves as a transaction that is not stacked.</summary>
    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    /// <summary>Copies an object's fields for undo, cloning the lists and dictionaries it holds.</summary>
    internal static class ObjectState
    {
        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (f.Name != "<OpenedBy>k__BackingField" && f.Name != "<Slot>k__BackingField")
                        yield return f;
        }

        internal static object CopyValue(object v) => v switch
        {
            ICloneable c when v is not string && v is not Delegate => c.Clone(),
            IList l when v.GetType().IsGenericType => Activator.CreateInstance(v.GetType(), l),
            IDictionary d when v.GetType().IsGenericType => Activator.CreateInstance(v.GetType(), d),
            _ => v
        };

        public static Dictionary<FieldInfo, object> Take(object obj) => Fields(obj.GetType()).ToDictionary(f => f, f => CopyValue(f.GetValue(obj)));

        public static void Restore(object obj, Dictionary<FieldInfo, object> state)
        {
            foreach (var kv in state) kv.Key.SetValue(obj, kv.Value);
        }

        /// <summary>A copy of the object that is in no database.</summary>
        public static T Clone<T>(T obj) where T : DBObject
        {
            var clone = (T)obj.MemberwiseCopy();
            foreach (var f in Fields(obj.GetType())) f.SetValue(clone, CopyValue(f.GetValue(obj)));
            clone.Slot = null; clone.OwnerId = ObjectId.Null; clone.OpenedBy = null;
            clone.ExtensionDictionary = ObjectId.Null;
            return clone;
        }
    }

    public abstract class DBObject : Drawable
    {
        internal ObjectSlot Slot { get; set; }
        internal Transaction OpenedBy { get; set; }
        private readonly List<TypedValue> _xdata = new();

        public ObjectId ObjectId => Slot == null || Slot.Removed ? ObjectId.Null : new ObjectId(Slot);
        public override ObjectId Id => ObjectId;
        public Handle Handle => Slot?.Handle ?? default;
        public Database Database => Slot?.Database;
        public ObjectId OwnerId { get; internal set; }
        public ObjectId ExtensionDictionary { get; internal set; }
        public bool IsErased { get; private set; }
        public bool IsWriteEnabled { get; internal set; }
        /// <summary>
        /// IsModified is true whenever the object is write-enabled, even if unchanged, and
        /// IsDisposed is always false, while the host reports actual modification and sets
        /// IsDisposed after Dispose.
        /// </summary>
        public bool IsModified => IsWriteEnabled;
        public bool IsDisposed => false;

        internal object MemberwiseCopy() => MemberwiseClone();
        internal virtual void OnAddedToDatabase() { }
        internal virtual void CloneOwned(DBObject source, IdMapping map) { }

        public void UpgradeOpen()
        {
            IsWriteEnabled = true;
            (OpenedBy ?? Database?.TransactionManager.TopTransaction)?.RecordForUndo(this);
        }

        public void DowngradeOpen() => IsWriteEnabled = false;
        /// <summary>
        /// Close only clears the write flag and Cancel does nothing, while the host's Cancel throws
        /// away the changes made since the object was opened.
        /// </summary>
        public void Close() { IsWriteEnabled = false; }
        public void Cancel() { }

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            if (IsErased == erasing) return;
            // As in TransformBy, no write-open check is made here, while the host throws
            // eNotOpenForWrite.
            if (Slot != null) (OpenedBy ?? Database.TransactionManager.TopTransaction)?.RecordForUndo(this);
            IsErased = erasing;
        }

        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull && ExtensionDictionary.IsValid && !ExtensionDictionary.IsErased) return;
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            var dict = new DBDictionary();
            ExtensionDictionary = Database.AddOwned(dict, ObjectId);
            OpenedBy?.AddNewlyCreatedDBObject(dict, true);
        }

        /// <summary>All the object's XData, grouped by application; setting replaces the groups it names.</summary>
        public ResultBuffer XData
        {
            get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.ToArray());
            // There is no check that the application is registered, while the host throws when
            // XData names an application missing from the RegApp table.
            set
            {
                if (value == null) return;
                foreach (var group in Groups(value.Values))
                {
                    RemoveGroup(group[0].Value as string);
                    if (group.Count > 1) _xdata.AddRange(group);
                }
            }
        }

        internal IEnumerable<string> XDataApps => Groups(_xdata).Select(g => g[0].Value as string);

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var g = Groups(_xdata).FirstOrDefault(x => string.Equals(x[0].Value as string, applicationName, StringComparison.OrdinalIgnoreCase));
            return g == null ? null : new ResultBuffer(g.ToArray());
        }

        private void RemoveGroup(string app)
        {
            var keep = Groups(_xdata).Where(g => !string.Equals(g[0].Value as string, app, StringComparison.OrdinalIgnoreCase)).SelectMany(g => g).ToList();
            _xdata.Clear(); _xdata.AddRange(keep);
        }

        private static List<List<TypedValue>> Groups(IEnumerable<TypedValue> values)
        {
            var groups = new List<List<TypedValue>>();
            foreach (var v in values)
            {
                if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName) groups.Add(new List<TypedValue> { v });
                else if (groups.Count > 0) groups[^1].Add(v);
            }
            return groups;
        }

        /// <summary>A copy that is in no database.</summary>
        public virtual object Clone() => ObjectState.Clone(this);

        public DBObject DeepClone(DBObject owner, IdMapping idMap, bool isPrimary) => ObjectOverrule.CloneInto(this, owner, idMap, isPrimary);

        public override string ToString() => GetType().Name;
    }

    /// <summary>Hooks the open, close, erase and clone of objects of a class.</summary>
    public abstract class ObjectOverrule : Overrule
    {
        public virtual DBObject DeepClone(DBObject dbObject, DBObject ownerObject, IdMapping idMap, bool isPrimary) =>
            CloneInto(dbObject, ownerObject, idMap, isPrimary);

        public virtual void Erase(DBObject dbObject, bool erasing) => dbObject.Erase(erasing);
        public virtual void Open(DBObject dbObject, OpenMode mode) { }
        public virtual void Close(DBObject dbObject) { }

        /// <summary>Copies the object into the owner's database, under the owner, and records the pair.</summary>
        internal static DBObject CloneInto(DBObject source, DBObject owner, IdMapping idMap, bool isPrimary)
        {
            var clone = (DBObject)source.Clone();
            var db = owner?.Database ?? source.Database;
            ObjectId id = owner switch
            {
                BlockTableRecord btr when clone is Entity e => btr.AppendEntity(e),
                SymbolTable st when clone is SymbolTableRecord r => st.Add(r),
                _ => db.AddOwned(clone, owner?.ObjectId ?? ObjectId.Null)
            };
            if (source.ExtensionDictionary.IsValid)
            {
                var srcDict = (DBDictionary)source.ExtensionDictionary.Slot.Object;
                clone.CreateExtensionDictionary();
                var dstDict = (DBDictionary)clone.ExtensionDictionary.Slot.Object;
                foreach (var entry in srcDict.Entries())
                    dstDict.SetAt(entry.Key, (DBObject)entry.Value.Slot.Object.Clone());
            }
            clone.CloneOwned(source, idMap);
            idMap?.Add(new IdPair(source.ObjectId, id, true, isPrimary, true));
            source.Database?.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(clone, true);
            return clone;
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Slot.Object)[BlockTableRecord.ModelSpace];

        /// <summary>Replaces characters a symbol name may not hold with underscores.</summary>
        public static string RepairSymbolName(string name, bool allowVerticalBar)
        {
            const string bad = "<>/\\\":;?*|,=`";
            var chars = name.Select(c => bad.IndexOf(c) >= 0 && !(allowVerticalBar && c == '|') ? '_' : c).ToArray();
            return new string(chars);
        }
    }
}
