using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BoundingBox = BlockExportHelper.BoundingBox;

namespace CircuitTools.WPF_Controls;

/// <summary>
/// The six sheet tools' bodies. Each reads its arguments from the JSON object the engine hands
/// in (the names below; the tools' input schemas are hidden strings) and works on the active
/// drawing:
/// drawing info (none); layout clone (sheet, number, description, at "x,y", copy_title_block);
/// sheet export (sheet, handles, spacing, allow_scaling); sheet lookup (sheet with width, height,
/// center, spacing; or title; or handles; or nothing); sheet delete (sheet, keep_title_block,
/// handles); sheet update (sheet, number, description).
/// </summary>
internal static partial class AssistantSheetTools
{
    private static string Text(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool Flag(JsonElement args, string name, bool fallback) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out JsonElement value) && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False) ? value.GetBoolean() : fallback;

    private static double? Number(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    private static List<string> Texts(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()).ToList()
            : new List<string>();

    private static Task<string> Json(object value) => Task.FromResult(JsonSerializer.Serialize(value, jsonOptions));

    private static Task<string> Error(string message) => Json(new { error = message });

    /// <summary>Runs a tool on the active drawing; with none open the tool answers with an error.</summary>
    private static Task<string> OnActiveDrawing(Func<Document, Task<string>> tool)
    {
        Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        return document == null ? Error("No drawing is open.") : tool(document);
    }

    private static Task<string> InvokeDrawingInfoAsync(JsonElement args, CancellationToken cancellationToken) => OnActiveDrawing(document =>
    {
        Database database = document.Database;
        HashSet<string> projectHandles = GetDrawingEntityHandles();
        using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            (List<SheetInfo> sheets, List<TitleBlockInfo> titleBlocks) = ReadLayoutSheets(database, transaction);
            List<BoundingBox> model = CollectModelExtents(database, transaction)
                .Where(entry => !IsFrameLayer(transaction, entry.Item1))
                .Select(entry => entry.Item2)
                .ToList();
            var result = new
            {
                sheets = sheets.Select(sheet =>
                {
                    List<Item> items = sheet.Extents.HasValue
                        ? CollectEntitiesInRegion(database, transaction, sheet.Extents.Value, projectHandles).Item1
                        : new List<Item>();
                    return new
                    {
                        name = sheet.Name,
                        tabOrder = sheet.TabOrder,
                        number = sheet.Number,
                        description = sheet.Description,
                        revision = sheet.Revision,
                        scale = sheet.Scale,
                        extents = sheet.Extents?.ToJsonObject(),
                        titleBlock = sheet.TitleBlock?.TitleNumber,
                        items = items.Where(item => item.Kind != StringLookup.LookupString(735270435)).Select(ToSerializableItem).ToList(),
                        groups = SummarizeItems(items),
                    };
                }).ToList(),
                titleBlocks = titleBlocks.Count,
                modelExtents = model.Count == 0 ? null : model.Skip(1).Aggregate(model[0], UnionExtents).ToJsonObject(),
            };
            transaction.Commit();
            return Json(result);
        }
    });

    private static Task<string> InvokeLayoutCloneAsync(JsonElement args, CancellationToken cancellationToken) => OnActiveDrawing(document =>
    {
        Database database = document.Database;
        List<SheetInfo> sheets;
        List<TitleBlockInfo> titleBlocks;
        List<BoundingBox> modelExtents;
        using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            (sheets, titleBlocks) = ReadLayoutSheets(database, transaction);
            modelExtents = GetModelExtents(database, transaction);
            transaction.Commit();
        }
        SheetInfo source = FindSheetByName(sheets, Text(args, "sheet"), out string error);
        if (source == null)
            return Error(error);
        (double, double)? at = ParseCoordinatePair(Text(args, "at"), out error);
        if (error != null)
            return Error(error);

        BoundingBox sourceExtents = source.Extents.Value;
        string newLayoutName = LabelPlacer.FreeLayoutCopyName(source.Name, sheets.Select(sheet => sheet.Name));
        BoundingBox target = at.HasValue
            ? OffsetExtents(sourceExtents, at.Value.Item1 - sourceExtents.GetMinX(), at.Value.Item2 - sourceExtents.GetMinY())
            : LabelPlacer.FreeAreaForNewSheet(sourceExtents, sourceExtents, CollectSheetExtents(sheets, titleBlocks), modelExtents, LabelPlacer.LabelPosition.Auto);
        int sheetCount = CloneSheetLayout(document, source, sheets, newLayoutName, Text(args, "number") ?? source.Number,
            Text(args, "description") ?? source.Description, null, target, Flag(args, "copy_title_block", true));
        return Json(new { layout = newLayoutName, extents = target.ToJsonObject(), sheets = sheetCount });
    });

    private static Task<string> InvokeSheetExportAsync(JsonElement args, CancellationToken cancellationToken) => OnActiveDrawing(document =>
    {
        Database database = document.Database;
        (List<string> resolved, List<string> rejected) = ResolveBlockHandles(database, Texts(args, "handles"));
        if (resolved.Count == 0)
            return Json(new { error = "No riser block among the handles.", rejected });

        // Everything in model space except the blocks to export counts as already there, so only
        // those blocks are arranged.
        var existing = new HashSet<ObjectId>();
        using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId objectId in modelSpace)
            {
                if (!resolved.Contains(objectId.Handle.ToString()))
                    existing.Add(objectId);
            }
            SheetInfo sheet = FindSheetByName(ReadLayoutSheets(database, transaction).Item1, Text(args, "sheet"), out string error);
            transaction.Commit();
            if (sheet == null)
                return Error(error);
        }
        object plan;
        using (document.LockDocument())
        {
            plan = PlanAutoArrange(document, existing, Text(args, "sheet"), Number(args, "spacing") ?? 0d, Flag(args, "allow_scaling", true), out int placed, out int total);
        }
        return Json(new { result = plan, rejected = rejected.Count > 0 ? rejected : null });
    });

    private static Task<string> InvokeSheetLookupAsync(JsonElement args, CancellationToken cancellationToken) => OnActiveDrawing(document =>
    {
        Database database = document.Database;
        string sheetName = Text(args, "sheet");
        double? width = Number(args, "width");
        double? height = Number(args, "height");
        if (sheetName != null && width.HasValue && height.HasValue)
        {
            LabelPlacer.PlacementRecord placement = PlaceItemOnSheet(database, sheetName, new BoundingBox(0d, -height.Value, width.Value, 0d),
                Flag(args, "center", false), Number(args, "spacing") ?? 0d, out string error, 0.5, null, GetDrawingEntityHandles());
            return placement == null ? Error(error) : Json(new { x = placement.X, y = placement.Y, scale = placement.Scale, extents = placement.Bounds.ToJsonObject() });
        }

        string title = Text(args, "title");
        List<string> handles = Texts(args, "handles");
        using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            object result;
            if (title != null)
            {
                result = CollectLayoutBlocksByTitle(database, transaction, title)
                    .Select(block => new { handle = block.Item1, extents = block.Item2.ToJsonObject(), sheet = block.Item3 }).ToList();
            }
            else if (handles.Count > 0)
            {
                transaction.Commit();
                return Json(GroupLayoutsByExtents(database, GetHandleExtents(database, handles))
                    .Select(layout => new { layout = layout.Item1, plottable = layout.Item2, viewports = layout.Item3.Select(box => box.ToJsonObject()).ToList() }).ToList());
            }
            else
            {
                // Riser blocks that no sheet shows yet.
                List<BoundingBox> sheetAreas = ReadLayoutSheets(database, transaction).Item1
                    .Where(sheet => sheet.Extents.HasValue).Select(sheet => sheet.Extents.Value).ToList();
                result = CollectBlockReferenceExtents(database, transaction, sheetAreas)
                    .Select(block => new { handle = block.Item1, extents = block.Item2.ToJsonObject() }).ToList();
            }
            transaction.Commit();
            return Json(result);
        }
    });

    private static Task<string> InvokeSheetDeleteAsync(JsonElement args, CancellationToken cancellationToken) => OnActiveDrawing(document =>
    {
        Database database = document.Database;
        List<string> handles = Texts(args, "handles");
        if (handles.Count > 0)
        {
            (List<string> resolved, List<string> rejected) = ResolveBlockHandles(database, handles);
            using (document.LockDocument())
            {
                EraseHandles(database, resolved);
            }
            return Json(new { erased = resolved, rejected = rejected.Count > 0 ? rejected : null });
        }

        SheetInfo sheet;
        string error;
        using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            sheet = FindSheetByName(ReadLayoutSheets(database, transaction).Item1, Text(args, "sheet"), out error);
            transaction.Commit();
        }
        if (sheet == null)
            return Error(error);
        bool deleted = DeleteSheetLayout(document, sheet, Flag(args, "keep_title_block", false));
        return Json(new { deleted, layout = sheet.Name });
    });

    private static Task<string> InvokeSheetUpdateAsync(JsonElement args, CancellationToken cancellationToken) => OnActiveDrawing(document =>
    {
        Database database = document.Database;
        string number = Text(args, "number");
        string description = Text(args, "description");
        using (document.LockDocument())
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            SheetInfo sheet = FindSheetByName(ReadLayoutSheets(database, transaction).Item1, Text(args, "sheet"), out string error);
            if (sheet == null)
                return Error(error);
            var layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
            var layout = (Layout)transaction.GetObject(layouts.GetAt(sheet.Name), OpenMode.ForRead);
            var layoutBlock = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
            int updated = 0;
            foreach (ObjectId objectId in layoutBlock)
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead) is not BlockReference blockReference)
                    continue;
                foreach (ObjectId attributeId in blockReference.AttributeCollection)
                {
                    var attribute = (AttributeReference)transaction.GetObject(attributeId, OpenMode.ForWrite);
                    string tag = attribute.Tag.ToUpperInvariant();
                    if (number != null && tag == StringLookup.LookupString(735548065))
                    {
                        attribute.TextString = number;
                        updated++;
                    }
                    else if (description != null && tag == StringLookup.LookupString(735548085))
                    {
                        attribute.TextString = description;
                        updated++;
                    }
                }
            }
            transaction.Commit();
            return Json(new { layout = sheet.Name, updated });
        }
    });
}

internal static class SheetLayouts
{
    /// <summary>A paper layout that shows model space through a viewport of its own, so it plots a sheet.</summary>
    internal static bool IsPlottable(Layout layout) => !layout.ModelType && layout.GetViewports().Count > 1;

    /// <summary>A sheet just cloned with its title block becomes the current layout.</summary>
    internal static void MakeCurrent(Layout layout) => LayoutManager.Current.CurrentLayout = layout.LayoutName;
}

internal static class ArrangedEntities
{
    /// <summary>Moves and scales an arranged entity; its linetype scale follows, so dashes keep their look.</summary>
    internal static void TransformAndScaleLinetype(Entity entity, Matrix3d transform, double scale)
    {
        entity.TransformBy(transform);
        entity.LinetypeScale *= scale;
    }
}
