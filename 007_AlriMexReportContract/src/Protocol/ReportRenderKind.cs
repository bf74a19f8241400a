/*
 * Lists the report kinds a request can target; numbering starts at 1, so a default zero matches no
 * member.
 */
namespace AlriMex.ReportContract.Protocol;

public enum ReportRenderKind
{
    BatteryCalc = 1,
    LumpSum,
    LumpSumSummary,
    PointToPoint,
    PointToPointSummary,
    PanelSummary,
    DeviceReport,
    ColumnGrid,
    TitleBlock,
    ConduitFill,
    SummaryGrid,
    CircuitSheet,
    GenericSheet,
    ReadWorkbook
}
