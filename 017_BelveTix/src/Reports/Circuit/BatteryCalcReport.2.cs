using BelveTix.Reports.Interfaces;

namespace BelveTix.Reports.Circuit
{
    /// <summary>
    /// Adds no members; all behaviour comes from CircuitReportBase and the marker interface.
    /// </summary>
    public class BatteryCalcReport : CircuitReportBase, IBatteryCalcReport
    {
    }
}
