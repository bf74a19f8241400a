/*
 * Holds battery data for one assembly entity on a drawing, keyed by drawing id and entity handle,
 * with optional part details, standby and alarm currents, and assembly battery figures.
 */
namespace BelveTix.Data.Interfaces;

/// <summary>
///     Information about a battery assembly on a drawing panel
/// </summary>
public class BatterySourceInfo
{
    public Guid DrawingId { get; set; }
    /// <summary>
    /// Defaults to an empty string so a new instance never has a null handle.
    /// </summary>
    public string EntityHandle { get; set; } = string.Empty;
    public string? DeviceLabel { get; set; }
    public string? PartNo { get; set; }
    public int? PartTypeId { get; set; }
    public string? Description { get; set; }
    public decimal? BatteryCalcCurrentStdby { get; set; }
    public decimal? BatteryCalcCurrentAlarm { get; set; }
    public string? AssemblyBatterySizeList { get; set; }
    public int? AssemblyBatteryQuantity { get; set; }
    public string? AssemblyBatteryBoxCapacity { get; set; }
    public decimal? AssemblyTotalAvailableCurrent { get; set; }
}
