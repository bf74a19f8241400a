using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.PanelSummary;

public class PanelSummaryCircuitDetail
{
    public Guid CircuitId { get; set; }
    public CircuitCalculationData Calculations { get; set; } = new();
    /// <summary>
    /// Decibel figures are kept apart from the voltage calculations but use the same type.
    /// </summary>
    public CircuitCalculationData DecibelCalculations { get; set; } = new();

    /// <summary>
    /// Names of sub circuits shown under this circuit. The list starts empty, never null.
    /// </summary>
    public List<string> SubCircuitNames { get; set; } = new();

    /// <summary>
    /// When false, the VD section is omitted from both the screen view and
    /// the export (no row block, no separator space).  Driven from
    /// PanelSummaryRenderItem so callers don't have to populate Calculations
    /// when the user has VD turned off.
    /// </summary>
    public bool IncludeVoltageDrop { get; set; }

    /// <summary>
    /// When false, the Peak dB / dB Drop section is omitted from both the
    /// screen view and the export.  Mirrors IncludeVoltageDrop; driven from
    /// Options.ConvertPeakDBToLoudspeakers.
    /// </summary>
    public bool IncludeDecibelLoss { get; set; }

    /// <summary>
    /// Cable info for this circuit (length and resistance)
    /// </summary>
    public CableInfo? Cable { get; set; }
}
