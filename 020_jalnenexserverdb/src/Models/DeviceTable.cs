/*
 * Holds one device record as an entity: mostly nullable scalar columns, plus navigation properties
 * to block definitions, categories, a manufacturer, a product line and several collections.
 * Collection navigations start as empty lists, so a new instance can be enumerated or added to
 * without null checks. Reference navigations stay null until they are assigned or loaded.
 * IsSelected is the only member excluded from mapping and exists only in memory.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.serverdb.Models;

/// <summary>
/// Every navigation property is declared virtual, which lets proxy-based lazy loading override it
/// when that feature is configured.
/// </summary>
public class DeviceTable
{
    /// <summary>
    /// The only Guid here that is not nullable, so every instance carries an identifier value.
    /// </summary>
    public Guid DeviceId { get; set; }

    /// <summary>
    /// Nullable, so a device may exist with no block reference. The same holds for PtpBlockId and
    /// RiserBlockId.
    /// </summary>
    public Guid? BlockId { get; set; }

    public string PartNo { get; set; }

    public int? ReportSequence { get; set; }

    public string DefaultLayer { get; set; }

    public int? DefaultColor { get; set; }

    public decimal? DefaultScale { get; set; }

    public bool? ExcludeFromReport { get; set; }

    public bool? ExcludeFromRiser { get; set; }

    public Guid? PtpBlockId { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Manufacturer, category, subcategories and product line each appear twice, as an int id here
    /// and as a Guid further down. Nothing in this class keeps the two forms in step, so code that
    /// changes one must update the other itself.
    /// </summary>
    public int? ManufacturerId { get; set; }

    public int? CategoryId { get; set; }

    public int? SubCategory1Id { get; set; }

    public int? SubCategory2Id { get; set; }

    public int? SubCategory3Id { get; set; }

    public int? ProductLineId { get; set; }

    public Guid? RiserBlockId { get; set; }

    public string Model { get; set; }

    public string Approvals { get; set; }

    public string Ulc { get; set; }

    public string Ul { get; set; }

    public string Fm { get; set; }

    public string Csfm { get; set; }

    public string Nycbsa { get; set; }

    public string Nycmea { get; set; }

    public string Chicago { get; set; }

    public int? VoltageTypeId { get; set; }

    public bool? IsPassThrough { get; set; }

    public int? PartTypeId { get; set; }

    public Guid? ManufacturerGuid { get; set; }

    public bool? IncludeInBatteryCalc { get; set; }

    public bool? IncludeInOriginLoadingReport { get; set; }

    public Guid? CategoryGuid { get; set; }

    public Guid? SubCategory1Guid { get; set; }

    public Guid? SubCategory2Guid { get; set; }

    public Guid? SubCategory3Guid { get; set; }

    public Guid? ProductLineGuid { get; set; }

    public bool? IsCeilingMount { get; set; }

    public int? BlockOrientation { get; set; }

    public string Size { get; set; }

    public string Mounting { get; set; }

    public string Trim { get; set; }

    public string DynDefaultDeviceString { get; set; }

    public string DynDelimitedDeviceString { get; set; }

    public decimal? ListPrice { get; set; }

    public decimal? HoleQty { get; set; }

    /// <summary>
    /// Nothing in this class sets these user names or the two timestamps below, so callers must
    /// fill them on create and edit.
    /// </summary>
    public string CreatedByUser { get; set; }

    public string EditiedByUser { get; set; }

    public DateTime? LastEditDateTime { get; set; }

    public DateTime? CreatedDateTime { get; set; }

    public int? DefaultColumn { get; set; }

    public string Notes { get; set; }

    public decimal? BatteryCalcCurrentAlarm { get; set; }

    public decimal? AssemblyTotalAvailableCurrent { get; set; }

    public decimal? AssemblyTotalAvailableWatts { get; set; }

    public string AssemblyBatterySizeList { get; set; }

    public bool? GenerateBatteryCalculation { get; set; }

    public decimal? BatteryCalcCurrentStdby { get; set; }

    public long? SystemCompatibilityId { get; set; }

    public string Box { get; set; }

    public int? DefaultColorIndex { get; set; }

    public decimal? AdditionalCurrentAlarm { get; set; }

    public decimal? AdditionalCurrentStandby { get; set; }

    public decimal? AdditionalWatts { get; set; }

    public bool? ResetCircuitVoltage { get; set; }

    public decimal? MinimumVoltage { get; set; }

    public decimal? RequiredVoltage { get; set; }

    public string PdffilePath { get; set; }

    public string DetailDwgfilePath { get; set; }

    public int? AssemblyBatteryQuantity { get; set; }

    public string AssemblyBatteryBoxCapacity { get; set; }

    public bool? ExcludeFromLegend { get; set; }

    public int? AddressQuantity { get; set; }

    public int? RequiredConnectionQty { get; set; }

    public int? UnitLoads { get; set; }

    public string ChannelRole { get; set; }

    /// <summary>
    /// The base function and point type ids each have four numbered variants. Nothing here links
    /// the variants to PnlUseSubAddress or PnlSubAddressStart; any such rule lives with the
    /// callers.
    /// </summary>
    public int? PnlFunctionTypeId { get; set; }

    public int? PnlPointTypeId { get; set; }

    public int? PnlFunctionTypeIdSub1 { get; set; }

    public int? PnlFunctionTypeIdSub2 { get; set; }

    public int? PnlFunctionTypeIdSub3 { get; set; }

    public int? PnlFunctionTypeIdSub4 { get; set; }

    public int? PnlPointTypeIdSub1 { get; set; }

    public int? PnlPointTypeIdSub2 { get; set; }

    public int? PnlPointTypeIdSub3 { get; set; }

    public int? PnlPointTypeIdSub4 { get; set; }

    public bool? PnlUseSubAddress { get; set; }

    public int? PnlSubAddressStart { get; set; }

    public string PnlModel { get; set; }

    public bool? pnl_AllowCrossTypePassthrough { get; set; }

    /// <summary>
    /// Two collections of the same entity type mean AssemblyPartsTable refers to a device through
    /// two separate relationships, one per collection. Adding a row to the wrong collection
    /// attaches the device in the other role.
    /// </summary>
    public virtual ICollection<AssemblyPartsTable> AssemblyPartsTableAssemblyDevices { get; set; } = new List<AssemblyPartsTable>();

    public virtual ICollection<AssemblyPartsTable> AssemblyPartsTableSubPartDevices { get; set; } = new List<AssemblyPartsTable>();

    public virtual DefaultBlockDefinition Block { get; set; }

    public virtual ICollection<CircuitTemplateDevice> CircuitTemplateDevices { get; set; } = new List<CircuitTemplateDevice>();

    /// <summary>
    /// Category and the three subcategory navigations below all share the Category type, so each is
    /// told apart only by its own relationship.
    /// </summary>
    public virtual Category Category { get; set; }

    public virtual ICollection<CustomPropertiesTable> CustomPropertiesTables { get; set; } = new List<CustomPropertiesTable>();

    public virtual ICollection<DeviceDetail> DeviceDetails { get; set; } = new List<DeviceDetail>();

    public virtual ICollection<DeviceTypeTemplateDevice> DeviceTypeTemplateDevices { get; set; } = new List<DeviceTypeTemplateDevice>();

    public virtual Manufacturer Manufacturer { get; set; }

    public virtual ProductLine ProductLine { get; set; }

    public virtual DefaultBlockDefinition PtpBlock { get; set; }

    public virtual DefaultBlockDefinition RiserBlock { get; set; }

    public virtual Category SubCategory1 { get; set; }

    public virtual Category SubCategory2 { get; set; }

    public virtual Category SubCategory3 { get; set; }

    public virtual ICollection<TemplateDevice> TemplateDevices { get; set; } = new List<TemplateDevice>();

    /// <summary>
    /// Because it is NotMapped, the flag is never stored or loaded and reads false on every freshly
    /// materialised instance. This makes it suitable only for transient UI state.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public bool IsSelected { get; set; }
}
