/*
 * Holds the working state of one routing pass in private fields: source and target ids and labels,
 * coordinates and bounds, spacing and scale, riser and label layout, numbering, conflict tracking
 * and a link to a parent context. The constructor seeds three values through Assign. Every other
 * field starts at its language default: reference fields such as the id sequences, _riserLayout
 * and the placement dictionaries are null until set, numbers are zero and flags are false.
 */
using Autodesk.AutoCAD.DatabaseServices;

internal sealed partial class RoutingContext
{
    private System.Guid _id;
    private string _name;
    private System.Guid _ownerId;
    private int _sequence;
    private System.Guid _sourceId;
    private System.Guid _targetId;
    private string _sourceLabel;
    private string _targetLabel;
    private double _originX;
    private double _originY;
    /// <summary>
    /// Lengths, spacings, scale and size are decimal while coordinates and rotation are double, so
    /// arithmetic that mixes them needs explicit casts.
    /// </summary>
    private decimal _length;
    private string _circuitName;
    private string _circuitType;
    private string _layerName;
    private bool _isSelected;
    private bool _isLocked;
    private bool _isVisible;
    private decimal _minimumSpacing;
    private decimal _maximumSpacing;
    private bool _isDirty;
    private System.Guid _drawingId;
    private string _drawingName;
    private string _sheetName;
    /// <summary>
    /// Has three states, and null stays distinct from false, so C# needs an explicit test such as
    /// == true.
    /// </summary>
    private System.Nullable<bool> _overrideFlag;
    private string _prefix;
    private string _suffix;
    private string _separator;
    private System.Collections.Generic.List<IdentityRecord> _identities;
    private decimal _scale;
    private bool _includeRisers;
    private bool _includeSegments;
    /// <summary>
    /// These are held as IEnumerable, so each may be a deferred query that runs again, and may give
    /// other results, every time it is enumerated.
    /// </summary>
    private System.Collections.Generic.IEnumerable<System.Guid> _selectedIds;
    private System.Collections.Generic.IEnumerable<System.Guid> _excludedIds;
    private bool _allowOverlap;
    private bool _snapToGrid;
    private int _columnCount;
    private int _rowCount;
    private bool _autoNumber;
    /// <summary>
    /// Entries are nullable, so a null Guid can appear inside the sequence.
    /// </summary>
    private System.Collections.Generic.IEnumerable<System.Nullable<System.Guid>> _optionalIds;
    private System.Nullable<System.Guid> _currentId;
    private int _retryCount;
    private bool _isCancelled;
    private double _left;
    private double _top;
    private double _right;
    private double _bottom;
    private ObjectId _blockId;
    private int _blockIndex;
    private double _rotation;
    private double _spacing;
    private zaldaNia.Geometry.RectD _bounds;
    private bool _hasBounds;
    private bool _isMirrored;
    private bool _isTypical;
    private string _typicalKey;
    private int _typicalCount;
    private string _statusMessage;
    private System.Nullable<int> _startNumber;
    /// <summary>
    /// A label can map to null, which differs from a missing key. Keys use the default ordinal,
    /// case-sensitive comparison.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, System.Nullable<int>> _labelNumbers;
    private bool _hasConflicts;
    private System.Nullable<System.Guid> _conflictId;
    private System.Nullable<int> _conflictNumber;
    private bool _isResolved;
    private string _resolution;
    private bool _isComplete;
    private int _depth;
    private RoutingContext _parent;
    private int _floorNumber;
    private decimal _width;
    private decimal _height;
    private System.Collections.Generic.List<System.Guid> _orderedRiserIds;
    private string _horizontalLabelId;
    private System.Collections.Generic.List<System.ValueTuple<string, decimal, decimal>> _riserLayout;
    private bool _hasLabels;
    private string _zone;
    private System.Collections.Generic.List<EntityRecord> _addedGroups;
    /// <summary>
    /// Keyed by an int index, each entry stores a jalsaTro port side and a double for placing a
    /// symbol.
    /// </summary>
    private System.Collections.Generic.Dictionary<int, System.ValueTuple<zaldaNia.Layout.PortSides, double>> _symbolPlacement;
    private System.Collections.Generic.Dictionary<int, System.ValueTuple<zaldaNia.Layout.PortSides, double>> _patchPlacement;
    private bool _suppressPatch;
    /// <summary>
    /// A HashSet drops duplicates, so adding a Guid twice keeps one entry.
    /// </summary>
    private System.Collections.Generic.HashSet<System.Guid> _extraHandles;
    private short _routingMode;

    public RoutingContext()
    {
        // The three Assign calls are matched by argument type: a new empty IdentityRecord list, a
        // new empty label-to-number dictionary, and the int 7.
        Assign(new System.Collections.Generic.List<IdentityRecord>());
        Assign(new System.Collections.Generic.Dictionary<string, System.Nullable<int>>());
        Assign(7);
    }
}
