using System;

namespace BelveTix.Reports.Circuit.Models.PanelSummary;

/// <summary>
/// Card device information for detail items (circuits/devices) of a panel summary
/// </summary>
public class PanelSummaryCardInfo
{
    /// <summary>
    /// Assembly configuration ID for fetching available power data
    /// </summary>
    public Guid? AssemblyConfigurationId { get; set; }
    
    /// <summary>
    /// Part number of the card
    /// </summary>
    public string? CardPartNo { get; set; }
    
    /// <summary>
    /// Node name (usually the card position/name in the circuit)
    /// </summary>
    public string? NodeName { get; set; }
    
    /// <summary>
    /// Available power from this card (available watts setting)
    /// </summary>
    public decimal? AvailableWatts { get; set; }
    
    /// <summary>
    /// Available current from this card (available amps setting)
    /// </summary>
    public decimal? AvailableCurrent { get; set; }
    
    /// <summary>
    /// Used power from this card (watts consumed by all devices on this card)
    /// </summary>
    public double UsedWatts { get; set; }
    
    /// <summary>
    /// Used current from this card (amps consumed by all devices on this card)
    /// </summary>
    public double UsedAmps { get; set; }
}
