using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.LumpSum;

/// <summary>
/// Represents a row in the Lump Sum report.
/// Shows equipment lists with device quantities only (no cable calculations).
/// </summary>
public class LumpSumRow
{
    public CircuitReportData Circuit { get; set; } = new();
    public CableInfo? Cable { get; set; }

    /// <summary>
    /// All circuit ID for accessing devices on a circuit and it's child circuits.
    /// </summary>
    public List<Guid> AllCircuitIds { get; set; } = new();

    /// <summary>
    /// Devices listed for this row. Each one flags whether it came from a child circuit.
    /// </summary>
    public List<LumpSumDevice> Devices { get; set; } = new();

    /// <summary>
    /// Part numbers of devices that came from child circuits (not directly on this circuit)
    /// </summary>
    public HashSet<string> ChildCircuitPartNumbers { get; set; } = new();
    /// <summary>
    /// Calculations and CardSummary start as empty instances, so readers need no null checks. Only
    /// Cable is nullable and may be absent.
    /// </summary>
    public CircuitCalculationData Calculations { get; set; } = new();
    public CardSummary CardSummary { get; set; } = new();
}
