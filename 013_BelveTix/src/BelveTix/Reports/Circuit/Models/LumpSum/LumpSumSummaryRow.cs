/*
 * Flattens one circuit into a summary line. It holds source and circuit names, card and circuit
 * current with spare amounts and percents, wire gauge and resistance, total length and resistance,
 * voltages and drop. The properties match `PointToPointSummaryRow`, but the two are separate
 * types, so one cannot be assigned to the other.
 */
namespace BelveTix.Reports.Circuit.Models.LumpSum;

public class LumpSumSummaryRow
{
    public string Source { get; set; } = string.Empty;

    public string Circuit { get; set; } = string.Empty;

    public string PartNo { get; set; } = string.Empty;

    public string SourceGroup { get; set; } = string.Empty;

    public string CardGroup { get; set; } = string.Empty;

    public double MaxCardCurrent { get; set; }

    public double TotalCardCurrent { get; set; }

    public double SpareCardCurrent { get; set; }

    public double SpareCardCurrentPercent { get; set; }

    public double MaxCircuitCurrent { get; set; }

    public double TotalCircuitCurrent { get; set; }

    public double SpareCircuitCurrent { get; set; }

    public double SpareCircuitCurrentPercent { get; set; }

    /// <summary>
    /// Gauge and resistance are nullable, so a row can carry no cable data.
    /// </summary>
    public int? WireGauge { get; set; }

    public decimal? WireResistance { get; set; }

    public double TotalCircuitLength { get; set; }

    public double TotalCircuitResistance { get; set; }

    public double StartingVoltage { get; set; }

    public double MinOperationalVoltage { get; set; }

    /// <summary>
    /// Unlike the minimum voltage, the warning level is nullable and may be absent.
    /// </summary>
    public double? WarnOperationalVoltage { get; set; }

    public double MaxVoltageDrop { get; set; }

    public double EndOfLineVoltage { get; set; }

    public double VoltageDropPercent { get; set; }

    public Guid CircuitId { get; set; }

    /// <summary>
    /// Both are optional, so a row need not point back to a drawing entity.
    /// </summary>
    public Guid? DrawingId { get; set; }

    public string? EntityHandle { get; set; }
}
