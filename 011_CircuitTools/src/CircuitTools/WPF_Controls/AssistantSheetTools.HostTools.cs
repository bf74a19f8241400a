/*
 * Lazily yields six AssistantHostTool instances in a fixed order, covering sheet export, lookup,
 * delete and update, layout cloning and drawing info.
 */
using System.Collections.Generic;
using AlriMex.Assistant.Contract;

namespace CircuitTools.WPF_Controls;

internal static partial class AssistantSheetTools
{
    internal static IEnumerable<AssistantHostTool> Enumerate()
    {
        yield return CreateSheetExportTool();
        yield return CreateSheetLookupTool();
        yield return CreateSheetDeleteTool();
        yield return CreateSheetUpdateTool();
        yield return CreateLayoutCloneTool();
        yield return CreateDrawingInfoTool();
    }
}
