/*
 * Describes one circuit template: its naming, cable, electrical limits and thresholds, report
 * flags, drawing defaults and battery multipliers. MessagePack stores it as a 41-element array
 * indexed by the Key numbers 0 to 40. Inserting or renumbering a key would shift every later field
 * when reading data written before the change. Several nullable fields get non-null initial
 * values, so a freshly constructed instance differs from one where those fields were left null.
 */
using System;
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models;

/// <summary> Maps to table CircuitTemplates in belvetix </summary>
[MessagePackObject(false)]
[TableName("CircuitTemplates")]
public class CircuitTemplate
{
    [Key(0)]
    public Guid CircuitTemplateId { get; set; }

    [Key(1)]
    public string CircuitName { get; set; }

    [Key(2)]
    public string CircuitLabel { get; set; }

    [Key(3)]
    public Guid? CableId { get; set; }

    /// <summary>
    /// A new instance starts at 0 rather than null, so code that reads null as "unset" will not see
    /// that state on fresh objects.
    /// </summary>
    [Key(4)]
    public decimal? CircuitLimit { get; set; } = 0m;

    [Key(5)]
    public int? ClassId { get; set; }

    [Key(6)]
    public decimal CurrentLimit { get; set; }

    [Key(7)]
    public decimal Voltage { get; set; }

    [Key(8)]
    public decimal Watts { get; set; }

    [Key(9)]
    public bool GenerateCircuitReport { get; set; }

    [Key(10)]
    public string Panel { get; set; }

    [Key(11)]
    public string Building { get; set; }

    [Key(12)]
    public int ReportOrder { get; set; }

    [Key(13)]
    public bool? IncludeInDeviceScheduleReport { get; set; } = false;

    [Key(14)]
    public bool? IncludeInDecibelLossReport { get; set; } = false;

    [Key(15)]
    public bool? TTapWirefill { get; set; }

    [Key(16)]
    public decimal? MaxCircuitLength { get; set; }

    [Key(17)]
    public decimal? MinVoltage { get; set; }

    [Key(18)]
    public decimal? CurrentThreshhold { get; set; }
    
    [Key(19)]
    public decimal? WattThreshhold { get; set; }
    
    [Key(20)]
    public bool? LockAddresses { get; set; } = false;

    [Key(21)]
    public bool? ShowEOL { get; set; } = false;

    [Key(22)]
    public string EOLValueString { get; set; }

    /// <summary>
    /// This field is non-nullable, unlike CableId or MainCircuitTypeId, so it cannot express a
    /// missing link the way those can.
    /// </summary>
    [Key(23)]
    public Guid CircuitTemplateGroupId { get; set; }

    [Key(24)]
    public Guid? ClassGuid { get; set; }

    [Key(25)]
    public bool? UseSubPointAddressing { get; set; } = false;

    [Key(26)]
    public Guid? MainCircuitTypeId { get; set; }

    [Key(27)]
    public Guid? CircuitCategoryId { get; set; }

    [Key(28)]
    public string DefaultLayer { get; set; }

    /// <summary>
    /// Starts at 256 on new instances, while the other int? fields here start as null.
    /// </summary>
    [Key(29)]
    public int? DefaultColorIndex { get; set; } = 256;

    [Key(30)]
    public bool? UsePowerLimitedCurrent { get; set; }

    [Key(31)]
    public decimal? PowerLimitedCurrent { get; set; }

    [Key(32)]
    public decimal? PowerLimitedStandbyCurrent { get; set; }

    [Key(33)]
    public bool? UsePowerLimitedStandbyCurrent { get; set; }

    [Key(34)]
    public int? pnl_LoopTypeId { get; set; }

    [Key(35)]
    public double? BatteryStandbyMultiplier { get; set; }

    [Key(36)]
    public double? BatteryAlarmMultiplier { get; set; }

    [Key(37)]
    public decimal? WarnVoltage { get; set; }

    [Key(38)]
    public double? MaxBranchLength { get; set; }

    [Key(39)]
    public string ChannelCaps { get; set; }

    [Key(40)]
    public int? CircuitLinesStyle { get; set; } 
}
