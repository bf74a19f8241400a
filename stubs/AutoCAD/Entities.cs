// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.DatabaseServices): texts, attributes,
// block references, tables, viewports, layouts and the other entities the plug-in reads and writes.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
        BaseLeft = 10, BaseCenter = 11, BaseRight = 12, BaseAlign = 13, BaseFit = 17, MiddleMid = 23
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    /// <summary>Single-line text; its extents assume a character width of 0.6 of the height.</summary>
    public class DBText : Entity
    {
        private string _text = string.Empty;
        public string TextString { get => _text; set => _text = value ?? string.Empty; }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 0.2;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public ObjectId TextStyleId { get; set; }
        /// <summary>
        /// HasFields is always false in this stub, which keeps no fields, while the host reports
        /// whether the text actually holds field codes.
        /// </summary>
        public bool HasFields => false;

        /// <summary>The text with its field codes; the stand-in has no fields, so this is the text.</summary>
        public string getTextWithFieldCodes() => TextString;

        public AttachmentPoint Justify
        {
            get => (HorizontalMode, VerticalMode) switch
            {
                (TextHorizontalMode.TextLeft, TextVerticalMode.TextBase) => AttachmentPoint.BaseLeft,
                (TextHorizontalMode.TextCenter, TextVerticalMode.TextBase) => AttachmentPoint.BaseCenter,
                (TextHorizontalMode.TextRight, TextVerticalMode.TextBase) => AttachmentPoint.BaseRight,
                (TextHorizontalMode.TextLeft, TextVerticalMode.TextBottom) => AttachmentPoint.BottomLeft,
                (TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom) => AttachmentPoint.BottomCenter,
                (TextHorizontalMode.TextRight, TextVerticalMode.TextBottom) => AttachmentPoint.BottomRight,
                (TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid) => AttachmentPoint.MiddleLeft,
                (TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid) => AttachmentPoint.MiddleCenter,
                (TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid) => AttachmentPoint.MiddleRight,
                (TextHorizontalMode.TextLeft, TextVerticalMode.TextTop) => AttachmentPoint.TopLeft,
                (TextHorizontalMode.TextCenter, TextVerticalMode.TextTop) => AttachmentPoint.TopCenter,
                (TextHorizontalMode.TextRight, TextVerticalMode.TextTop) => AttachmentPoint.TopRight,
                (TextHorizontalMode.TextMid, _) => AttachmentPoint.MiddleMid,
                (TextHorizontalMode.TextAlign, _) => AttachmentPoint.BaseAlign,
                _ => AttachmentPoint.BaseFit,
            };
            set
            {
                var i = (int)value;
                if (i >= 1 && i <= 9)
                {
                    HorizontalMode = (TextHorizontalMode)((i - 1) % 3);
                    VerticalMode = (TextVerticalMode)(3 - (i - 1) / 3);
                }
                else if (value is AttachmentPoint.BaseLeft or AttachmentPoint.BaseCenter or AttachmentPoint.BaseRight)
                { HorizontalMode = (TextHorizontalMode)(i - 10); VerticalMode = TextVerticalMode.TextBase; }
                else if (value == AttachmentPoint.MiddleMid) { HorizontalMode = TextHorizontalMode.TextMid; VerticalMode = TextVerticalMode.TextBase; }
                else if (value == AttachmentPoint.BaseAlign) { HorizontalMode = TextHorizontalMode.TextAlign; VerticalMode = TextVerticalMode.TextBase; }
                else { HorizontalMode = TextHorizontalMode.TextFit; VerticalMode = TextVerticalMode.TextBase; }
            }
        }

        internal double TextWidth() => _text.Length * Height * 0.6 * WidthFactor;
        private Vector3d Direction() => Vector3d.XAxis.RotateBy(Rotation, Normal);
        private Vector3d Up() => Vector3d.YAxis.RotateBy(Rotation, Normal);

        /// <summary>
        /// The corners are always laid out from Position along the rotation, with justification,
        /// AlignmentPoint and Oblique left out, whereas the host measures the text where its
        /// justification places it.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            if (_text.Length == 0) return Array.Empty<Point3d>();
            var d = Direction() * TextWidth(); var u = Up() * Height;
            return new[] { Position, Position + d, Position + u, Position + d + u };
        }

        internal override void Transform(Matrix3d m)
        {
            var dir = Direction().TransformBy(m);
            Height *= m.ScaleFactor;
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
            Rotation = Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal)).GetAngleTo(dir, Normal);
        }
    }

    public class AttributeDefinition : DBText
    {
        public AttributeDefinition() { }
        public AttributeDefinition(Point3d position, string text, string tag, string prompt, ObjectId style)
        { Position = position; TextString = text; Tag = tag; Prompt = prompt; TextStyleId = style; }
        public string Tag { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        /// <summary>
        /// Always false in this stub, so SetAttributeFromBlock never marks a copied attribute as
        /// multiline; the host reports whether the definition really is multiline.
        /// </summary>
        public bool IsMTextAttributeDefinition => false;
    }

    public class AttributeReference : DBText
    {
        public AttributeReference() { }
        public AttributeReference(Point3d position, string text, string tag, ObjectId style)
        { Position = position; TextString = text; Tag = tag; TextStyleId = style; }
        public string Tag { get; set; } = string.Empty;
        public bool Invisible { get; set; }
        public bool IsMTextAttribute { get; set; }
        public MText MTextAttribute { get; set; }

        /// <summary>Takes the text of the multiline attribute into the attribute.</summary>
        public void UpdateMTextAttribute()
        {
            if (MTextAttribute != null) TextString = MTextAttribute.Contents;
        }

        /// <summary>Copies the definition's text properties, placed by the block reference's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attDef, Matrix3d blkXform)
        {
            Tag = attDef.Tag; TextString = attDef.TextString; Invisible = attDef.Invisible;
            IsMTextAttribute = attDef.IsMTextAttributeDefinition;
            Height = attDef.Height; Rotation = attDef.Rotation; WidthFactor = attDef.WidthFactor; Oblique = attDef.Oblique;
            HorizontalMode = attDef.HorizontalMode; VerticalMode = attDef.VerticalMode; TextStyleId = attDef.TextStyleId;
            Normal = attDef.Normal; Position = attDef.Position; AlignmentPoint = attDef.AlignmentPoint;
            SetPropertiesFrom(attDef);
            Transform(blkXform);
        }

        public void SetAttributeFromBlock(Matrix3d blkXform) => Transform(blkXform);
    }

    /// <summary>The attributes of a block reference; enumerating yields their ids.</summary>
    public class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;
        internal List<ObjectId> Ids = new();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => Live().Count;
        public ObjectId this[int index] => Live()[index];
        private List<ObjectId> Live() => Ids.Where(i => i.IsValid && !i.IsErased).ToList();

        public ObjectId AppendAttribute(AttributeReference attributeReference)
        {
            var db = _owner.Database ?? throw new Runtime.Exception(ErrorStatus.NoDatabase);
            var id = db.AddOwned(attributeReference, _owner.ObjectId);
            _owner.AttributeIds.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => Live().GetEnumerator();
    }

    public class DynamicBlockReferenceProperty
    {
        internal DynamicBlockReferenceProperty(string name, object value) { PropertyName = name; Value = value; }
        public string PropertyName { get; }
        public object Value { get; set; }
        public bool ReadOnly { get; internal set; }
        public bool Show { get; internal set; } = true;
        public string Description { get; internal set; } = string.Empty;
        public short PropertyTypeCode => Value switch { double => 1, int => 2, short => 3, string => 4, _ => 0 };
    }

    public class DynamicBlockReferencePropertyCollection : IEnumerable<DynamicBlockReferenceProperty>
    {
        private readonly List<DynamicBlockReferenceProperty> _items;
        internal DynamicBlockReferencePropertyCollection(List<DynamicBlockReferenceProperty> items) { _items = items; }
        public int Count => _items.Count;
        public DynamicBlockReferenceProperty this[int index] => _items[index];
        public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class BlockReference : Entity
    {
        private ObjectId _block;
        internal List<ObjectId> AttributeIds = new();
        private List<DynamicBlockReferenceProperty> _dynProps = new();

        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; _block = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get => _block; set => _block = value; }
        private BlockTableRecord Record => _block.IsValid ? (BlockTableRecord)_block.Slot.Object : null;
        public string Name => Record?.Name ?? string.Empty;
        public AttributeCollection AttributeCollection => new(this) { Ids = AttributeIds };

        /// <summary>The definition the reference shows; for an anonymous copy, the block it was made from.</summary>
        public ObjectId DynamicBlockTableRecord => Record != null && !Record.DynamicSource.IsNull ? Record.DynamicSource : _block;
        public bool IsDynamicBlock => Record != null && (Record.IsDynamicBlock || !Record.DynamicSource.IsNull);
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection => new(_dynProps);

        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(Position.GetAsVector())
            * Matrix3d.PlaneToWorld(Normal)
            * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
            * ScaleMatrix()
            * Matrix3d.Displacement(-(Record?.Origin ?? Point3d.Origin).GetAsVector());

        private Matrix3d ScaleMatrix() => new(new double[] { ScaleFactors.X, 0, 0, 0, 0, ScaleFactors.Y, 0, 0, 0, 0, ScaleFactors.Z, 0, 0, 0, 0, 1 });

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var rec = Record; if (rec == null) yield break;
            var m = BlockTransform;
            foreach (var e in rec.Entities())
            {
                if (e is AttributeDefinition) continue;
                if (!e.TryGetExtents(out var x)) continue;
                x.TransformBy(m);
                yield return x.MinPoint; yield return x.MaxPoint;
            }
            foreach (var id in AttributeIds)
                if (id.IsValid && !id.IsErased && id.Slot.Object is AttributeReference a && !a.Invisible && a.TryGetExtents(out var ax))
                { yield return ax.MinPoint; yield return ax.MaxPoint; }
        }

        internal override void Transform(Matrix3d m)
        {
            var x = Vector3d.XAxis.TransformBy(BlockTransform).TransformBy(m);
            var s = m.ScaleFactor;
            Position = Position.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
            Rotation = Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal)).GetAngleTo(x, Normal);
            ScaleFactors = new Scale3d(ScaleFactors.X * s, ScaleFactors.Y * s, ScaleFactors.Z * s);
            foreach (var id in AttributeIds)
                if (id.IsValid && id.Slot.Object is AttributeReference a) a.Transform(m);
        }

        internal override void CloneOwned(DBObject source, IdMapping map)
        {
            var src = (BlockReference)source;
            AttributeIds = new List<ObjectId>();
            foreach (var id in src.AttributeIds)
                if (id.IsValid && !id.IsErased)
                    AttributeCollection.AppendAttribute((AttributeReference)id.Slot.Object.Clone());
        }
    }

    public class MText : Entity
    {
        private string _contents = string.Empty;
        public string Contents { get => _contents; set => _contents = value ?? string.Empty; }
        /// <summary>
        /// Gives the contents unchanged, since this stub has no fields; the host returns the
        /// contents with field codes in place of their evaluated values.
        /// </summary>
        public string getMTextWithFieldCodes() => Contents;
        /// <summary>The contents without format codes.</summary>
        public string Text => System.Text.RegularExpressions.Regex.Replace(_contents.Replace("\\P", "\n"), @"\\[A-Za-z][^;\\]*;|[{}]", "");
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 0.2;
        public double Width { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction => Vector3d.XAxis.RotateBy(Rotation, Normal);
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }
        public double LineSpacingFactor { get; set; } = 1;
        private string[] Lines => Text.Split('\n');
        /// <summary>
        /// ActualWidth and ActualHeight here are estimates from character and line counts (0.6 and
        /// 1.667 of TextHeight), while the host measures the laid-out text with its font.
        /// </summary>
        public double ActualWidth => Lines.Max(l => l.Length) * TextHeight * 0.6;
        public double ActualHeight => Lines.Length * TextHeight * 1.667 * LineSpacingFactor - TextHeight * 0.667;

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            if (_contents.Length == 0) return Array.Empty<Point3d>();
            double w = Math.Max(Width, ActualWidth), h = ActualHeight;
            var i = (int)Attachment;
            double dx = (i - 1) % 3 * -w / 2, dy = (i - 1) / 3 * h / 2;
            var x = Direction; var y = Normal.CrossProduct(x);
            var o = Location + x * dx + y * dy;
            return new[] { o, o + x * w, o - y * h, o + x * w - y * h };
        }

        internal override void Transform(Matrix3d m)
        {
            var dir = Direction.TransformBy(m); var s = m.ScaleFactor;
            Location = Location.TransformBy(m); TextHeight *= s; Width *= s; Height *= s;
            Normal = Normal.TransformBy(m).GetNormal();
            Rotation = Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal)).GetAngleTo(dir, Normal);
        }
    }

    public class Solid : Entity
    {
        private readonly Point3d[] _pts = new Point3d[4];
        public Solid() { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) : this(pointer1, pointer2, pointer3, pointer3) { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { _pts[0] = pointer1; _pts[1] = pointer2; _pts[2] = pointer3; _pts[3] = pointer4; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        internal override IEnumerable<Point3d> ExtentPoints() => _pts;
        internal override void Transform(Matrix3d m) { for (int i = 0; i < 4; i++) _pts[i] = _pts[i].TransformBy(m); }
    }

    public class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position };
        internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);
    }

    public class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; } = 1;
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double CustomScale { get => ViewHeight == 0 ? 0 : Height / ViewHeight; set { if (value != 0) ViewHeight = Height / value; } }
        public int Number { get; internal set; } = 2;
        public bool On { get; set; } = true;
        public bool Locked { get; set; }

        internal override IEnumerable<Point3d> ExtentPoints() => Width == 0 && Height == 0 ? Array.Empty<Point3d>() : new[]
        {
            CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0)
        };
        internal override void Transform(Matrix3d m) { var s = m.ScaleFactor; CenterPoint = CenterPoint.TransformBy(m); Width *= s; Height *= s; }
    }

    /// <summary>A paper layout (or the model tab) and the block of its space.</summary>
    public class Layout : DBDictionary
    {
        public string LayoutName { get; set; } = string.Empty;
        public int TabOrder { get; set; }
        public bool ModelType { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
        public Extents3d Extents => BlockTableRecordId.IsValid
            ? Extents3d.Of(((BlockTableRecord)BlockTableRecordId.Slot.Object).Entities().Where(e => e.TryGetExtents(out _)).SelectMany(e => new[] { e.GeometricExtents.MinPoint, e.GeometricExtents.MaxPoint }).DefaultIfEmpty())
            : default;

        /// <summary>The viewports on this layout, the overall paper viewport first.</summary>
        public ObjectIdCollection GetViewports() =>
            new(BlockTableRecordId.IsValid ? ((BlockTableRecord)BlockTableRecordId.Slot.Object).Entities().OfType<Viewport>().Select(v => v.ObjectId) : Enumerable.Empty<ObjectId>());
    }

    public class LayoutManager
    {
        private string _current = "Model";
        private LayoutManager() { }
        /// <summary>The layout manager of the working database.</summary>
        public static LayoutManager Current { get; } = new();
        internal static Func<Database> WorkingDatabase = () => HostApplicationServices.WorkingDatabase;
        private static Database Db => WorkingDatabase() ?? throw new Runtime.Exception(ErrorStatus.NoDatabase);
        private static DBDictionary Layouts => (DBDictionary)Db.LayoutDictionaryId.Slot.Object;

        public string CurrentLayout
        {
            get => _current;
            set => SetCurrentLayoutId(GetLayoutId(value));
        }

        public int LayoutCount => Layouts.Count;
        public ObjectId GetLayoutId(string name) => Layouts.Contains(name) ? Layouts.GetAt(name) : ObjectId.Null;

        public void SetCurrentLayoutId(ObjectId layoutId)
        {
            if (!layoutId.IsValid) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            var layout = (Layout)layoutId.Slot.Object;
            _current = layout.LayoutName;
            Db.CurrentSpaceId = layout.BlockTableRecordId;
        }

        /// <summary>Adds a paper layout with its own paper space block.</summary>
        public ObjectId CreateLayout(string name)
        {
            var db = Db;
            if (Layouts.Contains(name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, name);
            var bt = (BlockTable)db.BlockTableId.Slot.Object;
            var n = 0; while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
            var btr = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n };
            var btrId = bt.Add(btr);
            var layout = new Layout { LayoutName = name, TabOrder = LayoutCount, BlockTableRecordId = btrId };
            var id = Layouts.SetAt(name, layout);
            btr.LayoutId = id;
            db.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(btr, true);
            db.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(layout, true);
            return id;
        }

        public void DeleteLayout(string name)
        {
            var id = GetLayoutId(name);
            if (!id.IsValid || ((Layout)id.Slot.Object).ModelType) throw new Runtime.Exception(ErrorStatus.InvalidInput, name);
            var layout = (Layout)id.Slot.Object;
            Layouts.Remove(name);
            layout.Erase();
            if (layout.BlockTableRecordId.IsValid) layout.BlockTableRecordId.Slot.Object.Erase();
            if (_current == name) SetCurrentLayoutId(GetLayoutId("Model"));
        }

        /// <summary>Copies a layout and the entities on it under a new name.</summary>
        public void CloneLayout(string copyLayoutName, string newLayoutName, int newTabOrder)
        {
            var src = (Layout)GetLayoutId(copyLayoutName).Slot.Object;
            var id = CreateLayout(newLayoutName);
            var layout = (Layout)id.Slot.Object;
            layout.TabOrder = newTabOrder;
            var target = (BlockTableRecord)layout.BlockTableRecordId.Slot.Object;
            foreach (var e in ((BlockTableRecord)src.BlockTableRecordId.Slot.Object).Entities().ToList())
                ObjectOverrule.CloneInto(e, target, null, true);
        }
    }

    /// <summary>The host's services object; the working database is the active document's.</summary>
    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public class DatabaseSummaryInfo
    {
        internal DatabaseSummaryInfo(DatabaseSummaryInfoBuilder b)
        {
            Title = b.Title; Author = b.Author; Keywords = b.Keywords; Comments = b.Comments;
            RevisionNumber = b.RevisionNumber;
            CustomProperties = b.CustomPropertyTable.Cast<DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (string)e.Value);
        }
        public string Title { get; }
        public string Author { get; }
        public string Keywords { get; }
        public string Comments { get; }
        public string RevisionNumber { get; }
        internal Dictionary<string, string> CustomProperties { get; }
    }

    public class DatabaseSummaryInfoBuilder
    {
        public DatabaseSummaryInfoBuilder() { }
        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
        {
            Title = info.Title; Author = info.Author; Keywords = info.Keywords; Comments = info.Comments;
            RevisionNumber = info.RevisionNumber;
            foreach (var kv in info.CustomProperties) CustomPropertyTable[kv.Key] = kv.Value;
        }
        public string Title { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string Keywords { get; set; } = string.Empty;
        public string Comments { get; set; } = string.Empty;
        public string RevisionNumber { get; set; } = string.Empty;
        public IDictionary CustomPropertyTable { get; } = new Hashtable();
        public DatabaseSummaryInfo ToDatabaseSummaryInfo() => new(this);
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum SubentityType { Null = 0, Edge = 2, Vertex = 3 }

    public struct SubentityId
    {
        /// <summary>
        /// The index argument is dropped in this stub and only the type is kept, unlike the host's
        /// SubentityId, which also keeps the index.
        /// </summary>
        public SubentityId(SubentityType type, IntPtr index) { Type = type; }
        public SubentityType Type { get; }
        public static SubentityId Null => default;
    }

    /// <summary>A path of nested block references down to an entity.</summary>
    public struct FullSubentityPath
    {
        private readonly ObjectId[] _ids;
        /// <summary>
        /// The subentity argument is dropped here and only the object ids are kept, unlike the
        /// host's path, which also keeps its subentity id.
        /// </summary>
        public FullSubentityPath(ObjectId[] objectIds, SubentityId subentId) { _ids = objectIds ?? Array.Empty<ObjectId>(); }
        public ObjectId[] GetObjectIds() => _ids ?? Array.Empty<ObjectId>();
    }
}
