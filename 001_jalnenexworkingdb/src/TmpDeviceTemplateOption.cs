#nullable enable

namespace jalnenex.workingdb;

/// <summary>
/// Temporary table to store device template options during persistence operations
/// This allows tracking which template options are currently selected before deleting records
/// </summary>
public class TmpDeviceTemplateOption
{
    public Guid Id2 { get; set; }

    /// <summary>
    /// Required link back to the device; every other reference on this record is optional.
    /// </summary>
    public Guid DeviceId { get; set; }

    public string DisplayName { get; set; } = null!;

    public Guid? DeviceTypeTemplateId { get; set; }

    public Guid? AssemblyConfigurationId { get; set; }

    public Guid? AssemblyDeviceId { get; set; }

    public string? SelectionGroup { get; set; }

    public string? TemplateName { get; set; }

    /// <summary>
    /// Nullable like IsSelected; consumers must handle null separately from false.
    /// </summary>
    public bool? SingleSelectionOnly { get; set; }

    public string? PartNo { get; set; }

    public Guid? DeviceTypeTemplateGroupId { get; set; }

    public string? AssemblyPartNo { get; set; }

    /// <summary>
    /// Nullable, so a record can hold "not recorded" as well as true or false.
    /// </summary>
    public bool? IsSelected { get; set; }

    public string? Description { get; set; }

    public decimal? Candelas { get; set; }

    public decimal? ReqWatts { get; set; }

    public decimal? ReqdAlarmCurrent { get; set; }

    public string? SelectionGroupPartNo { get; set; }

    public string? AssemblyIdSelectionGroup { get; set; }

    public string? CardName { get; set; }

    /// <summary>
    /// Sort keys the circuit selection dialog orders options by; no column holds them.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string? AssemblyConfigurationName { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public int? Qty300A { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public int? QtyFDA { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public int? QtyOpenSlot { get; set; }
}
