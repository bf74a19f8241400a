using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using zaldaNia.Layout.Graph;

internal sealed partial class LayoutCache
{
    /// <summary>
    /// Shared state: these static fields are common to every instance and are not guarded for
    /// concurrent access.
    /// </summary>
    internal static Guid CurrentId;

    /// <summary>
    /// Holds layout graphs keyed by id. Callers are expected to add and remove entries themselves.
    /// </summary>
    internal static Dictionary<Guid, LayoutGraph> LayoutGraphs = new Dictionary<Guid, LayoutGraph>();

    private static List<Guid> _trackedIds = new List<Guid>();

    private static List<ObjectId> _trackedObjectIds = new List<ObjectId>();

    public LayoutCache()
    {
    }

    /// <summary>The ids of the open project's drawings, as last loaded from the working database.</summary>
    internal static List<Guid> GetDrawingIds() => _trackedIds;

    /// <summary>Replaces the ids of the open project's drawings.</summary>
    internal static void UpdateDrawingIds(List<Guid> drawingIds) => _trackedIds = drawingIds ?? new List<Guid>();

    /// <summary>
    /// Opens the active drawing's entities named by handle or id for write, so the host redraws them
    /// with their current labels; drawingIds, when given, must hold the active drawing.
    /// </summary>
    internal static void RegenerateEntities(IEnumerable<Guid> drawingIds, IEnumerable<string> handles, IEnumerable<ObjectId> objectIds, bool regenerateAll, bool skipLock)
    {
        Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null || (drawingIds != null && !drawingIds.Contains(CurrentId)))
        {
            return;
        }
        Database database = document.Database;
        List<ObjectId> ids = new List<ObjectId>(objectIds ?? Enumerable.Empty<ObjectId>());
        foreach (string handle in handles ?? Enumerable.Empty<string>())
        {
            if (long.TryParse(handle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out long value)
                && database.TryGetObjectId(new Handle(value), out ObjectId id))
            {
                ids.Add(id);
            }
        }
        using (skipLock ? null : document.LockDocument())
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in ids.Where(x => !x.IsNull && !x.IsErased))
            {
                transaction.GetObject(id, OpenMode.ForWrite);
            }
            transaction.Commit();
        }
        if (regenerateAll)
        {
            document.Editor.Regen();
        }
    }

    /// <summary>
    /// Blocks newly placed in the active drawing: kept among the tracked objects and opened for
    /// write so the host draws them with their current labels (in the caller's lock when skipLock).
    /// </summary>
    internal static void ProcessEntities(List<ObjectId> entities, bool skipLock, bool regenerate, jalnenex.Dialogs.JalnenexProgressDialog progress)
    {
        _trackedObjectIds.AddRange(entities.Where(id => !_trackedObjectIds.Contains(id)));
        RegenerateEntities(null, null, entities, regenerate, skipLock);
    }

    internal sealed class NumericSettings
    {
        private Guid _id;
        private string _name;
        private decimal _firstValue;
        private decimal _secondValue;
        private decimal _thirdValue;
        private decimal _fourthValue;
        private decimal _fifthValue;
        private decimal _sixthValue;
        private decimal _seventhValue;
        private decimal _eighthValue;
        private string _text;
        /// <summary>
        /// Nullable so that an unset value can be told apart from an explicit false.
        /// </summary>
        private bool? _isMissing;
        private bool? _secondFlag;
        private bool? _thirdFlag;
        private ObjectId _objectId;

        public NumericSettings()
        {
        }

        public bool? IsMissing
        {
            get { return _isMissing; }
            set { _isMissing = value; }
        }
    }

    internal sealed partial class BlockInfo
    {
        private ObjectId _objectId;

        public BlockInfo()
        {
        }

        public Guid Id { get; set; }

        public string Label { get; set; }

        public string BlockName { get; set; }
    }

    internal sealed class SourceInfo
    {
        private Guid _id;
        private string _name;

        public SourceInfo()
        {
        }
    }
}
