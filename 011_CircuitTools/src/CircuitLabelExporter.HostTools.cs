/*
 * Lazily yields a single AssistantHostTool, built by CreateLabelTool each time it is enumerated.
 */
using System.Collections.Generic;

using AlriMex.Assistant.Contract;

internal static partial class CircuitLabelExporter
{
    internal static IEnumerable<AssistantHostTool> GetTools()
    {
        yield return CreateLabelTool();
    }
}
