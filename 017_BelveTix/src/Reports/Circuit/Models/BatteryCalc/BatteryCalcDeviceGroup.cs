/*
 * Describes one group of devices on a circuit for the battery calculation. It holds part details,
 * quantity, standby and alarm currents with their multipliers, optional candela, watt and boost
 * data, and the wire gauge, color, length and voltage-drop values of the group's location.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc
{
    public class BatteryCalcDeviceGroup
    {
        public Guid DeviceId { get; set; }
        public string PartNo { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal StandbyCurrent { get; set; }
        public decimal AlarmCurrent { get; set; }
        /// <summary>
        /// Both multipliers start at 1 when they are not set.
        /// </summary>
        public decimal StandbyMultiplier { get; set; } = 1M;
        public decimal AlarmMultiplier { get; set; } = 1M;
        public string? CandelaString { get; set; }
        public string? WattString { get; set; }
        public bool IsExisting { get; set; }
        public bool IsChildCircuitDevice { get; set; }
        public string? BoostTypeName { get; set; }
        /// <summary>
        /// Both inclusion flags start true, so a new group is marked as included in both until a
        /// caller clears them.
        /// </summary>
        public bool IncludesStandby { get; set; } = true;
        public bool IncludesAlarm { get; set; } = true;
        public bool IsAssemblyPart { get; set; }
        public bool SourceIsDom { get; set; }
        public decimal? AlarmCurrentBoost1 { get; set; }
        public bool? BackAccess { get; set; }
        public string? BasePlateForm { get; set; }
        public Guid? LocationEntityId { get; set; }
        public string? LocationWireGauge { get; set; }
        public string? LocationWireColor { get; set; }
        public decimal? LocationWireLength { get; set; }
        public decimal? LocationVoltageDropPercent { get; set; }
    }
}
