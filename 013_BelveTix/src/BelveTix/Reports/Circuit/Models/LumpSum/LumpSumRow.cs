/*
 * Gathers one lump-sum circuit's cable, circuit data, the ids of all circuits it covers, device
 * lines, calculations, card summary, and the part numbers that come from child circuits.
 */
namespace BelveTix.Reports.Circuit.Models.LumpSum;

public class LumpSumRow
{
    public CableInfo? Cable { get; set; }

    public CircuitReportData Circuit { get; set; } = new CircuitReportData();

    public List<Guid> AllCircuitIds { get; set; } = new List<Guid>();

    public List<LumpSumDevice> Devices { get; set; } = new List<LumpSumDevice>();

    public CircuitCalculationData Calculations { get; set; } = new CircuitCalculationData();

    public CardSummary CardSummary { get; set; } = new CardSummary();

    public HashSet<string> ChildCircuitPartNumbers { get; set; } = new HashSet<string>();
};
