/*
 * Yields the single tool built by CreateTool, lazily on enumeration.
 */
using AlriMex.Assistant.Contract;

internal static partial class ExtraToolCatalog
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateTool();
    }
}
