/*
 * Yields the single tool built by CreateReadTool, lazily on enumeration.
 */
using AlriMex.Assistant.Contract;

internal static partial class DrawingReader
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateReadTool();
    }
}
