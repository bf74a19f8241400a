/*
 * Yields the tools from CreateReportTool and then CreateMessageTool, built lazily.
 */
using AlriMex.Assistant.Contract;

internal static partial class AssistantHelpers
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateReportTool();
        yield return CreateMessageTool();
    }
}
