/*
 * Lazily yields a single AssistantHostTool, built by CreateEntityTool each time it is enumerated.
 */
using System.Collections.Generic;

using AlriMex.Assistant.Contract;

internal static partial class CadEntityExporter
{
    internal static IEnumerable<AssistantHostTool> GetTools()
    {
        yield return CreateEntityTool();
    }
}
