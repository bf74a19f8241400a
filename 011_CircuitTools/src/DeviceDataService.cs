using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

/// <summary>
/// Supplies device and circuit data read from the working database.
/// </summary>
internal sealed partial class DeviceDataService
{
    /// <summary>
    /// Null until first loaded; shared by every instance because it is static.
    /// </summary>
    private static List<jalnenex.workingdb.DeviceTable> _deviceCache;

    /// <summary>
    /// Static but not readonly, so any caller in the assembly can reassign this shared value.
    /// </summary>
    internal static Guid EmptyId = Guid.Empty;

    private static string _deviceLabel = "";
    private static string _circuitLabel = "";
    private static readonly bool _debugOutput = false;
    private static readonly bool _useDeviceCache = true;
    /// <summary>
    /// Starts true, so the first read reloads regardless of the lifetime.
    /// </summary>
    private static bool _needsRefresh = true;
    private static DateTime _lastRefresh = DateTime.MinValue;
    /// <summary>
    /// Five-minute lifetime measured from _lastRefresh, which starts at DateTime.MinValue so the
    /// first check is always stale.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5d);

    /// <summary>
    /// A point on a circuit line.
    /// </summary>
    internal sealed class CircuitPointInfo
    {
        internal bool IsValid;
        internal CircuitPointKind Kind;
        internal Point3d Position;
    }

    internal sealed class DeviceRecord
    {
        private Guid _id;
        private string _name;
        private double _value;
    }

    /// <summary>
    /// Descriptive data of a device block.
    /// </summary>
    internal sealed class DeviceInfo
    {
        internal Guid BlockId;
        internal Guid LayerId;
        internal Guid StyleId;
        internal string Name;
        internal string Description;
        internal string Manufacturer;
        internal string PartNumber;
        internal string Category;
        private string _notes;
    }

    /// <summary>
    /// A circuit between a source and a target device.
    /// </summary>
    internal sealed class CircuitInfo
    {
        internal Guid SourceId;
        internal Guid TargetId;
        internal Guid LayerId;
        internal string Label;
        internal bool IsEnabled;
        internal string Description;
        private ObjectId _entityId;
        private string _layerName;
        private double _length;
        private double _offset;
        private string _comment;
        /// <summary>
        /// Initialised empty, so it is never null for a newly created circuit.
        /// </summary>
        internal List<CircuitPointInfo> Segments = new List<CircuitPointInfo>();
    }

    /// <summary>
    /// A straight piece of a circuit line.
    /// </summary>
    internal sealed class CircuitSegment
    {
        private Point3d _start;
        private Point3d _end;
        private bool _isClosed;

        /// <summary>
        /// Stores the end points as given; start and end are not ordered or checked for equality.
        /// </summary>
        internal CircuitSegment(Point3d start, Point3d end, bool isClosed)
        {
            _start = start;
            _end = end;
            _isClosed = isClosed;
        }
    }
}
