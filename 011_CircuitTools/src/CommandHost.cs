/*
 * Yields the single tool built by CreateExportTool, lazily on enumeration.
 */
using AlriMex.Assistant.Contract;

internal static partial class CommandHost
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateExportTool();
    }
}
