/*
 * Yields the tools from CreateReportExportTool and then CreateBatteryCalcTool, built lazily on
 * enumeration.
 */
using AlriMex.Assistant.Contract;

internal static partial class ReportJsonExporter
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateReportExportTool();
        yield return CreateBatteryCalcTool();
    }
}
