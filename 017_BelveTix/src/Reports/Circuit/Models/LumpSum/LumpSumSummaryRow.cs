using System;

namespace BelveTix.Reports.Circuit.Models.LumpSum;

/// <summary>
/// Represents a single row in the lump sum report result.
/// The base columns are fixed, additional columns are managed dynamically via the DataTable.
/// </summary>
public class LumpSumSummaryRow
{
    /// <summary>
    /// Source, is drawing or assembly
    /// </summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// Circuit name
    /// </summary>
    public string Circuit { get; set; } = string.Empty;

    /// <summary>
    /// Device details
    /// </summary>
    public string PartNo { get; set; } = string.Empty;

    /// <summary>
    /// Source group, for aggregating source columns
    /// </summary>
    public string SourceGroup { get; set; } = string.Empty;

    /// <summary>
    /// Card group, for aggregating device columns
    /// </summary>
    public string CardGroup { get; set; } = string.Empty;

    // BatteryCalc aggregated properties
    public double MaxCardCurrent { get; set; }
    /// <summary>
    /// Card and circuit current each carry a maximum, total, spare and spare percentage, kept as
    /// separate figures.
    /// </summary>
    public double TotalCardCurrent { get; set; }
    public double SpareCardCurrent { get; set; }
    public double SpareCardCurrentPercent { get; set; }
    public double MaxCircuitCurrent { get; set; }
    public double TotalCircuitCurrent { get; set; }
    public double SpareCircuitCurrent { get; set; }
    public double SpareCircuitCurrentPercent { get; set; }
    /// <summary>
    /// Gauge and resistance are nullable so that a missing wire value stays distinct from zero.
    /// </summary>
    public int? WireGauge { get; set; }
    public decimal? WireResistance { get; set; }
    public double TotalCircuitLength { get; set; }
    public double TotalCircuitResistance { get; set; }
    public double StartingVoltage { get; set; }
    public double MinOperationalVoltage { get; set; }
    /// <summary>
    /// Unlike the minimum voltage, the warning voltage is nullable, so having no warning level
    /// differs from 0 V.
    /// </summary>
    public double? WarnOperationalVoltage { get; set; }
    public double MaxVoltageDrop { get; set; }
    public double EndOfLineVoltage { get; set; }
    public double VoltageDropPercent { get; set; }

    // Entity identification for selection
    public Guid CircuitId { get; set; }
    /// <summary>
    /// CircuitId is always a Guid value and is Guid.Empty when unset. The drawing id and handle may
    /// be null.
    /// </summary>
    public Guid? DrawingId { get; set; }
    public string? EntityHandle { get; set; }
}
