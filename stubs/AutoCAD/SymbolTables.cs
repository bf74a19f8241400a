// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.DatabaseServices): symbol tables, block
// table records, dictionaries and Xrecords kept in memory.
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTableRecord : DBObject
    {
        private string _name = string.Empty;
        public string Name { get => _name; set => _name = value ?? string.Empty; }
    }

    /// <summary>A table of named records; enumerating it yields the ids of the records not erased.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> _records = new();

        internal IEnumerable<SymbolTableRecord> Records =>
            _records.Where(i => i.IsValid && !i.IsErased).Select(i => (SymbolTableRecord)i.Slot.Object);

        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => _records.Contains(id) && id.IsValid && !id.IsErased;

        public ObjectId this[string name] =>
            Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);

        private SymbolTableRecord Find(string name) =>
            Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, record.Name);
            var id = Database.AddOwned(record, ObjectId);
            _records.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class RegAppTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }

    public class RegAppTableRecord : SymbolTableRecord { }

    public class LinetypeTableRecord : SymbolTableRecord { }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = string.Empty;
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public bool IsHidden { get; set; }
        public string Description { get; set; } = string.Empty;
        public ObjectId LinetypeObjectId { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public Transparency Transparency { get; set; }
        /// <summary>An off layer keeps its entities but doesn't show them.</summary>
        public bool IsOff { get; set; }
    }

    public class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 1;
        public double Width { get; set; } = 1;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
    }

    /// <summary>A block definition: an ordered list of entities.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<ObjectId> _entities = new();

        public Point3d Origin { get; set; }
        public string Comments { get; set; } = string.Empty;
        public ObjectId LayoutId { get; internal set; }
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsFromExternalReference { get; set; }
        /// <summary>
        /// This is always false in this stub, unlike the host, where it is true for a block that
        /// comes from an overlaid external reference.
        /// </summary>
        public bool IsFromOverlayReference => false;
        public UnitsValue Units { get; set; }

        /// <summary>True when references to this block are anonymous copies of it (set by its anonymous copies).</summary>
        public bool IsDynamicBlock { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            var id = Database.AddOwned(entity, ObjectId);
            _entities.Add(id);
            entity.OnAppended(this);
            return id;
        }

        internal IEnumerable<Entity> Entities() =>
            _entities.Where(i => i.IsValid && !i.IsErased).Select(i => (Entity)i.Slot.Object);

        public IEnumerator GetEnumerator() => Entities().Select(e => e.ObjectId).ToList().GetEnumerator();

        /// <summary>
        /// directOnly is ignored in this stub, which returns only references whose own block is
        /// this record. With directOnly false, the host also gives indirect references through
        /// blocks that contain this one.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool includeErased) =>
            new(Database.AllObjects.OfType<BlockReference>()
                .Where(b => b.BlockTableRecord == ObjectId && (includeErased || !b.IsErased) && b.ObjectId.IsValid)
                .Select(b => b.ObjectId));

        /// <summary>The anonymous copies made of this block for its dynamic references.</summary>
        public ObjectIdCollection GetAnonymousBlockIds() =>
            new(Database.AllObjects.OfType<BlockTableRecord>().Where(b => b.DynamicSource == ObjectId && !b.IsErased).Select(b => b.ObjectId));

        internal ObjectId DynamicSource { get; set; }
    }

    /// <summary>
    /// This stub lists only some of the host's unit values; the numbers of the ones given match the
    /// host's.
    /// </summary>
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

    public class DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>A dictionary of named objects, keys compared without case.</summary>
    public class DBDictionary : DBObject, IEnumerable
    {
        private readonly List<KeyValuePair<string, ObjectId>> _items = new();

        internal IEnumerable<DBDictionaryEntry> Entries() =>
            _items.Where(kv => kv.Value.IsValid && !kv.Value.IsErased).Select(kv => new DBDictionaryEntry(kv.Key, kv.Value)).ToList();

        public int Count => Entries().Count();
        public bool Contains(string key) => Entries().Any(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        public bool Contains(ObjectId id) => Entries().Any(e => e.Value == id);

        public ObjectId GetAt(string key) =>
            Entries().FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))?.Value
            ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);

        /// <summary>Stores the object under the key (replacing an entry of that key) and adds it to the database.</summary>
        public ObjectId SetAt(string key, DBObject value)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            _items.RemoveAll(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
            var id = Database.AddOwned(value, ObjectId);
            _items.Add(new KeyValuePair<string, ObjectId>(key, id));
            return id;
        }

        public ObjectId Remove(string key)
        {
            var id = GetAt(key);
            _items.RemoveAll(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
            return id;
        }

        public void Remove(ObjectId id) => _items.RemoveAll(kv => kv.Value == id);

        public IEnumerator GetEnumerator() => Entries().Select(e => (object)e).GetEnumerator();
    }

    public class Xrecord : DBObject
    {
        private List<TypedValue> _data = new();
        public ResultBuffer Data
        {
            get => _data.Count == 0 ? null : new ResultBuffer(_data.ToArray());
            set => _data = value == null ? new List<TypedValue>() : value.AsArray().ToList();
        }
    }
}
