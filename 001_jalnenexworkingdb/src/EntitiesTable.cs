/*
 * Extends a partial row for one drawing entity with values computed from its device, its drawing
 * and its loaded navigation collections. Members marked NotMapped are computed values or UI state
 * that Entity Framework does not store as columns. PanelName combines a node kind taken from the
 * device's part type with a panel name looked up from the entity's first circuit. Equality and
 * hashing use only the drawing id and the entity handle, so two instances with the same pair count
 * as one entity in sets and dictionaries.
 */
using System.ComponentModel;
using System.Linq;

namespace jalnenex.workingdb;

public partial class EntitiesTable
{
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public bool? IsChecked { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string PanelName
    {
        get
        {
            // Starts empty so that an entity with no circuits still gets a name and no lookup is
            // made.
            var panelName = string.Empty;
            // Only the first circuit in the collection's current order is used; other circuits do
            // not affect the name.
            var cdevice = Circuits.FirstOrDefault();
            if (cdevice is not null)
            {
                panelName = CacheHelper.GetPanelName(cdevice.CircuitId);
            }
            // Part type 1 gives "ACOM", 0 gives "Annunciator", and any other value gives nothing.
            // DeviceTable is read without a null check, so it must be loaded before this is read.
            var nodename = DeviceTable.PartTypeId == 1 ? "ACOM" : DeviceTable.PartTypeId == 0 ? "Annunciator" : string.Empty;

            // Trim removes only whitespace, so the dash stays: part type 0 with no circuits gives
            // "Annunciator-", and an unknown part type with no circuits gives "-".
            return $"{nodename}-{panelName}".Trim();
        }    
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no argument is passed.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #region Table properties

    public Guid DrawingId { get; set; }

    /// <summary>
    /// Together with DrawingId this forms the identity that Equals and GetHashCode use, so it must
    /// be set before the instance is hashed.
    /// </summary>
    public string EntityHandle { get; set; } = null!;

    public Guid DeviceId { get; set; }

    public decimal LocX { get; set; }

    public decimal LocY { get; set; }

    public decimal MinX { get; set; }

    public decimal MinY { get; set; }

    public decimal MaxX { get; set; }

    public decimal MaxY { get; set; }

    public bool? IsMissing { get; set; }

    public bool? IsErased { get; set; }

    public string? Group { get; set; }

    public decimal? Elevation { get; set; }

    public string? Label { get; set; }

    public bool? IsSelected { get; set; } = false;

    public bool? IsExisting { get; set; }

    public bool? ExcludeFromBOM { get; set; }

    public decimal? RiserColumn { get; set; }

    public bool? SuppressPanelLabel { get; set; }

    public bool? SuppressNodeLabel { get; set; }

    public bool? SuppressCircuitLabel { get; set; }

    public bool? SuppressAddressLabel { get; set; }

    public bool? SuppressWattsLabel { get; set; }

    public bool? SuppressCandelaLabel { get; set; }

    public bool? ShowDecibelsLabel { get; set; }

    public decimal? BlockRotation { get; set; }

    public decimal? BlockScale { get; set; }

    public bool? ApplySubAddressing { get; set; } = false;

    public bool? SuppressEOL { get; set; } = false;
    public bool? ShowBranchNo { get; set; } = true;
    public bool InLibrary { get; set; }
    #endregion

    #region Navigation Properties

    /// <summary>
    /// Each collection starts as an empty list, so PanelName, CircuitId and the sums work on a new
    /// instance and give empty or zero results.
    /// </summary>
    public virtual IList<AssemblyConfiguration> AssemblyConfigurations { get; set; } = new List<AssemblyConfiguration>();

    public virtual IList<CircuitDevice> CircuitDevices { get; set; } = new List<CircuitDevice>();

    public virtual IList<Circuit> Circuits { get; set; } = new List<Circuit>();

    public virtual IList<DeviceType> DeviceTypes { get; set; } = new List<DeviceType>();

    /// <summary>
    /// Declared non-null but may be unset if not loaded; UnitCost guards it, PanelName does not.
    /// </summary>
    public virtual DeviceTable DeviceTable { get; set; } = null!;

    public virtual Drawing Drawing { get; set; } = null!;

    public virtual IList<EntityPropertiesTable> EntityPropertiesTables { get; set; } = new List<EntityPropertiesTable>();

    #endregion

    #region Vertical Constraint
    public string? VerticalConstraintGroup { get; set; }

    #endregion

    /// <summary>
    /// Uses the static Equals, so a null handle on both sides still compares equal instead of
    /// throwing.
    /// </summary>
    public override bool Equals(object? obj)
        {
            return obj is EntitiesTable other &&
                   Equals(DrawingId, other.DrawingId) &&
                   Equals(EntityHandle, other.EntityHandle);
        }
        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal entities always hash alike.
        /// For example, with hashes a and b the result is (91 + a) * 7 + b, which wraps on overflow
        /// in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            return (91 + DrawingId.GetHashCode()) * 7
                + EntityHandle.GetHashCode();
        }

    /// <summary>
    /// The first circuit this entity is on, as PanelName reads it; null when it is on none.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public Guid? CircuitId => Circuits.FirstOrDefault()?.CircuitId;

    /// <summary>
    /// Floor of the entity, read as its drawing's elevation; null when the drawing is not loaded.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public decimal? FloorNo => Drawing?.Elevation;

    /// <summary>
    /// File name of the entity's drawing; null when the drawing is not loaded.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string? DrawingName => Drawing?.DrawingName;

    /// <summary>
    /// Per-device label flags that the format-device-labels dialog reads and writes.
    /// </summary>
    public bool SplitRatingsAroundAddress { get; set; }
    /// <summary>
    /// These flags default to shown: circuit, device, rating and address attributes, plus the
    /// location in the block. The other flags default to off.
    /// </summary>
    public bool ShowCircuitAttributes { get; set; } = true;
    public bool CreateMultipleDeviceAttributes { get; set; }
    public bool ShowDeviceAttributes { get; set; } = true;
    public bool ShowRatingAttributes { get; set; } = true;
    public bool ShowAddressAttributes { get; set; } = true;
    public bool ForceShowDeviceAttributes { get; set; }
    public bool OrderedCircuitLabel { get; set; }
    public bool ShowRatingsInBlockAttributeForTL { get; set; }
    public bool DisplayLocationInBlock { get; set; } = true;

    /// <summary>
    /// The totals the device list prints: watts and alarm current summed over the entity's device
    /// types, the unit cost as the device's list price. No column records labour, so it stays 0.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public decimal? Watts => DeviceTypes.Sum(t => t.ReqWatts);
    /// <summary>
    /// An entity with no device types gives 0.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public decimal Current => DeviceTypes.Sum(t => t.ReqdAlarmCurrent);
    /// <summary>
    /// Falls back to 0 when no device is loaded.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public decimal UnitCost => DeviceTable?.ListPrice ?? 0m;
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public decimal Labor => 0m;
}
