/*
 * Groups devices of one part under a device id, with quantity, standby and alarm currents, and
 * multipliers defaulting to 1. It also carries optional candela and watt strings, existing and
 * child-circuit flags, and a boost type name.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc;

public class BatteryCalcDeviceGroup
{
    public Guid DeviceId { get; set; }

    public string PartNo { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public int Quantity { get; set; }

    public decimal StandbyCurrent { get; set; }

    public decimal AlarmCurrent { get; set; }

    public decimal StandbyMultiplier { get; set; } = 1m;

    public decimal AlarmMultiplier { get; set; } = 1m;

    public string? CandelaString { get; set; }

    public string? WattString { get; set; }

    public bool IsExisting { get; set; }

    public bool IsChildCircuitDevice { get; set; }

    public string? BoostTypeName { get; set; }
}
