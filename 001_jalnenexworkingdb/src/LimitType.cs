/*
 * Entity describing a limit type: its addressing rules, passthrough flags, battery and comms
 * figures, and the circuits, devices, templates, locked addresses and segment types that refer to
 * it. IsChecked and IsAllowed are not mapped to columns. IsAllowed is true unless
 * PassthroughAddressing is exactly true, so a null value counts as allowed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace jalnenex.workingdb;

public class LimitType
{

    /// <summary>
    /// Nothing sets this value, so it stays null until code assigns it.
    /// </summary>
    [NotMapped]
    public bool? IsChecked { get; set; }
    public Guid TypeId { get; set; }

    public string TypeName { get; set; }

    /// <summary>
    /// A new instance starts addressing at 1, with both odd and even addresses enabled.
    /// </summary>
    public int AddressStart { get; set; } = 1;

    public bool AddressOdd { get; set; } = true;

    public bool AddressEven { get; set; } = true;

    public string AddressFormat { get; set; }

    public bool? PassthroughVoltage { get; set; }

    public bool? PassthroughCurrent { get; set; }

    /// <summary>
    /// This flag, IgnoreCompatibilityCheck and PassthroughAddressing start false, while the other
    /// passthrough flags start null.
    /// </summary>
    public bool? PassthroughLength { get; set; } = false;

    public bool? PassthroughWatts { get; set; }

    public bool? IgnoreCompatibilityCheck { get; set; } = false;

    public bool? PassthroughAddressing { get; set; } = false;

    public double? BatteryStandbyMultiplier { get; set; }

    public double? BatteryAlarmMultiplier { get; set; }

    public int? MaxDevicesBetweenIsolators { get; set; }

    public int? MaxRepeatersInSeries { get; set; }

    public double? CommsUnitLoadAmps { get; set; }

    public double? CommsSourceOhms { get; set; }

    public double? CommsActiveAmps { get; set; }

    public string CommsDropLimits { get; set; }

    public int? DipSwitchBits { get; set; }

    /// <summary>
    /// Every navigation list starts empty, so code can add to a new instance without a null check.
    /// </summary>
    public virtual IList<CircuitLimit> CircuitLimits { get; set; } = new List<CircuitLimit>();

    public virtual IList<CircuitLimitTemplate> CircuitLimitTemplates { get; set; } = new List<CircuitLimitTemplate>();

    public virtual IList<DeviceType> DeviceTypes { get; set; } = new List<DeviceType>();

    public virtual IList<DeviceTypeTemplate> DeviceTypeTemplates { get; set; } = new List<DeviceTypeTemplate>();

    public virtual IList<LockedAddress> LockedAddresses { get; set; } = new List<LockedAddress>();

    public virtual IList<SegmentType> SegmentTypes { get; set; } = new List<SegmentType>();


    /// <summary>A limit type whose devices take addresses of their own (not passed through).</summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public bool IsAllowed => PassthroughAddressing != true;
}
