/*
 * Yields the suggestion tool and then the preview tool, built lazily on enumeration.
 */
using AlriMex.Assistant.Contract;

internal static partial class RiserIqService
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateSuggestionTool();
        yield return CreatePreviewTool();
    }
}
