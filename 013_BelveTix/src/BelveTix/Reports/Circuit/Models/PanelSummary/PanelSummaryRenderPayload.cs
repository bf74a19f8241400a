/*
 * Shapes the data handed to the panel-summary renderer. Each item pairs a row with formatting
 * options, an optional assembly current total and a point-to-point flag. A row wraps the panel's
 * battery calculation and adds per-circuit details and per-card usage.
 */
namespace BelveTix.Reports.Circuit.Models.PanelSummary;

public sealed class PanelSummaryRenderPayload
{
    public List<PanelSummaryRenderItem> Items { get; set; } = [];
}

public sealed class PanelSummaryRenderItem
{
    public PanelSummaryRow Data { get; set; } = new();

    public PanelSummaryFormattingOptions Options { get; set; } = new();

    public decimal? AssemblyTotalAvailableCurrent { get; set; }

    public bool UsePointToPointCalc { get; set; }
}

public class PanelSummaryRow
{
    public BatteryCalc.BatteryCalcRow BatteryCalc { get; set; } = new();

    public List<PanelSummaryCircuitDetail> CircuitDetails { get; set; } = [];

    public List<PanelSummaryCardInfo> Cards { get; set; } = [];
}

public class PanelSummaryCircuitDetail
{
    public Guid CircuitId { get; set; }

    public CircuitCalculationData Calculations { get; set; } = new();

    /// <summary>
    /// Voltage-drop and decibel results sit in separate `CircuitCalculationData` objects, and these
    /// flags mark which ones apply.
    /// </summary>
    public bool IncludeVoltageDrop { get; set; }

    public bool IncludeDecibelLoss { get; set; }

    public CircuitCalculationData DecibelCalculations { get; set; } = new();

    public List<string> SubCircuitNames { get; set; } = [];

    public CableInfo? Cable { get; set; }
}

public class PanelSummaryCardInfo
{
    public Guid? AssemblyConfigurationId { get; set; }

    public string? CardPartNo { get; set; }

    public string? NodeName { get; set; }

    /// <summary>
    /// Available figures are nullable decimals, while used figures are non-null doubles, so
    /// comparing them needs a cast and a null check.
    /// </summary>
    public decimal? AvailableWatts { get; set; }

    public decimal? AvailableCurrent { get; set; }

    public double UsedWatts { get; set; }

    public double UsedAmps { get; set; }
}
