/*
 * Yields the tools from CreateServerDataTool and then CreateServerSyncTool, built lazily on
 * enumeration.
 */
using AlriMex.Assistant.Contract;

internal static partial class SheetToolCatalog
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateServerDataTool();
        yield return CreateServerSyncTool();
    }
}
