/*
 * Yields the single tool built by CreateAnnotationTool, lazily on enumeration.
 */
using AlriMex.Assistant.Contract;

internal static partial class AnnotationToolCatalog
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateAnnotationTool();
    }
}
