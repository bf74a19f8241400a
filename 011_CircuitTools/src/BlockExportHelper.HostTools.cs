/*
 * Yields seven tools in a fixed order, from block export through routing, each built by its Create
 * method only when enumeration reaches it.
 */
using AlriMex.Assistant.Contract;

internal static partial class BlockExportHelper
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateBlockExportTool();
        yield return CreateFilterTool();
        yield return CreateImportTool();
        yield return CreatePageTool();
        yield return CreateQueryTool();
        yield return CreateConflictTool();
        yield return CreateRoutingTool();
    }
}
