/*
 * Lazily yields two AssistantHostTool instances, the registry tool first and then the export tool.
 */
using System.Collections.Generic;

using AlriMex.Assistant.Contract;

internal static partial class ToolRegistry
{
    internal static IEnumerable<AssistantHostTool> GetTools()
    {
        yield return CreateRegistryTool();
        yield return CreateExportTool();
    }
}
