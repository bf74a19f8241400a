/*
 * Yields the single tool built by CreateRunTool, lazily on enumeration.
 */
using AlriMex.Assistant.Contract;

internal static partial class AssistantToolRunner
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateRunTool();
    }
}
