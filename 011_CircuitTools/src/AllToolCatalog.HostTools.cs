/*
 * Collects every assistant host tool the program offers into one lazily built sequence: this
 * catalog's own tool from CreateTool comes first, then each partial catalog's EnumerateHostTools
 * output, in the fixed order written here. Because it is an iterator, no tool is created until a
 * caller enumerates the sequence, and each new enumeration calls every Create method again.
 * Nothing here removes duplicates or filters tools, so what callers see is exactly the
 * concatenation of the sources. If any source throws while being enumerated, the sequence stops
 * there, and tools already yielded stay with the caller.
 */
using AlriMex.Assistant.Contract;

internal static partial class AllToolCatalog
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        // This catalog's own tool always comes first, ahead of the delegated catalogs.
        yield return CreateTool();
        // Each loop drains one catalog's iterator before the next one starts, so tools from
        // different catalogs are never interleaved.
        foreach (AssistantHostTool tool in AssistantHelpers.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in DrawingReader.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in BlockExportHelper.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in SheetToolCatalog.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in DrawingSyncService.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in ToolRegistry.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in HostToolSource.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in CircuitLayoutOperations.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in RiserIqService.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in CircuitTools.WPF_Controls.AssistantSheetTools.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in Exporter.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in AnnotationToolCatalog.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in AssistantToolRunner.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in CommandHost.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in AreaReport.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in CircuitDeviceExporter.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in ReportJsonExporter.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in CadEntityExporter.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in ExtraToolCatalog.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in CircuitLabelExporter.EnumerateHostTools())
        {
            yield return tool;
        }
        foreach (AssistantHostTool tool in AssistantToolSource.EnumerateHostTools())
        {
            yield return tool;
        }
        // ToolHostCatalog's tools come last in the sequence.
        foreach (AssistantHostTool tool in ToolHostCatalog.EnumerateHostTools())
        {
            yield return tool;
        }
    }
}
