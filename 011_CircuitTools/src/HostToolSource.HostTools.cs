/*
 * Lazily yields one AssistantHostTool, built by CreateHostTool when enumerated.
 */
using System.Collections.Generic;

using AlriMex.Assistant.Contract;

internal static partial class HostToolSource
{
    internal static IEnumerable<AssistantHostTool> GetTools()
    {
        yield return CreateHostTool();
    }
}
