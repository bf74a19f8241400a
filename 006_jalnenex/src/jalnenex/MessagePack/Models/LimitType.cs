/*
 * Serializable type record holding addressing settings, passthrough flags and optional electrical
 * and battery limits, encoded by MessagePack as an array in Key order. Property initializers set
 * defaults for instances built with new; values read during deserialization overwrite them.
 */
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("LimitTypes")]
    [global::MessagePack.MessagePackObject(false)]
    public class LimitType
    {
        public LimitType() { }

        [global::MessagePack.Key(0)] public string TypeName { get; set; }
        [global::MessagePack.Key(1)] public System.Guid TypeId { get; set; }
        /// <summary>
        /// Addressing defaults: numbering starts at 1, both odd and even are allowed, and the
        /// format string is "###".
        /// </summary>
        [global::MessagePack.Key(2)] public int AddressStart { get; set; } = 1;
        [global::MessagePack.Key(3)] public bool AddressOdd { get; set; } = true;
        [global::MessagePack.Key(4)] public bool AddressEven { get; set; } = true;
        [global::MessagePack.Key(5)] public string AddressFormat { get; set; } = "###";
        /// <summary>
        /// Passthrough defaults differ: voltage, current and watts start true, while length and
        /// addressing start false.
        /// </summary>
        [global::MessagePack.Key(6)] public bool? PassthroughVoltage { get; set; } = true;
        [global::MessagePack.Key(7)] public bool? PassthroughCurrent { get; set; } = true;
        [global::MessagePack.Key(8)] public bool? PassthroughLength { get; set; } = false;
        [global::MessagePack.Key(9)] public bool? PassthroughWatts { get; set; } = true;
        [global::MessagePack.Key(10)] public bool? IgnoreCompatibilityCheck { get; set; } = false;
        [global::MessagePack.Key(11)] public bool? PassthroughAddressing { get; set; } = false;
        /// <summary>
        /// From key 12 on, every property is nullable with no initializer, so each starts as null.
        /// </summary>
        [global::MessagePack.Key(12)] public double? BatteryStandbyMultiplier { get; set; }
        [global::MessagePack.Key(13)] public double? BatteryAlarmMultiplier { get; set; }
        [global::MessagePack.Key(14)] public int? MaxDevicesBetweenIsolators { get; set; }
        [global::MessagePack.Key(15)] public int? MaxRepeatersInSeries { get; set; }
        [global::MessagePack.Key(16)] public double? CommsUnitLoadAmps { get; set; }
        [global::MessagePack.Key(17)] public double? CommsSourceOhms { get; set; }
        [global::MessagePack.Key(18)] public double? CommsActiveAmps { get; set; }
        /// <summary>
        /// Drop limits are held as one string; this type does not parse it.
        /// </summary>
        [global::MessagePack.Key(19)] public string CommsDropLimits { get; set; }
        [global::MessagePack.Key(20)] public int? DipSwitchBits { get; set; }
    }
}
