/*
 * Describes a limit type: its name and key, how addresses are numbered and formatted, which
 * electrical and addressing values pass through, battery multipliers, comms and series limits, and
 * DIP switch width. CircuitLimitTemplates and DeviceTypeTemplates collect the records tied to it,
 * each starting as an empty list.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.serverdb.Models;

public class LimitType
{
    public string TypeName { get; set; } = null!;

    public Guid TypeId { get; set; }

    public int AddressStart { get; set; }

    public bool AddressOdd { get; set; }

    public bool AddressEven { get; set; }

    public string AddressFormat { get; set; } = null!;

    /// <summary>
    /// The pass-through flags are bool?, so null is a third state separate from false.
    /// </summary>
    public bool? PassthroughVoltage { get; set; }

    public bool? PassthroughCurrent { get; set; }

    public bool? PassthroughLength { get; set; }

    public bool? PassthroughWatts { get; set; }

    public bool? PassthroughAddressing { get; set; }

    /// <summary>
    /// Battery and comms figures are double while DeviceTypeTemplate stores currents as decimal, so
    /// mixing the two in arithmetic needs an explicit cast.
    /// </summary>
    public double? BatteryStandbyMultiplier { get; set; }

    public double? BatteryAlarmMultiplier { get; set; }

    public int? MaxDevicesBetweenIsolators { get; set; }

    public int? MaxRepeatersInSeries { get; set; }

    public double? CommsUnitLoadAmps { get; set; }

    public double? CommsSourceOhms { get; set; }

    public double? CommsActiveAmps { get; set; }

    public string? CommsDropLimits { get; set; }

    public int? DipSwitchBits { get; set; }

    public bool? IgnoreCompatibilityCheck { get; set; }
    public virtual ICollection<CircuitLimitTemplate> CircuitLimitTemplates { get; set; } = new List<CircuitLimitTemplate>();

    public virtual ICollection<DeviceTypeTemplate> DeviceTypeTemplates { get; set; } = new List<DeviceTypeTemplate>();
}
