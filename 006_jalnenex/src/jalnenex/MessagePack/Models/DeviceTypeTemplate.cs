/*
 * Describes a device type template as a MessagePack object with 41 properties keyed 0 through 40
 * without gaps, named DeviceTypeTemplates through a TableName attribute. It holds the label,
 * electrical and circuit values that a DeviceType also holds, plus an optional
 * DeviceTypeTemplateGroupId, but has no device, drawing, hidden or lock fields.
 */
using System;
using jalnenex.MessagePack.Attributes;
using MessagePack;

namespace jalnenex.MessagePack.Models
{
    /// <summary>
    /// Key numbers are array positions, so existing keys must keep their numbers; they do not match
    /// DeviceType's, where the same names sit one key higher through MaxQtyPerCircuit (31 here, 32
    /// there).
    /// </summary>
    [MessagePackObject]
    [TableName("DeviceTypeTemplates")]
    public class DeviceTypeTemplate
    {
        [Key(0)] public Guid DeviceTypeTemplateId { get; set; }
        [Key(1)] public string Name { get; set; }
        [Key(2)] public string Description { get; set; }
        [Key(3)] public Guid? TypeId { get; set; }
        /// <summary>
        /// New templates start with ReqdQuantity 1, ShowLabel true and LabelFormat set to the
        /// literal "[DEFAULT]".
        /// </summary>
        [Key(4)] public decimal ReqdQuantity { get; set; } = 1;
        [Key(5)] public decimal ReqdStandbyCurrent { get; set; }
        [Key(6)] public decimal ReqdAlarmCurrent { get; set; }
        [Key(7)] public bool ShowLabel { get; set; } = true;
        [Key(8)] public string LabelFormat { get; set; } = "[DEFAULT]";
        [Key(9)] public decimal? ReqWatts { get; set; } = 0;
        [Key(10)] public decimal? Candelas { get; set; } = 0;
        [Key(11)] public decimal? Temp { get; set; } = 0;
        [Key(12)] public decimal? Decibels { get; set; } = 0;
        [Key(13)] public decimal? CAX { get; set; } = 0;
        [Key(14)] public decimal? CAY { get; set; } = 0;
        [Key(15)] public decimal? CAZ { get; set; } = 0;
        [Key(16)] public decimal? DBDisp { get; set; } = 0;
        [Key(17)] public decimal? DBDist { get; set; } = 0;
        [Key(18)] public decimal? Area { get; set; } = 0;
        [Key(19)] public string WattString { get; set; }
        [Key(20)] public string CandelaString { get; set; }
        [Key(21)] public decimal ReqdBatteryCurrent { get; set; }
        [Key(22)] public Guid? MainCircuitTypeId { get; set; }
        [Key(23)] public int? CircuitIndex { get; set; }
        [Key(24)] public int? VoltageTypeId { get; set; }
        [Key(25)] public int? CircuitGroup { get; set; } = 0;
        [Key(26)] public string CircuitSubGroup { get; set; }
        [Key(27)] public string CircuitDescription { get; set; }
        [Key(28)] public decimal? PassthroughCurrent { get; set; } = 0;
        [Key(29)] public decimal? Voltage { get; set; } = 0;
        [Key(30)] public decimal? MinVoltage { get; set; } = 0;
        [Key(31)] public int? MaxQtyPerCircuit { get; set; } = 0;
        /// <summary>
        /// Key 32 holds a group id here, whereas key 32 in DeviceType holds MaxQtyPerCircuit.
        /// </summary>
        [Key(32)] public Guid? DeviceTypeTemplateGroupId { get; set; }
        [Key(33)] public Guid? VoltageTypeGuid { get; set; }
        [Key(34)] public bool? UseDeviceBatteryCurrentValues { get; set; }
        /// <summary>
        /// UseSubPointAddressing starts as false rather than null, unlike the other nullable flags
        /// in this class.
        /// </summary>
        [Key(35)] public bool? UseSubPointAddressing { get; set; } = false;
        [Key(36)] public decimal? AdditionalCurrentAlarm { get; set; }
        [Key(37)] public decimal? AdditionalCurrentStandby { get; set; }
        [Key(38)] public decimal? AdditionalWatts { get; set; }
        [Key(39)] public bool? ResetCircuitVoltage { get; set; }
        [Key(40)] public bool? UseStandbyCurrentForVoltageCalcs { get; set; }
    }
}
