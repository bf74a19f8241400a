/*
 * Flattens one circuit into a point-to-point summary line: card and circuit current with spare
 * amounts and percents, wire data, length, resistance, voltages and drop. It mirrors
 * `LumpSumSummaryRow` property for property, yet is a distinct type with no conversion between the
 * two.
 */
namespace BelveTix.Reports.Circuit.Models.PointToPoint;

public class PointToPointSummaryRow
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

    public int? WireGauge { get; set; }

    public decimal? WireResistance { get; set; }

    public double TotalCircuitLength { get; set; }

    public double TotalCircuitResistance { get; set; }

    public double StartingVoltage { get; set; }

    /// <summary>
    /// The minimum voltage is always set, while the warning level is nullable and may be missing.
    /// </summary>
    public double MinOperationalVoltage { get; set; }

    public double? WarnOperationalVoltage { get; set; }

    public double MaxVoltageDrop { get; set; }

    public double EndOfLineVoltage { get; set; }

    public double VoltageDropPercent { get; set; }

    public Guid CircuitId { get; set; }

    /// <summary>
    /// Drawing id and entity handle are optional, so a row may not link back to a drawing entity.
    /// </summary>
    public Guid? DrawingId { get; set; }

    public string? EntityHandle { get; set; }
}
