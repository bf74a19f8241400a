using BelveTix.Reports.Interfaces;

namespace BelveTix.Reports.Circuit
{
    /// <summary>
    /// Adds no members; all behaviour comes from CircuitReportBase and the marker interface.
    /// </summary>
    public partial class BatteryCalcReport : CircuitReportBase, IBatteryCalcReport
    {
    }
}
