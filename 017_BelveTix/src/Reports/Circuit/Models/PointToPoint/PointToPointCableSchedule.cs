using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models.PointToPoint;

public class PointToPointRow
{
    /// <summary>
    /// Nullable; a row may have no cable data.
    /// </summary>
    public CableInfo? Cable { get; set; }

    /// <summary>
    /// Complete circuit report data with network nodes and wires
    /// </summary>
    public CircuitReportData Circuit { get; set; } = new();

    /// <summary>
    /// Holds every circuit id the row covers, kept apart from Circuit.
    /// </summary>
    public List<Guid> AllCircuitIds { get; set; } = new();

    /// <summary>
    /// Devices in the circuit
    /// </summary>
    public List<PointToPointDevice> Devices { get; set; } = new();

    /// <summary>
    /// Aggregated circuit calculations
    /// </summary>
    public CircuitCalculationData Calculations { get; set; } = new();

    /// <summary>
    /// Card and panel summary data
    /// </summary>
    public CardSummary CardSummary { get; set; } = new();
}


/// <summary>
/// Groups the summary rows with the formatting and sheet name used to render them as one worksheet.
/// </summary>
public sealed class PointToPointSummaryRenderPayload
{
    public List<PointToPointSummaryRow> Rows { get; set; } = [];
    public PointToPointFormattingOptions Options { get; set; } = new();
    /// <summary>
    /// Used when the caller does not set a worksheet name.
    /// </summary>
    public string WorksheetName { get; set; } = "Point-to-Point";
}

public class PointToPointSummaryRow
{
    // ==================== IDENTIFICATION ====================

    /// <summary>
    /// Panel Name of the source panel.
    /// </summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// Circuit name/number.
    /// </summary>
    public string Circuit { get; set; } = string.Empty;

    /// <summary>
    /// Part number of the circuit card.
    /// </summary>
    public string PartNo { get; set; } = string.Empty;

    /// <summary>
    /// Grouping keys for the source panel and the card; empty when not set.
    /// </summary>
    public string SourceGroup { get; set; } = string.Empty;
    public string CardGroup { get; set; } = string.Empty;

    // ==================== CARD CURRENT MEASUREMENTS ====================

    /// <summary>
    /// Maximum card current in amperes.
    /// </summary>
    public double MaxCardCurrent { get; set; }

    /// <summary>
    /// Total card current in amperes.
    /// </summary>
    public double TotalCardCurrent { get; set; }

    /// <summary>
    /// Spare card current in amperes.
    /// </summary>
    public double SpareCardCurrent { get; set; }

    /// <summary>
    /// Spare card current as percentage.
    /// </summary>
    public double SpareCardCurrentPercent { get; set; }

    // ==================== CIRCUIT CURRENT MEASUREMENTS ====================

    /// <summary>
    /// Maximum circuit current in amperes.
    /// </summary>
    public double MaxCircuitCurrent { get; set; }

    /// <summary>
    /// Total circuit current in amperes.
    /// </summary>
    public double TotalCircuitCurrent { get; set; }

    /// <summary>
    /// Spare circuit current in amperes.
    /// </summary>
    public double SpareCircuitCurrent { get; set; }

    /// <summary>
    /// Spare circuit current as percentage.
    /// </summary>
    public double SpareCircuitCurrentPercent { get; set; }

    // ==================== WIRE INFORMATION ====================

    /// <summary>
    /// Conductor gauge (AWG).
    /// </summary>
    public int? WireGauge { get; set; }

    /// <summary>
    /// The Wire Resistance of the conductors in ohms per meter
    /// </summary>
    public decimal? WireResistance { get; set; }

    /// <summary>
    /// Total circuit wire length in meters.
    /// </summary>
    public double TotalCircuitLength { get; set; }

    /// <summary>
    /// Total circuit wire resistance in ohms.
    /// </summary>
    public double TotalCircuitResistance { get; set; }

    // ==================== VOLTAGE MEASUREMENTS ====================

    /// <summary>
    /// Starting system voltage (source voltage).
    /// </summary>
    public double StartingVoltage { get; set; }

    /// <summary>
    /// Minimum operational voltage threshold.
    /// </summary>
    public double MinOperationalVoltage { get; set; }

    /// <summary>
    /// Nullable, unlike MinOperationalVoltage, so a row may carry no warning threshold.
    /// </summary>
    public double? WarnOperationalVoltage { get; set; }

    /// <summary>
    /// Maximum allowable voltage drop.
    /// </summary>
    public double MaxVoltageDrop { get; set; }

    /// <summary>
    /// Voltage at the end of the line after all devices.
    /// </summary>
    public double EndOfLineVoltage { get; set; }

    /// <summary>
    /// Voltage drop as percentage of starting voltage.
    /// </summary>
    public double VoltageDropPercent { get; set; }

    /// <summary>
    /// Reference to the full circuit for interactive features.
    /// </summary>
    public Guid CircuitId { get; set; }

    /// <summary>
    /// Null when the circuit is not tied to a drawing.
    /// </summary>
    public Guid? DrawingId { get; set; }

    /// <summary>
    /// Reference to the circuit card entity.
    /// </summary>
    public string? EntityHandle { get; set; }
}
