/*
 * Yields the three tools from CreateReportTool, CreateExtractTool and CreateQueryTool, in that
 * order.
 */
using AlriMex.Assistant.Contract;

internal static partial class AreaReport
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateReportTool();
        yield return CreateExtractTool();
        yield return CreateQueryTool();
    }
}
