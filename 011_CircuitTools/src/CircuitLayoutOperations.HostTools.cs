/*
 * Lazily yields five AssistantHostTool instances in a fixed order, calling each factory only when
 * enumeration reaches it, so a consumer that stops early never builds the later tools.
 */
using System.Collections.Generic;

using AlriMex.Assistant.Contract;

internal static partial class CircuitLayoutOperations
{
    internal static IEnumerable<AssistantHostTool> GetTools()
    {
        yield return CreateLayoutTool();
        yield return CreateCircuitTool();
        yield return CreateRiserTool();
        yield return CreateSelectionTool();
        yield return CreateReportTool();
    }
}
