/*
 * Holds the settings of one device template: required quantity and standby, alarm and battery
 * currents, optional electrical, visual and audible figures, labelling, and circuit placement,
 * with virtual links to its group, main circuit type, limit type and voltage type. Non-nullable
 * decimals and booleans read as zero and false when never set, while nullable members stay null,
 * so an unset optional value can be told apart from a real zero.
 */
using System;

namespace jalnenex.serverdb.Models;

public class DeviceTypeTemplate
{
    public Guid DeviceTypeTemplateId { get; set; }

    /// <summary>
    /// Declared non-nullable, yet a new instance holds null here until Name is assigned;
    /// LabelFormat below behaves the same way.
    /// </summary>
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public Guid? TypeId { get; set; }

    public decimal ReqdQuantity { get; set; }

    public decimal ReqdStandbyCurrent { get; set; }

    public decimal ReqdAlarmCurrent { get; set; }

    public bool ShowLabel { get; set; }

    public string LabelFormat { get; set; } = null!;

    public decimal? ReqWatts { get; set; }

    public decimal? Candelas { get; set; }

    public decimal? Temp { get; set; }

    public decimal? Decibels { get; set; }

    public decimal? Cax { get; set; }

    public decimal? Cay { get; set; }

    public decimal? Caz { get; set; }

    public decimal? Dbdisp { get; set; }

    public decimal? Dbdist { get; set; }

    public decimal? Area { get; set; }

    public string? WattString { get; set; }

    public string? CandelaString { get; set; }

    public decimal ReqdBatteryCurrent { get; set; }

    public Guid? MainCircuitTypeId { get; set; }

    public int? CircuitIndex { get; set; }

    public int? VoltageTypeId { get; set; }

    public int? CircuitGroup { get; set; }

    public string? CircuitSubGroup { get; set; }

    public string? CircuitDescription { get; set; }

    public decimal? PassthroughCurrent { get; set; }

    public decimal? Voltage { get; set; }

    public decimal? MinVoltage { get; set; }

    public int? MaxQtyPerCircuit { get; set; }

    public Guid? DeviceTypeTemplateGroupId { get; set; }

    public Guid? VoltageTypeGuid { get; set; }

    public bool? UseDeviceBatteryCurrentValues { get; set; }

    public bool? UseSubPointAddressing { get; set; }

    public decimal? AdditionalCurrentAlarm { get; set; }

    public decimal? AdditionalCurrentStandby { get; set; }

    public decimal? AdditionalWatts { get; set; }

    public bool? ResetCircuitVoltage { get; set; }

    public bool? UseStandbyCurrentForVoltageCalcs { get; set; }
    /// <summary>
    /// These navigations are virtual so a derived class can override them, and each stays null
    /// until it is assigned.
    /// </summary>
    public virtual DeviceTypeTemplateGroup? DeviceTypeTemplateGroup { get; set; }
    public virtual MainCircuitType? MainCircuitType { get; set; }
    public virtual LimitType? Type { get; set; }
    public virtual VoltageType? VoltageType { get; set; }
}
