/*
 * Describes one device type as a MessagePack object whose 47 properties carry integer keys 0
 * through 46 with no gaps, and it is named DeviceTypes through a TableName attribute. Besides an
 * optional DeviceTypeTemplateId, it holds the same values as DeviceTypeTemplate plus a DeviceId
 * and the fields EntityHandle, DrawingId, AssemblyConfigurationId, IsHidden and IsLocked.
 */
using System;
using jalnenex.MessagePack.Attributes;
using MessagePack;

namespace jalnenex.MessagePack.Models
{
    /// <summary>
    /// Integer keys fix each property's position in the serialized array, so renumbering or reusing
    /// a key changes how existing payloads are read; a new property needs an unused key number.
    /// </summary>
    [MessagePackObject]
    [TableName("DeviceTypes")]
    public class DeviceType
    {
        [Key(0)] public Guid DeviceTypeId { get; set; }
        /// <summary>
        /// Because DeviceId takes key 1, every shared field from Name through MaxQtyPerCircuit sits
        /// one key higher than in DeviceTypeTemplate (Name is 2 here and 1 there), so bytes of one
        /// class cannot be read as the other.
        /// </summary>
        [Key(1)] public Guid DeviceId { get; set; }
        [Key(2)] public string Name { get; set; }
        [Key(3)] public string Description { get; set; }
        [Key(4)] public Guid? TypeId { get; set; }
        /// <summary>
        /// A new instance starts with a quantity of 1, while the plain decimal currents below start
        /// at 0.
        /// </summary>
        [Key(5)] public decimal ReqdQuantity { get; set; } = 1;
        [Key(6)] public decimal ReqdStandbyCurrent { get; set; }
        [Key(7)] public decimal ReqdAlarmCurrent { get; set; }
        [Key(8)] public bool ShowLabel { get; set; } = true;
        [Key(9)] public string LabelFormat { get; set; } = "[DEFAULT]";
        /// <summary>
        /// These nullable values start at 0 rather than null, so null appears only when it is
        /// assigned or comes from data.
        /// </summary>
        [Key(10)] public decimal? ReqWatts { get; set; } = 0;
        [Key(11)] public decimal? Candelas { get; set; } = 0;
        [Key(12)] public decimal? Temp { get; set; } = 0;
        [Key(13)] public decimal? Decibels { get; set; } = 0;
        [Key(14)] public decimal? CAX { get; set; } = 0;
        [Key(15)] public decimal? CAY { get; set; } = 0;
        [Key(16)] public decimal? CAZ { get; set; } = 0;
        [Key(17)] public decimal? DBDisp { get; set; } = 0;
        [Key(18)] public decimal? DBDist { get; set; } = 0;
        [Key(19)] public decimal? Area { get; set; } = 0;
        [Key(20)] public string WattString { get; set; }
        [Key(21)] public string CandelaString { get; set; }
        [Key(22)] public decimal ReqdBatteryCurrent { get; set; }
        [Key(23)] public Guid? MainCircuitTypeId { get; set; }
        [Key(24)] public int? CircuitIndex { get; set; }
        [Key(25)] public int? VoltageTypeId { get; set; }
        [Key(26)] public int? CircuitGroup { get; set; } = 0;
        [Key(27)] public string CircuitSubGroup { get; set; }
        [Key(28)] public string CircuitDescription { get; set; }
        [Key(29)] public decimal? PassthroughCurrent { get; set; } = 0;
        [Key(30)] public decimal? Voltage { get; set; } = 0;
        [Key(31)] public decimal? MinVoltage { get; set; } = 0;
        [Key(32)] public int? MaxQtyPerCircuit { get; set; } = 0;
        [Key(33)] public Guid? DeviceTypeTemplateId { get; set; }
        [Key(34)] public string EntityHandle { get; set; }
        [Key(35)] public Guid? DrawingId { get; set; }
        [Key(36)] public Guid? AssemblyConfigurationId { get; set; }
        [Key(37)] public Guid? VoltageTypeGuid { get; set; }
        [Key(38)] public bool? IsHidden { get; set; }
        [Key(39)] public bool? IsLocked { get; set; }
        [Key(40)] public bool? UseDeviceBatteryCurrentValues { get; set; }
        [Key(41)] public bool? UseSubPointAddressing { get; set; } = false;
        [Key(42)] public decimal? AdditionalCurrentAlarm { get; set; }
        [Key(43)] public decimal? AdditionalCurrentStandby { get; set; }
        [Key(44)] public decimal? AdditionalWatts { get; set; }
        [Key(45)] public bool? ResetCircuitVoltage { get; set; }
        [Key(46)] public bool? UseStandbyCurrentForVoltageCalcs { get; set; }
    }
}
