/*
 * Carries one circuit's settings as a MessagePack array of 41 slots, keys 0 to 40, where each
 * nullable member is written as nil when it holds null. CableId and ClassGuid share their names
 * and types with members of Cable and CircuitClass, and ClassId matches CircuitClass.ClassId in
 * the same way.
 */
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("Circuits")]
    [MessagePackObject(keyAsPropertyName: false)]
    public class Circuit
    {
        [Key(0)]
        public Guid CircuitId { get; set; }

        [Key(1)]
        public string CircuitName { get; set; }

        [Key(2)]
        public string CircuitLabel { get; set; }

        [Key(3)]
        public Guid? CableId { get; set; }

        /// <summary>
        /// Despite its name this is a nullable number, not the CircuitLimit model; a circuit
        /// constructed in code starts at 0 instead of null.
        /// </summary>
        [Key(4)]
        public decimal? CircuitLimit { get; set; } = 0;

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

        /// <summary>
        /// Several nullable flags start as false, so a circuit built in code reads as explicitly
        /// off, and these flags are written as nil only after being set to null.
        /// </summary>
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

        [Key(23)]
        public Guid? CircuitTemplateId { get; set; }

        [Key(24)]
        public Guid? DrawingId { get; set; }

        [Key(25)]
        public string EntityHandle { get; set; }

        [Key(26)]
        public Guid? AssemblyConfigurationId { get; set; }

        [Key(27)]
        public Guid? ClassGuid { get; set; }

        [Key(28)]
        public bool? IsHidden { get; set; }

        [Key(29)]
        public bool? IsLocked { get; set; }

        [Key(30)]
        public bool? UseSubPointAddressing { get; set; } = false;

        [Key(31)]
        public bool? OverrideTemplate { get; set; } = false;

        [Key(32)]
        public string DefaultLayer { get; set; }

        /// <summary>
        /// A new circuit starts with an index of 256; nothing here checks the value against any
        /// range.
        /// </summary>
        [Key(33)]
        public int? DefaultColorIndex { get; set; } = 256;

        [Key(34)]
        public bool? UsePowerLimitedCurrent { get; set; }

        [Key(35)]
        public decimal? PowerLimitedCurrent { get; set; }

        [Key(36)]
        public decimal? PowerLimitedStandbyCurrent { get; set; }

        [Key(37)]
        public bool? UsePowerLimitedStandbyCurrent { get; set; }

        /// <summary>
        /// These two multipliers use double while the other non-integer members use decimal, so
        /// changing either type changes what is written for key 38 or 39.
        /// </summary>
        [Key(38)]
        public double? BatteryStandbyMultiplier { get; set; }

        [Key(39)]
        public double? BatteryAlarmMultiplier { get; set; }

        [Key(40)]
        public decimal? WarnVoltage { get; set; }
    }
}
