using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;

/// <summary>
/// It has no members, so two instances are equal only when identical.
/// </summary>
internal sealed partial class ProjectScopes
{
    /// <summary>
    /// Selects block references in the active drawing and gives one entry for each that the working
    /// database holds as an entity of a project drawing. With promptSelection false a selection made
    /// before the command is used when there is one; otherwise the user is prompted. filterByDwgPanel
    /// keeps only the entities of the current drawing; allowFiltering limits the prompt to block
    /// references.
    /// </summary>
    internal static PromptSelectionResult SelectEntities(out List<LayoutCache.BlockInfo> blocks, string message, bool promptSelection, bool filterByDwgPanel, bool allowFiltering)
    {
        blocks = new List<LayoutCache.BlockInfo>();
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return null;
        var result = Prompt(document.Editor, message, promptSelection, allowFiltering);
        if (result.Status != PromptStatus.OK || result.Value == null)
            return result;

        var references = new Dictionary<string, (ObjectId Id, string Name)>();
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in result.Value.GetObjectIds())
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is BlockReference reference && !reference.IsErased)
                    references[reference.Handle.ToString()] = (id, reference.Name);
            }
            transaction.Commit();
        }
        if (references.Count == 0)
            return result;

        using (var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
        {
            var handles = references.Keys.ToList();
            var drawingIds = LayoutCache.GetDrawingIds();
            var rows = workingDb.EntitiesTables
                .Where(t => handles.Contains(t.EntityHandle))
                .Where(t => filterByDwgPanel ? t.DrawingId == LayoutCache.CurrentId : drawingIds.Contains(t.DrawingId))
                .ToList();
            foreach (var row in rows)
            {
                var reference = references[row.EntityHandle];
                blocks.Add(new LayoutCache.BlockInfo { Id = row.DeviceId, Label = row.Label, BlockName = reference.Name, ObjectId = reference.Id });
            }
        }
        return result;
    }

    /// <summary>The picked (or preselected) project entities of the current drawing: <see cref="SelectEntities"/>.</summary>
    internal static PromptSelectionResult GetObjectCachedSelected(out List<LayoutCache.BlockInfo> blocks, string message, bool promptSelection, bool filterByDwgPanel)
        => SelectEntities(out blocks, message, promptSelection, filterByDwgPanel, false);

    /// <summary>Selects the devices to lay out; see SelectEntities.</summary>
    internal static PromptSelectionResult SelectObjectsAsync(out List<LayoutCache.BlockInfo> blocks, string message, bool promptSelection, bool filterByDwgPanel, bool allowFiltering)
        => SelectEntities(out blocks, message, promptSelection, filterByDwgPanel, allowFiltering);

    /// <summary>Selects the entities whose labels a command redraws; see SelectEntities.</summary>
    internal static PromptSelectionResult SelectEntitiesCustomRedraw(out List<LayoutCache.BlockInfo> blocks, string message, bool promptSelection, bool filterByDwgPanel, bool allowFiltering)
        => SelectEntities(out blocks, message, promptSelection, filterByDwgPanel, allowFiltering);

    /// <summary>Selects the devices a command works on; see SelectEntities.</summary>
    internal static PromptSelectionResult SelectItems(out List<LayoutCache.BlockInfo> blocks, string message, bool promptSelection, bool filterByDwgPanel, bool allowFiltering)
        => SelectEntities(out blocks, message, promptSelection, filterByDwgPanel, allowFiltering);

    /// <summary>Selects the device blocks a command works on; see SelectEntities.</summary>
    internal static PromptSelectionResult SelectPsBlocks(out List<LayoutCache.BlockInfo> blocks, string message, bool promptSelection, bool filterByDwgPanel, bool allowFiltering)
        => SelectEntities(out blocks, message, promptSelection, filterByDwgPanel, allowFiltering);

    /// <summary>Selects the circuit entities a command works on; see SelectEntities.</summary>
    internal static PromptSelectionResult SelectCircuits(out List<LayoutCache.BlockInfo> blocks, string message, bool promptSelection, bool filterByDwgPanel, bool allowFiltering)
        => SelectEntities(out blocks, message, promptSelection, filterByDwgPanel, allowFiltering);

    /// <summary>Selects the circuit entities whose labels are refreshed; see SelectEntities.</summary>
    internal static PromptSelectionResult GetSelectedCircuitsRefreshLabels(out List<LayoutCache.BlockInfo> blocks, string message, bool promptSelection, bool filterByDwgPanel, bool allowFiltering)
        => SelectEntities(out blocks, message, promptSelection, filterByDwgPanel, allowFiltering);

    /// <summary>
    /// Selects entities of the active drawing that the working database holds as entities or
    /// segments of the current drawing, keyed by handle. With promptSelection false a selection made
    /// before the command is used when there is one; allowFiltering limits the prompt to block
    /// references. The other two flags change nothing.
    /// </summary>
    internal static PromptSelectionResult SelectACADEntitiesWithCircuitData(bool promptSelection, out Dictionary<string, ObjectId> entities, string message, bool unusedFlag1, bool unusedFlag2, bool allowFiltering)
    {
        entities = new Dictionary<string, ObjectId>();
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return null;
        var result = Prompt(document.Editor, message, promptSelection, allowFiltering);
        if (result.Status != PromptStatus.OK || result.Value == null)
            return result;

        var selected = new Dictionary<string, ObjectId>();
        foreach (ObjectId id in result.Value.GetObjectIds())
            selected[id.Handle.ToString()] = id;
        var handles = selected.Keys.ToList();
        using (var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
        {
            var known = workingDb.EntitiesTables
                .Where(t => t.DrawingId == LayoutCache.CurrentId && handles.Contains(t.EntityHandle))
                .Select(t => t.EntityHandle)
                .ToList()
                .Concat(workingDb.SegmentTables
                    .Where(t => t.DrawingId == LayoutCache.CurrentId && handles.Contains(t.EntityHandle))
                    .Select(t => t.EntityHandle)
                    .ToList());
            foreach (string handle in known)
                entities[handle] = selected[handle];
        }
        return result;
    }

    /// <summary>The picked segments and devices of the current drawing by handle: <see cref="SelectACADEntitiesWithCircuitData"/>.</summary>
    internal static PromptSelectionResult GetSelectedSegmentIdsFromAutocadDrawing(bool promptSelection, out Dictionary<string, ObjectId> entities, string message, bool unusedFlag1, bool unusedFlag2, bool allowFiltering)
        => SelectACADEntitiesWithCircuitData(promptSelection, out entities, message, unusedFlag1, unusedFlag2, allowFiltering);

    /// <summary>Selects devices; see SelectACADEntitiesWithCircuitData.</summary>
    internal static PromptSelectionResult SelectPids(bool promptSelection, out Dictionary<string, ObjectId> entities, string message, bool unusedFlag1, bool unusedFlag2, bool allowFiltering)
        => SelectACADEntitiesWithCircuitData(promptSelection, out entities, message, unusedFlag1, unusedFlag2, allowFiltering);

    /// <summary>
    /// Selects the block references of the active drawing, keyed by handle, whether or not the
    /// working database holds them; see SelectEntities for promptSelection and allowFiltering.
    /// </summary>
    internal static PromptSelectionResult SelectBlocks(bool promptSelection, out Dictionary<string, ObjectId> blocks, string message, bool unusedFlag1, bool unusedFlag2, bool allowFiltering)
    {
        blocks = new Dictionary<string, ObjectId>();
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return null;
        var result = Prompt(document.Editor, message, promptSelection, allowFiltering);
        if (result.Status != PromptStatus.OK || result.Value == null)
            return result;
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in result.Value.GetObjectIds())
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is BlockReference reference && !reference.IsErased)
                    blocks[reference.Handle.ToString()] = id;
            }
            transaction.Commit();
        }
        return result;
    }

    /// <summary>
    /// The pick-first selection when promptSelection is false and there is one; otherwise the
    /// user's selection, limited to block references when blocksOnly is set.
    /// </summary>
    private static PromptSelectionResult Prompt(Editor editor, string message, bool promptSelection, bool blocksOnly)
    {
        PromptSelectionResult result = promptSelection ? null : editor.SelectImplied();
        if (result != null && result.Status == PromptStatus.OK && result.Value != null && result.Value.Count > 0)
            return result;
        var options = new PromptSelectionOptions();
        if (!string.IsNullOrEmpty(message))
            options.MessageForAdding = message;
        var filter = blocksOnly ? new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }) : null;
        return editor.GetSelection(options, filter);
    }

    /// <summary>The picked segments (and devices) of the current drawing by handle, for a segment report: <see cref="SelectACADEntitiesWithCircuitData"/>.</summary>
    internal static PromptSelectionResult SelectSegmentsForReport(bool promptSelection, out Dictionary<string, ObjectId> segments)
        => SelectACADEntitiesWithCircuitData(promptSelection, out segments, "\nSelect segments: ", false, false, false);


    /// <summary>The block definitions of the active drawing that are master block definitions (<see cref="PatternCache.LoadLayout"/>), by name.</summary>
    internal static void GetDefaultBlockDefintions(out Dictionary<string, ObjectId> blocks)
    {
        blocks = new Dictionary<string, ObjectId>(System.StringComparer.OrdinalIgnoreCase);
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            foreach (string name in PatternCache.LayoutBlockNames)
                if (table.Has(name))
                    blocks[name] = table[name];
            transaction.Commit();
        }
    }

    /// <summary>The device blocks of the active drawing that the working database holds, keyed by handle.</summary>
    internal static Dictionary<string, ObjectId> CreateDeviceslock()
    {
        var devices = new Dictionary<string, ObjectId>();
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return devices;
        List<string> handles;
        using (var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
        {
            handles = workingDb.EntitiesTables
                .Where(t => t.DrawingId == LayoutCache.CurrentId && t.IsErased != true && t.EntityHandle != null)
                .Select(t => t.EntityHandle)
                .ToList();
        }
        foreach (string handle in handles)
        {
            if (long.TryParse(handle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out long value)
                && document.Database.TryGetObjectId(new Handle(value), out ObjectId id) && !id.IsErased)
                devices[handle] = id;
        }
        return devices;
    }

    /// <summary>The block picked for a wire path's end: <see cref="SelectBlocks"/>.</summary>
    internal static PromptSelectionResult SelectSingleBlockreferenceLazyInteractive(bool promptSelection, out Dictionary<string, ObjectId> blocks, string message, bool unusedFlag1, bool unusedFlag2, bool allowFiltering)
        => SelectBlocks(promptSelection, out blocks, message, unusedFlag1, unusedFlag2, allowFiltering);

    /// <summary>The block picked for a spline's end: <see cref="SelectBlocks"/>.</summary>
    internal static PromptSelectionResult EntitySelectionHelper(bool promptSelection, out Dictionary<string, ObjectId> blocks, string message, bool unusedFlag1, bool unusedFlag2, bool allowFiltering)
        => SelectBlocks(promptSelection, out blocks, message, unusedFlag1, unusedFlag2, allowFiltering);
}
