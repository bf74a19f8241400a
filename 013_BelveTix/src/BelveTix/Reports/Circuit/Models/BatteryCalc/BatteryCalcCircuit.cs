/*
 * Describes one circuit in a battery calculation: its device groups, node and panel names,
 * optional card amp figures, empty flag, power-limited standby settings and assembly configuration
 * id.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc;

public class BatteryCalcCircuit
{
    public Guid CircuitId { get; set; }

    public string CircuitName { get; set; } = string.Empty;

    public List<BatteryCalcDeviceGroup> DeviceGroups { get; set; } = new List<BatteryCalcDeviceGroup>();

    public string? NodeName { get; set; }

    public string? PanelName { get; set; }

    /// <summary>
    /// Max, used and spare card amps are independent nullable values; nothing here derives one from
    /// the others.
    /// </summary>
    public decimal? MaxCardAmps { get; set; }

    public decimal? UsedCardAmps { get; set; }

    public decimal? SpareCardAmps { get; set; }

    public bool IsEmpty { get; set; }

    public bool UsePowerLimitedCurrent { get; set; }

    public decimal? PowerLimitedStandbyCurrent { get; set; }

    public decimal? CurrentLimit { get; set; }

    public Guid? AssemblyConfigurationId { get; set; }
}
