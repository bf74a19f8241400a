/*
 * Exposes sheet tools to an assistant and supplies the drawing-sheet geometry they rely on. Each
 * paper layout is read as a sheet: its largest viewport, after the first, gives the model-space
 * region that the sheet shows, and closed frame polylines and texts on two fixed layers in model
 * space are read as title blocks. That region then drives placement, because entities inside it
 * become obstacles and LabelPlacer computes where an item fits. Cloning a sheet copies or draws a
 * frame at a free model area and re-centres the new layout's viewport on it. Auto-arrange moves
 * newly drawn entities onto the sheet and overflows to matching or newly cloned sheets. Read
 * helpers work inside the caller's transaction; the internal entry points open and commit their
 * own, and any method that writes through a Document locks it first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using zalrora.Settings;
using jalnenex.workingdb;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutoCADColor = Autodesk.AutoCAD.Colors.Color;
using BoundingBox = BlockExportHelper.BoundingBox;
using AlriMex.Assistant.Contract;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace CircuitTools.WPF_Controls
{
    /// <summary>
    /// Sheet-level tools exposed to the FireCAD Assistant as host tools:
    /// reading layout sheets and title blocks, placing items on sheets,
    /// cloning and deleting sheet layouts.
    /// </summary>
    internal static partial class AssistantSheetTools
    {
        /// <summary>
        /// Compact JSON settings: output is not indented, and properties whose value is null are
        /// left out of the written JSON.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions jsonOptions = new()
        {
            WriteIndented = false,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Yields the six host tools lazily, in a fixed order, and builds a fresh tool object for
        /// each one on every enumeration.
        /// </summary>
        internal static IEnumerable<AssistantHostTool> EnumerateHostTools()
        {
            yield return CreateDrawingInfoTool();
            yield return CreateLayoutCloneTool();
            yield return CreateSheetExportTool();
            yield return CreateSheetLookupTool();
            yield return CreateSheetDeleteTool();
            yield return CreateSheetUpdateTool();
        }

        #region drawing info

        /// <summary>
        /// The name, description and input schema come from the string table; the invoke delegate
        /// is the only behaviour attached here.
        /// </summary>
        private static AssistantHostTool CreateDrawingInfoTool() => new()
        {
            Name = StringLookup.LookupString(735276394),
            Description = StringLookup.LookupString(735276361),
            InputSchema = StringLookup.LookupString(735276914),
            InvokeAsync = InvokeDrawingInfoAsync,
        };

        /// <summary>
        /// Smallest box that holds both inputs. Example: (0,0,2,2) and (1,-1,3,1) give (0,-1,3,2).
        /// </summary>
        private static BoundingBox UnionExtents(BoundingBox first, BoundingBox second)
        {
            return new BoundingBox(Math.Min(first.GetMinX(), second.GetMinX()), Math.Min(first.GetMinY(), second.GetMinY()), Math.Max(first.GetMaxX(), second.GetMaxX()), Math.Max(first.GetMaxY(), second.GetMaxY()));
        }

        /// <summary>
        /// Shifts both corners by the same amount, so width and height are kept. Example:
        /// (0,0,10,5) offset by (100,-20) gives (100,-20,110,-15).
        /// </summary>
        private static BoundingBox OffsetExtents(BoundingBox extents, double offsetX, double offsetY)
        {
            return new BoundingBox(extents.GetMinX() + offsetX, extents.GetMinY() + offsetY, extents.GetMaxX() + offsetX, extents.GetMaxY() + offsetY);
        }

        /// <summary>The plan rectangle of an entity's extents; Z is dropped.</summary>
        private static BoundingBox ToBoundingBox(Extents3d extents)
        {
            return new BoundingBox(extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y);
        }

        /// <summary>True when the two boxes overlap or share an edge.</summary>
        private static bool TouchesExtents(BoundingBox extents, BoundingBox region)
        {
            // The comparisons are inclusive, so (0,0,1,1) and (1,0,2,1) count as touching because
            // they share the edge x = 1.
            return extents.GetMinX() <= region.GetMaxX() && region.GetMinX() <= extents.GetMaxX()
                && extents.GetMinY() <= region.GetMaxY() && region.GetMinY() <= extents.GetMaxY();
        }

        /// <summary>
        /// Returns the trimmed entity handles that the working database stores for the current
        /// drawing. If the current drawing id is not among the known drawing ids, it returns an
        /// empty set and the database is not queried.
        /// </summary>
        private static HashSet<string> GetDrawingEntityHandles()
        {
            Guid drawingId = LayoutCache.CurrentId;
            if (!LayoutCache.GetDrawingIds().Contains(drawingId))
            {
                return new HashSet<string>();
            }

            // The context is disposed as soon as the handle set has been built.
            using (WorkingDbModel model = BlockExportHelper.CreateContext())
            {
                // IsErased != true keeps rows whose flag is null as well as false. ToList ends the
                // database query, so the empty check and the Trim run in memory.
                return model.EntitiesTables.AsNoTracking()
                    .Where(entity => entity.DrawingId == drawingId && entity.IsErased != true)
                    .Select(entity => entity.EntityHandle)
                    .ToList()
                    .Where(handle => !string.IsNullOrEmpty(handle))
                    .Select(handle => handle.Trim())
                    .ToHashSet();
            }
        }

        /// <summary>
        /// True only for an entity on a layer that starts with the frame-layer prefix or equals the
        /// second fixed layer name. Ids that do not open as an Entity give false.
        /// </summary>
        private static bool IsFrameLayer(Transaction transaction, ObjectId objectId)
        {
            return transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity &&
                (entity.Layer.StartsWith(StringLookup.LookupString(735276552), StringComparison.OrdinalIgnoreCase) ||
                 entity.Layer.Equals(StringLookup.LookupString(735276570), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Pairs each non-erased model-space entity with its plan extents. Entities whose extents
        /// cannot be computed are skipped without an error.
        /// </summary>
        private static List<(ObjectId, BoundingBox)> CollectModelExtents(Database database, Transaction transaction)
        {
            List<(ObjectId, BoundingBox)> result = new();
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId objectId in modelSpace)
            {
                if (objectId.IsErased)
                {
                    continue;
                }
                // Rays and construction lines are infinite, so they are excluded before their
                // extents are read.
                if (transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity && !(entity is Ray || entity is Xline))
                {
                    // GeometricExtents can throw for an entity with no computable bounds; the
                    // empty catch drops that entity and continues with the rest.
                    try
                    {
                        result.Add((objectId, ToBoundingBox(entity.GeometricExtents)));
                    }
                    catch
                    {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Parses "x,y" with the invariant culture, so the decimal mark is always '.' and the comma
        /// only separates the two values. Example: "10.5, -3" gives (10.5, -3). Blank input gives
        /// null with no error. "1,2,3" or "a,b" gives null with the error message set.
        /// </summary>
        private static (double, double)? ParseCoordinatePair(string text, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // TrimEntries lets spaces around either value pass; a third part fails the
            // parts.Length == 2 test.
            string[] parts = text.Split(',', StringSplitOptions.TrimEntries);
            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                return (x, y);
            }
            error = StringLookup.LookupString(735275826);
            return null;
        }

        /// <summary>
        /// Gathers every area already taken by a sheet: title block frames first, then the viewport
        /// region of each sheet that has one. A sheet and its own frame can both appear, so the
        /// list can contain near-duplicates.
        /// </summary>
        private static List<BoundingBox> CollectSheetExtents(List<SheetInfo> sheets, List<TitleBlockInfo> titleBlocks)
        {
            return titleBlocks.Select(titleBlock => titleBlock.Extents)
                .Concat(sheets.Where(sheet => sheet.Extents.HasValue).Select(sheet => sheet.Extents.Value))
                .ToList();
        }

        /// <summary>
        /// Draws a new sheet frame in the given space: a closed rectangle on the frame layer, plus
        /// the labels that LabelPlacer.SheetFrameTexts returns, on the title-text layer. The space
        /// must already be open for write in the caller's transaction.
        /// </summary>
        private static void DrawSheetFrame(Database database, Transaction transaction, BlockTableRecord space, BoundingBox extents, string layoutName, string title, string revisionText)
        {
            // Only the frame layer is asked for a linetype; the text layer is created without one.
            EnsureLayer(database, transaction, StringLookup.LookupString(735276552), true);
            EnsureLayer(database, transaction, StringLookup.LookupString(735276650), false);
            Polyline frame = new Polyline();
            // The vertices run counter-clockwise from the lower-left corner, so the rectangle
            // matches the extents exactly.
            frame.AddVertexAt(0, new Point2d(extents.GetMinX(), extents.GetMinY()), 0d, 0d, 0d);
            frame.AddVertexAt(1, new Point2d(extents.GetMaxX(), extents.GetMinY()), 0d, 0d, 0d);
            frame.AddVertexAt(2, new Point2d(extents.GetMaxX(), extents.GetMaxY()), 0d, 0d, 0d);
            frame.AddVertexAt(3, new Point2d(extents.GetMinX(), extents.GetMaxY()), 0d, 0d, 0d);
            // ReadTitleBlocks only accepts closed polylines on the frame layer as frames, so
            // without this flag the new frame would not be found again as a title block.
            frame.Closed = true;
            frame.Layer = StringLookup.LookupString(735276552);
            space.AppendEntity(frame);
            transaction.AddNewlyCreatedDBObject(frame, true);

            // The text style table is only read. A label gets the bold or regular style only if
            // that style exists; otherwise it keeps the database's default style.
            TextStyleTable textStyles = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
            foreach ((string text, double x, double y, double height, bool bold) in LabelPlacer.SheetFrameTexts(extents, layoutName, title, revisionText))
            {
                DBText label = new DBText
                {
                    TextString = text,
                    Position = new Point3d(x, y, 0d),
                    Height = height,
                    Layer = StringLookup.LookupString(735276650),
                };
                string styleName = bold ? StringLookup.LookupString(735548289) : StringLookup.LookupString(735548310);
                if (textStyles.Has(styleName))
                {
                    label.TextStyleId = textStyles[styleName];
                }
                space.AppendEntity(label);
                transaction.AddNewlyCreatedDBObject(label, true);
            }
        }

        /// <summary>
        /// Adds a non-plotting layer with ACI colour 8 if no layer with that name exists. The layer
        /// table is upgraded to write only when a layer must be added, so the common case stays
        /// read-only.
        /// </summary>
        private static void EnsureLayer(Database database, Transaction transaction, string layerName, bool useLinetype)
        {
            LayerTable layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (layers.Has(layerName))
            {
                return;
            }
            layers.UpgradeOpen();
            LayerTableRecord layer = new LayerTableRecord
            {
                Name = layerName,
                IsPlottable = false,
                Color = AutoCADColor.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 8),
            };
            LinetypeTable linetypes = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
            // The linetype is set only when the caller asks for it and that linetype is already
            // loaded. Otherwise the new layer keeps the default linetype.
            if (useLinetype && linetypes.Has(StringLookup.LookupString(735276671)))
            {
                layer.LinetypeObjectId = linetypes[StringLookup.LookupString(735276671)];
            }
            layers.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
        }

        #endregion

        #region layout clone

        /// <summary>
        /// This tool's input schema uses the same string-table entry as the sheet update tool.
        /// </summary>
        private static AssistantHostTool CreateLayoutCloneTool() => new()
        {
            Name = StringLookup.LookupString(735276618),
            Description = StringLookup.LookupString(735277486),
            InputSchema = StringLookup.LookupString(735277116),
            InvokeAsync = InvokeLayoutCloneAsync,
        };

        /// <summary>
        /// Builds one SheetInfo for each paper layout and returns the list sorted by tab order,
        /// together with every title block found in model space. The model layout is skipped. For
        /// each layout, viewports and title attributes are collected from its block, the largest
        /// viewport after the first gives the model region, and the title block is matched to that
        /// region.
        /// </summary>
        internal static (List<SheetInfo>, List<TitleBlockInfo>) ReadLayoutSheets(Database database, Transaction transaction)
        {
            List<TitleBlockInfo> titleBlocks = ReadTitleBlocks(database, transaction);
            List<SheetInfo> sheets = new();
            DBDictionary layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in layouts)
            {
                // Layout dictionary entries are read in dictionary order; sorting by TabOrder
                // happens only at the return.
                Layout layout = (Layout)transaction.GetObject(entry.Value, OpenMode.ForRead);
                if (layout.ModelType)
                {
                    continue;
                }

                BlockTableRecord layoutBlock = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                string number = null;
                string description = null;
                string revision = null;
                List<Viewport> viewports = new();
                foreach (ObjectId objectId in layoutBlock)
                {
                    DBObject dbObject = transaction.GetObject(objectId, OpenMode.ForRead);
                    if (dbObject is Viewport viewport)
                    {
                        viewports.Add(viewport);
                    }
                    else if (dbObject is BlockReference blockReference && number == null)
                    {
                        foreach (ObjectId attributeId in blockReference.AttributeCollection)
                        {
                            if (transaction.GetObject(attributeId, OpenMode.ForRead) is AttributeReference attribute)
                            {
                                // The tag is upper-cased before it is compared, so the case used
                                // in the drawing does not affect matching.
                                string tag = attribute.Tag.ToUpperInvariant();
                                if (tag == StringLookup.LookupString(735548065))
                                {
                                    number = attribute.TextString;
                                }
                                else if (tag == StringLookup.LookupString(735548085))
                                {
                                    description = attribute.TextString;
                                }
                                else if (tag == StringLookup.LookupString(735514182))
                                {
                                    revision = attribute.TextString;
                                }
                            }
                        }
                    }
                }

                // A layout whose only viewport is the paper-space one has no main viewport. Its
                // Extents then stay null, its scale stays 1, and FindSheetByName later rejects the
                // sheet.
                Viewport mainViewport = FindMainViewport(layout, viewports, transaction, OpenMode.ForRead);
                BoundingBox? extents = null;
                TitleBlockInfo titleBlock = null;
                double scale = 1d;
                if (mainViewport != null)
                {
                    // Converts the viewport's target, centre, paper size and custom scale into the
                    // model-space rectangle that the viewport shows.
                    extents = LabelPlacer.ViewportModelExtents(mainViewport.ViewTarget.X, mainViewport.ViewTarget.Y, mainViewport.ViewCenter.X, mainViewport.ViewCenter.Y, mainViewport.Width, mainViewport.Height, mainViewport.CustomScale);
                    scale = LabelPlacer.SheetDrawingScale(mainViewport.CustomScale);
                    BoundingBox viewExtents = extents.Value;
                    // The title block chosen is the smallest frame that contains the centre of the
                    // region, so with nested frames the innermost one wins. If no frame contains
                    // the centre, the first frame whose title number equals the layout name,
                    // ignoring case, is used.
                    double centerX = (viewExtents.GetMinX() + viewExtents.GetMaxX()) / 2d;
                    double centerY = (viewExtents.GetMinY() + viewExtents.GetMaxY()) / 2d;
                    titleBlock = titleBlocks
                        .Where(candidate => centerX >= candidate.Extents.GetMinX() && centerX <= candidate.Extents.GetMaxX() &&
                                            centerY >= candidate.Extents.GetMinY() && centerY <= candidate.Extents.GetMaxY())
                        .OrderBy(candidate => candidate.Extents.GetWidth() * candidate.Extents.GetHeight())
                        .FirstOrDefault()
                        ?? titleBlocks.FirstOrDefault(candidate => string.Equals(candidate.TitleNumber, layout.LayoutName, StringComparison.OrdinalIgnoreCase));
                }
                // ViewportId is ObjectId.Null when no main viewport was found.
                sheets.Add(new SheetInfo(layout.LayoutName, layout.TabOrder, number, description, revision, scale, extents, titleBlock, mainViewport?.ObjectId ?? ObjectId.Null));
            }
            // OrderBy is stable, so layouts with equal tab orders keep their dictionary order.
            return (sheets.OrderBy(sheet => sheet.TabOrder).ToList(), titleBlocks);
        }

        /// <summary>
        /// Rebuilds title blocks from model space. Each closed polyline on the frame layer is a
        /// frame, and each DBText on the title-text layer is a candidate line. A frame's lines are
        /// the texts whose insertion point lies inside it, borders included, ordered from top to
        /// bottom. A text inside nested frames is counted for each of them.
        /// </summary>
        private static List<TitleBlockInfo> ReadTitleBlocks(Database database, Transaction transaction)
        {
            List<(BoundingBox, ObjectId)> frames = new();
            List<(double X, double Y, string Text, ObjectId Id)> texts = new();
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId objectId in modelSpace)
            {
                if (objectId.IsErased)
                {
                    continue;
                }
                if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }
                // A polyline on the frame layer always ends this iteration, whether or not its
                // extents could be read, so it is never tested as text.
                if (string.Equals(entity.Layer, StringLookup.LookupString(735276552), StringComparison.OrdinalIgnoreCase) &&
                    entity is Polyline polyline && polyline.Closed)
                {
                    try
                    {
                        frames.Add((ToBoundingBox(polyline.GeometricExtents), objectId));
                        continue;
                    }
                    catch
                    {
                        continue;
                    }
                }
                if (string.Equals(entity.Layer, StringLookup.LookupString(735276650), StringComparison.OrdinalIgnoreCase) &&
                    entity is DBText text)
                {
                    texts.Add((text.Position.X, text.Position.Y, text.TextString, objectId));
                }
            }

            List<TitleBlockInfo> result = new();
            foreach ((BoundingBox extents, ObjectId frameId) in frames)
            {
                List<(double X, double Y, string Text, ObjectId Id)> inside = texts
                    .Where(text => text.X >= extents.GetMinX() && text.X <= extents.GetMaxX() && text.Y >= extents.GetMinY() && text.Y <= extents.GetMaxY())
                    .OrderByDescending(text => text.Y)
                    .ToList();
                // The top-most non-null text is treated as the title line; the sheet name and the
                // date are both parsed from it.
                string titleLine = inside.Select(text => text.Text).FirstOrDefault(text => text != null);
                // FirstOrDefault on an empty list returns the default tuple, so a frame with no
                // texts gets a null TitleText and an empty list of entity ids.
                result.Add(new TitleBlockInfo(extents, LabelPlacer.SheetNameOfTitle(titleLine), inside.FirstOrDefault().Text, LabelPlacer.DateOfTitle(titleLine), frameId, inside.Select(text => text.Id).ToList()));
            }
            return result;
        }

        /// <summary>
        /// Scans model space for entities that touch the region and returns two lists: every
        /// touching box as an obstacle, and the subset that is recognised as an item. Frame-layer
        /// entities, infinite lines, excluded handles and entities without extents are never
        /// included.
        /// </summary>
        internal static (List<Item>, List<BoundingBox>) CollectEntitiesInRegion(Database database, Transaction transaction, BoundingBox region, IReadOnlySet<string> excludedHandles)
        {
            List<Item> items = new();
            List<BoundingBox> obstacles = new();
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId objectId in modelSpace)
            {
                if (objectId.IsErased)
                {
                    continue;
                }
                if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity ||
                    entity.Layer.StartsWith(StringLookup.LookupString(735276552), StringComparison.OrdinalIgnoreCase) ||
                    entity.Layer.Equals(StringLookup.LookupString(735276570), StringComparison.OrdinalIgnoreCase) ||
                    entity is Ray || entity is Xline)
                {
                    continue;
                }
                // Handles are compared in Handle.ToString form, which is hexadecimal without
                // leading zeros, so excludedHandles must use that same form.
                if (excludedHandles != null && excludedHandles.Contains(entity.Handle.ToString()))
                {
                    continue;
                }

                BoundingBox extents;
                try
                {
                    extents = ToBoundingBox(entity.GeometricExtents);
                }
                catch
                {
                    continue;
                }

                if (TouchesExtents(extents, region))
                {
                    // Oversized entities are ignored unless their layer is classified. Example:
                    // for a region 400 wide, an unclassified entity 1700 wide is neither an
                    // obstacle nor an item, because 1700 > 1600. A classified layer is kept at any
                    // size.
                    if ((!(extents.GetWidth() > region.GetWidth() * 4d) && !(extents.GetHeight() > region.GetHeight() * 4d)) || ClassifyLayer(entity.Layer) != null)
                    {
                        obstacles.Add(extents);
                        // Entities on this one layer become items of a fixed kind whatever their
                        // type; other entities become items only when they are block references
                        // that CreateEntityItem recognises.
                        if (entity.Layer.Equals(StringLookup.LookupString(735277985), StringComparison.OrdinalIgnoreCase))
                        {
                            items.Add(new Item(StringLookup.LookupString(735270435), entity.Handle.ToString(), extents));
                        }
                        else if (entity is BlockReference)
                        {
                            Item item = CreateEntityItem(entity, transaction, extents);
                            if (item != null)
                            {
                                items.Add(item);
                            }
                        }
                    }
                }
            }
            return (items, obstacles);
        }

        /// <summary>
        /// Returns the handle and extents of each model-space block reference on a layer that
        /// ClassifyLayer puts under the RiserComponentLayer prefix, unless it touches any of the
        /// excluded regions. An empty list of excluded regions keeps every such block.
        /// </summary>
        internal static List<(string, BoundingBox)> CollectBlockReferenceExtents(Database database, Transaction transaction, IReadOnlyList<BoundingBox> excludedRegions)
        {
            List<(string, BoundingBox)> result = new();
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId objectId in modelSpace)
            {
                if (objectId.IsErased)
                {
                    continue;
                }
                if (transaction.GetObject(objectId, OpenMode.ForRead) is BlockReference blockReference &&
                    ClassifyLayer(blockReference.Layer) == StringLookup.LookupString(735408743))
                {
                    BoundingBox extents;
                    try
                    {
                        // A block whose extents cannot be computed is dropped, because no region
                        // test is possible for it.
                        extents = ToBoundingBox(blockReference.GeometricExtents);
                    }
                    catch
                    {
                        continue;
                    }
                    if (!excludedRegions.Any(region => TouchesExtents(extents, region)))
                    {
                        result.Add((blockReference.Handle.ToString(), extents));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds report blocks whose fingerprints resolve to a complete item with exactly this
        /// title, using a case-sensitive ordinal match. Each is paired with the name of the first
        /// sheet whose region contains the block's centre, or null when no sheet does.
        /// </summary>
        internal static List<(string, BoundingBox, string)> CollectLayoutBlocksByTitle(Database database, Transaction transaction, string title)
        {
            List<(string, BoundingBox, string)> result = new();
            // Sheets are read once, in the same transaction, before the model-space scan, so each
            // block's centre can be matched against all sheet regions.
            List<SheetInfo> sheets = ReadLayoutSheets(database, transaction).Item1;
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId objectId in modelSpace)
            {
                if (objectId.IsErased)
                {
                    continue;
                }
                if (transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity && entity is BlockReference &&
                    ClassifyLayer(entity.Layer) == StringLookup.LookupString(735270453))
                {
                    BoundingBox extents;
                    try
                    {
                        extents = ToBoundingBox(entity.GeometricExtents);
                    }
                    catch
                    {
                        // If the extents cannot be read, a zero box at the origin is used instead.
                        // The block is still classified, and its centre counts as (0,0) for the
                        // sheet lookup.
                        extents = new BoundingBox(0d, 0d, 0d, 0d);
                    }
                    Item item = CreateEntityItem(entity, transaction, extents);
                    if (item != null && item.Kind == StringLookup.LookupString(735270400) && string.Equals(item.Title, title, StringComparison.Ordinal))
                    {
                        double centerX = (extents.GetMinX() + extents.GetMaxX()) / 2d;
                        double centerY = (extents.GetMinY() + extents.GetMaxY()) / 2d;
                        string sheetName = sheets.FirstOrDefault(sheet => sheet.Extents.HasValue &&
                            centerX >= sheet.Extents.Value.GetMinX() && centerX <= sheet.Extents.Value.GetMaxX() &&
                            centerY >= sheet.Extents.Value.GetMinY() && centerY <= sheet.Extents.Value.GetMaxY())?.Name;
                        result.Add((item.Handle, extents, sheetName));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Decides an entity's item kind. ClassifyLayer is tried first; if it gives nothing, layers
        /// starting with the first prefix give no kind, and layers starting with the second prefix
        /// give a fixed kind. The first-prefix test wins when both prefixes match. A non-report
        /// kind becomes a plain item, and no kind returns null.
        /// </summary>
        private static Item CreateEntityItem(Entity entity, Transaction transaction, BoundingBox extents)
        {
            string kind = ClassifyLayer(entity.Layer) ??
                (entity.Layer.StartsWith(StringLookup.LookupString(735472846), StringComparison.OrdinalIgnoreCase)
                    ? null
                    : entity.Layer.StartsWith(StringLookup.LookupString(735385561), StringComparison.OrdinalIgnoreCase)
                        ? StringLookup.LookupString(735539776)
                        : null);
            if (kind != StringLookup.LookupString(735270453))
            {
                if (kind != null)
                {
                    return new Item(kind, entity.Handle.ToString(), extents);
                }
                return null;
            }

            List<(string, string, string)> entries = ReadFingerprintEntries(entity, transaction, out string title);
            // A report block is complete only when a title was found, at least one entry exists,
            // and every entry has a non-empty third part. Otherwise it stays a report item that
            // carries whatever entries were read, possibly null.
            if (title == null || entries == null || !entries.All(entry => !string.IsNullOrEmpty(entry.Item3)))
            {
                return new Item(StringLookup.LookupString(735270453), entity.Handle.ToString(), extents, entries);
            }
            // A complete item carries its title and no details.
            return new Item(StringLookup.LookupString(735270400), entity.Handle.ToString(), extents, null, title);
        }

        /// <summary>
        /// Walks a block reference and its nested definitions, collecting report fingerprints from
        /// the Table entities it finds. Entries are de-duplicated by tuple value. The title comes
        /// from the first table whose report type yields a non-null title. Returns null when no
        /// entries were found; title is set either way.
        /// </summary>
        private static List<(string, string, string)> ReadFingerprintEntries(Entity entity, Transaction transaction, out string title)
        {
            List<(string, string, string)> entries = new();
            string reportTitle = null;
            try
            {
                IDrawingFingerprintService fingerprintService = ServiceLocator.GetRequiredService<IDrawingFingerprintService>();
                // The local function below is called before its declaration, which C# allows. Any
                // exception, including a missing fingerprint service, ends the walk; the entries
                // gathered up to that point are kept.
                CollectFingerprints(entity, 0);

                void CollectFingerprints(Entity current, int depth)
                {
                    if (current is Table)
                    {
                        string reportType = fingerprintService.GetReportFingerprint(current)?.ReportType;
                        (string, string, string)? entry = LabelPlacer.ReportEntry(reportType);
                        if (entry.HasValue && !entries.Contains(entry.Value))
                        {
                            entries.Add(entry.Value);
                        }
                        if (reportTitle == null)
                        {
                            reportTitle = TableModel.ReportTitle(reportType);
                        }
                    }
                    else if (current is BlockReference blockReference && depth < 3)
                    {
                        if (transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord definition)
                        {
                            foreach (ObjectId childId in definition)
                            {
                                if (!childId.IsErased && transaction.GetObject(childId, OpenMode.ForRead) is Entity child)
                                {
                                    CollectFingerprints(child, depth + 1);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures are logged at debug level only, so an unreadable block ends up without
                // entries and is never reported as an error.
                Log.Debug(exception, StringLookup.LookupString(735278001));
            }
            title = reportTitle;
            if (entries.Count <= 0)
            {
                return null;
            }
            return entries;
        }

        /// <summary>
        /// Turns detail tuples into anonymous objects with type, name and title fields. An item
        /// without details gives null instead of an empty list.
        /// </summary>
        private static List<object> ToSerializableEntries(Item item)
        {
            List<(string, string, string)> details = item.Details;
            if (details == null)
            {
                return null;
            }
            return details.Select(entry => (object)new { type = entry.Item1, name = entry.Item2, title = entry.Item3 }).ToList();
        }

        private static object ToSerializableItem(Item item)
        {
            // The handle, the serialised entries and the item's extents as a JSON object are
            // packed into a single result record.
            return new HandleReports<string, List<object>, object>(item.Handle, ToSerializableEntries(item), item.Extents.ToJsonObject());
        }

        /// <summary>
        /// Collapses every item of the one fixed kind into a single group record with a count and
        /// the union of their extents. Returns null when there are none. Example: boxes (0,0,1,1),
        /// (2,2,3,3) and (-1,0,0,1) give a count of 3 and extents (-1,0,3,3).
        /// </summary>
        private static object SummarizeItems(IEnumerable<Item> source)
        {
            List<Item> items = source.Where(item => item.Kind == StringLookup.LookupString(735270435)).ToList();
            if (items.Count == 0)
            {
                return null;
            }
            // The fold is seeded with the first item's box and skips that item, so no empty
            // starting box is needed.
            BoundingBox extents = items.Skip(1).Aggregate(items[0].Extents, (total, item) => UnionExtents(total, item.Extents));
            return new ObjectGroup<string, int, object, string>(StringLookup.LookupString(735270435), items.Count, extents.ToJsonObject(), StringLookup.LookupString(735278048));
        }

        /// <summary>
        /// Returns the model region of the named sheet, or null when no sheet matches or the
        /// matching sheet has no viewport region; the lookup error is dropped.
        /// </summary>
        internal static BoundingBox? FindSheetExtents(Database database, string sheetName)
        {
            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                List<SheetInfo> sheets = ReadLayoutSheets(database, transaction).Item1;
                // The read-only transaction is committed once the sheets are read; the lookup
                // after it works only on the returned records.
                transaction.Commit();
                SheetInfo sheet = FindSheetByName(sheets, sheetName, out _);
                return sheet?.Extents;
            }
        }

        /// <summary>
        /// Returns the first sheet whose name matches, ignoring case. Example: with sheets "E-101"
        /// and "E-102", "e-101" returns E-101, and "E-103" returns null with an error that lists
        /// both names. A matching sheet with no viewport region also returns null, with a different
        /// error.
        /// </summary>
        internal static SheetInfo FindSheetByName(List<SheetInfo> sheets, string searchName, out string error)
        {
            SheetInfo sheet = sheets.FirstOrDefault(candidate => string.Equals(candidate.Name, searchName, StringComparison.OrdinalIgnoreCase));
            error = sheet == null
                ? $"{StringLookup.LookupString(735277828)}{searchName}{StringLookup.LookupString(735277948)}{string.Join(StringLookup.LookupString(735469891), sheets.Select(candidate => candidate.Name))}{StringLookup.LookupString(735572782)}" + StringLookup.LookupString(735277915)
                : null;
            if (sheet != null && !sheet.Extents.HasValue)
            {
                error = StringLookup.LookupString(735271181) + sheet.Name + StringLookup.LookupString(735277797);
            }
            if (error != null)
            {
                return null;
            }
            return sheet;
        }

        /// <summary>
        /// Only computes a position; nothing is moved. Sheets and obstacles are read in one
        /// transaction, and entities whose handles are in excludedHandles do not count as
        /// obstacles. The placement itself runs after the commit and works only on boxes. On
        /// failure, LabelPlacer's reason is built into the error message and null is returned.
        /// </summary>
        internal static LabelPlacer.PlacementRecord PlaceItemOnSheet(Database database, string sheetName, BoundingBox itemExtents, bool preferCenter, double spacing, out string error, double minimumScale, double? fixedScale, IReadOnlySet<string> excludedHandles)
        {
            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                SheetInfo sheet = FindSheetByName(ReadLayoutSheets(database, transaction).Item1, sheetName, out error);
                if (sheet == null)
                {
                    // The read-only transaction is committed on this early return as well.
                    transaction.Commit();
                    return null;
                }
                BoundingBox sheetExtents = sheet.Extents.Value;
                List<BoundingBox> obstacles = CollectEntitiesInRegion(database, transaction, sheetExtents, excludedHandles).Item2;
                transaction.Commit();
                LabelPlacer.PlacementRecord placement = LabelPlacer.PlaceOnSheet(sheetExtents, itemExtents, obstacles, spacing, preferCenter, out string reason, minimumScale, fixedScale);
                if (placement == null)
                {
                    error = $"{StringLookup.LookupString(735277678)}{sheet.Name}{StringLookup.LookupString(735454579)}{reason}{StringLookup.LookupString(735277684)}{sheet.Name}{StringLookup.LookupString(735278512)}" + StringLookup.LookupString(735278483);
                }
                return placement;
            }
        }

        #endregion

        #region sheet export / lookup / delete

        /// <summary>
        /// Factory for the sheet export tool; its text fields come from the string table.
        /// </summary>
        private static AssistantHostTool CreateSheetExportTool() => new()
        {
            Name = StringLookup.LookupString(735278550),
            Description = StringLookup.LookupString(735278385),
            InputSchema = StringLookup.LookupString(735278861),
            InvokeAsync = InvokeSheetExportAsync,
        };

        /// <summary>
        /// Factory for the sheet lookup tool; its text fields come from the string table.
        /// </summary>
        private static AssistantHostTool CreateSheetLookupTool() => new()
        {
            Name = StringLookup.LookupString(735278783),
            Description = StringLookup.LookupString(735278751),
            InputSchema = StringLookup.LookupString(735280060),
            InvokeAsync = InvokeSheetLookupAsync,
        };

        /// <summary>
        /// Factory for the sheet delete tool; its text fields come from the string table.
        /// </summary>
        private static AssistantHostTool CreateSheetDeleteTool() => new()
        {
            Name = StringLookup.LookupString(735280435),
            Description = StringLookup.LookupString(735280407),
            InputSchema = StringLookup.LookupString(735280778),
            InvokeAsync = InvokeSheetDeleteAsync,
        };

        /// <summary>
        /// Splits handle strings into those that name a live block reference on a riser-class layer
        /// and those rejected with a message. Resolved handles are normalised through
        /// Handle.ToString, so "00A3" comes back as "A3". The rejection text includes the original
        /// string, and the layer name when the layer was the reason.
        /// </summary>
        internal static (List<string>, List<string>) ResolveBlockHandles(Database database, IEnumerable<string> handles)
        {
            List<string> resolved = new();
            List<string> rejected = new();
            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (string handle in handles)
                {
                    // A string that is not hexadecimal, is unknown to the database, belongs to an
                    // erased object or is not a block reference gets the same rejection message.
                    if (!(long.TryParse(handle, NumberStyles.HexNumber, null, out long value) &&
                          database.TryGetObjectId(new Handle(value), out ObjectId objectId) && !objectId.IsErased &&
                          transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity && entity is BlockReference))
                    {
                        rejected.Add(handle + StringLookup.LookupString(735248806));
                        continue;
                    }
                    if (ClassifyLayer(entity.Layer) != StringLookup.LookupString(735408743))
                    {
                        rejected.Add(handle + StringLookup.LookupString(735248795) + entity.Layer + StringLookup.LookupString(735467507));
                    }
                    else
                    {
                        resolved.Add(entity.Handle.ToString());
                    }
                }
                transaction.Commit();
                return (resolved, rejected);
            }
        }

        /// <summary>
        /// Returns the extents of every handle that resolves to a live entity. Invalid handles and
        /// entities without extents are skipped silently, so the result can be shorter than the
        /// input and is not aligned with it by index.
        /// </summary>
        internal static List<BoundingBox> GetHandleExtents(Database database, IEnumerable<string> handles)
        {
            List<BoundingBox> result = new();
            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (string handle in handles)
                {
                    if (long.TryParse(handle, NumberStyles.HexNumber, null, out long value) &&
                        database.TryGetObjectId(new Handle(value), out ObjectId objectId) && !objectId.IsErased &&
                        transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity)
                    {
                        try
                        {
                            result.Add(ToBoundingBox(entity.GeometricExtents));
                        }
                        catch
                        {
                        }
                    }
                }
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Lists every paper layout whose viewports show any part of the given regions. Each result
        /// holds the layout name, whether the layout is plottable, and the model regions of all its
        /// viewports. An empty region list returns at once without opening a transaction.
        /// </summary>
        internal static List<(string, bool, List<BoundingBox>)> GroupLayoutsByExtents(Database database, IReadOnlyList<BoundingBox> regions)
        {
            List<(string, bool, List<BoundingBox>)> result = new();
            if (regions.Count == 0)
            {
                return result;
            }
            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                DBDictionary layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in layouts)
                {
                    Layout layout = (Layout)transaction.GetObject(entry.Value, OpenMode.ForRead);
                    if (layout.ModelType)
                    {
                        continue;
                    }
                    List<BoundingBox> viewportExtents = GetViewportExtents(layout, transaction);
                    if (viewportExtents.Any(extents => regions.Any(region => TouchesExtents(extents, region))))
                    {
                        result.Add((layout.LayoutName, SheetLayouts.IsPlottable(layout), viewportExtents));
                    }
                }
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Returns the model region shown by each viewport of a layout except the first, which is
        /// the layout's own paper-space viewport. GetViewports is used when it returns more than
        /// one id; otherwise the viewports are taken from the layout's block in drawing order.
        /// </summary>
        private static List<BoundingBox> GetViewportExtents(Layout layout, Transaction transaction)
        {
            ObjectIdCollection viewportIds = layout.GetViewports();
            IEnumerable<Viewport> viewports;
            if (viewportIds != null && viewportIds.Count > 1)
            {
                // This sequence is lazy, but the ToList below consumes it while the caller's
                // transaction is still open.
                viewports = viewportIds.Cast<ObjectId>().Skip(1).Select(objectId => (Viewport)transaction.GetObject(objectId, OpenMode.ForRead));
            }
            else
            {
                BlockTableRecord layoutBlock = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                viewports = layoutBlock.Cast<ObjectId>().Select(objectId => transaction.GetObject(objectId, OpenMode.ForRead)).OfType<Viewport>().Skip(1).ToList();
            }
            return viewports.Select(viewport => LabelPlacer.ViewportModelExtents(viewport.ViewTarget.X, viewport.ViewTarget.Y, viewport.ViewCenter.X, viewport.ViewCenter.Y, viewport.Width, viewport.Height, viewport.CustomScale)).ToList();
        }

        /// <summary>
        /// Erases every handle that resolves to a live object. All erasures commit together in one
        /// transaction, and invalid or already-erased handles are skipped.
        /// </summary>
        internal static void EraseHandles(Database database, IEnumerable<string> handles)
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                foreach (string handle in handles)
                {
                    if (long.TryParse(handle, NumberStyles.HexNumber, null, out long value) &&
                        database.TryGetObjectId(new Handle(value), out ObjectId objectId) && !objectId.IsErased)
                    {
                        transaction.GetObject(objectId, OpenMode.ForWrite).Erase();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Classifies a layer name by prefix, ignoring case. The report prefix is tested before the
        /// riser prefix. Each prefix comes from the project settings when it is non-blank;
        /// otherwise a fixed fallback from the string table is used, and this also applies when
        /// there are no settings. Returns null when neither prefix matches.
        /// </summary>
        internal static string ClassifyLayer(string layer)
        {
            ProjectSettings settings = SettingsHelper.CurrentProjectSettings;
            if (StartsWithPrefix(layer, settings?.ReportComponentLayer, StringLookup.LookupString(735248895)))
            {
                return StringLookup.LookupString(735270453);
            }
            if (StartsWithPrefix(layer, settings?.RiserComponentLayer, StringLookup.LookupString(735248847)))
            {
                return StringLookup.LookupString(735408743);
            }
            return null;
        }

        /// <summary>
        /// Picks the viewport with the largest paper area after skipping the first, paper-space
        /// viewport. Ties go to the earlier viewport because the sort is stable. Returns null when
        /// only that first viewport exists. openMode lets the clone path open the viewports for
        /// write.
        /// </summary>
        internal static Viewport FindMainViewport(Layout layout, List<Viewport> viewports, Transaction transaction, OpenMode openMode)
        {
            ObjectIdCollection viewportIds = layout.GetViewports();
            List<Viewport> candidates = viewportIds != null && viewportIds.Count > 1
                ? viewportIds.Cast<ObjectId>().Skip(1).Select(objectId => (Viewport)transaction.GetObject(objectId, openMode)).ToList()
                : viewports.Skip(1).ToList();
            return candidates.OrderByDescending(viewport => viewport.Width * viewport.Height).FirstOrDefault();
        }

        /// <summary>
        /// Creates a copy of a sheet layout placed at targetExtents and returns the result of
        /// refreshing the sheet index. The layout is cloned first. One transaction then handles the
        /// title texts, rewrites the new layout's attributes and texts, and re-centres its main
        /// viewport on the target region.
        /// </summary>
        internal static int CloneSheetLayout(Document document, SheetInfo source, List<SheetInfo> sheets, string newLayoutName, string number, string description, TitleBlockInfo titleBlock, BoundingBox targetExtents, bool copyTitleBlock)
        {
            Database database = document.Database;
            BoundingBox sourceExtents = source.Extents.Value;
            // The new title joins number and description with the separator and skips blank parts,
            // so a missing description gives just the number.
            string title = string.Join(StringLookup.LookupString(735467703), new[] { number, description }.Where(part => !string.IsNullOrWhiteSpace(part)));
            using (document.LockDocument())
            {
                string sourceTitle = source.Title;
                // The new layout gets a tab order that LabelPlacer computes from the new name and
                // the existing names and tab orders.
                LayoutManager.Current.CloneLayout(source.Name, newLayoutName, LabelPlacer.TabOrderForNewLayout(newLayoutName, sheets.Select(sheet => (sheet.Name, sheet.TabOrder))));
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                    List<DBText> titleTexts = new();
                    // A title block is handled in one of three ways. A titleBlock passed in has
                    // its existing texts retitled in place and nothing copied. Otherwise the
                    // source sheet's frame and texts are cloned to the target. With neither, a
                    // fresh frame is drawn.
                    if (copyTitleBlock)
                    {
                        if (titleBlock != null)
                        {
                            foreach (ObjectId textId in titleBlock.EntityIds)
                            {
                                titleTexts.Add((DBText)transaction.GetObject(textId, OpenMode.ForWrite));
                            }
                        }
                        else if (source.TitleBlock != null)
                        {
                            // The copy is shifted by the offset between the lower-left corners of
                            // the two regions. Example: source minimum (0,0) and target minimum
                            // (500,0) move every cloned entity by (500,0,0).
                            Matrix3d displacement = Matrix3d.Displacement(new Vector3d(targetExtents.GetMinX() - sourceExtents.GetMinX(), targetExtents.GetMinY() - sourceExtents.GetMinY(), 0d));
                            foreach (ObjectId objectId in new[] { source.TitleBlock.BlockId }.Concat(source.TitleBlock.EntityIds))
                            {
                                // Clone returns a copy that is not yet in the database, so it must
                                // be appended to model space and registered with the transaction.
                                Entity copy = (Entity)((Entity)transaction.GetObject(objectId, OpenMode.ForRead)).Clone();
                                copy.TransformBy(displacement);
                                modelSpace.AppendEntity(copy);
                                transaction.AddNewlyCreatedDBObject(copy, true);
                                if (copy is DBText copiedText)
                                {
                                    titleTexts.Add(copiedText);
                                }
                            }
                        }
                        else
                        {
                            DrawSheetFrame(database, transaction, modelSpace, targetExtents, newLayoutName, title, LabelPlacer.RevisionLine(source.Revision, source.Scale));
                        }
                    }

                    // Each collected title text is rewritten. If a sheet name can be parsed from
                    // it, only the marker plus the old name is replaced, so the rest of the line
                    // survives. Otherwise the whole text becomes the new name, the separator and
                    // the title.
                    foreach (DBText titleText in titleTexts)
                    {
                        string previousName = LabelPlacer.SheetNameOfTitle(titleText.TextString);
                        if (previousName != null)
                        {
                            titleText.TextString = titleText.TextString.Replace(StringLookup.LookupString(735248856) + previousName, StringLookup.LookupString(735248856) + newLayoutName);
                        }
                        else
                        {
                            titleText.TextString = newLayoutName + StringLookup.LookupString(735456351) + title;
                        }
                    }

                    DBDictionary layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                    Layout layout = (Layout)transaction.GetObject(layouts.GetAt(newLayoutName), OpenMode.ForRead);
                    if (copyTitleBlock)
                    {
                        // The new layout becomes current only on the title-block path; the other
                        // path leaves the current layout as it was.
                        SheetLayouts.MakeCurrent(layout);
                    }

                    BlockTableRecord layoutBlock = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    List<Viewport> viewports = new();
                    foreach (ObjectId objectId in layoutBlock)
                    {
                        // Every object in the layout block is opened for write, including entities
                        // that end up unchanged.
                        DBObject dbObject = transaction.GetObject(objectId, OpenMode.ForWrite);
                        if (dbObject is Viewport viewport)
                        {
                            viewports.Add(viewport);
                        }
                        else if (dbObject is BlockReference blockReference)
                        {
                            foreach (ObjectId attributeId in blockReference.AttributeCollection)
                            {
                                AttributeReference attribute = (AttributeReference)transaction.GetObject(attributeId, OpenMode.ForWrite);
                                string tag = attribute.Tag.ToUpperInvariant();
                                if (tag == StringLookup.LookupString(735548065))
                                {
                                    attribute.TextString = number;
                                }
                                else if (tag == StringLookup.LookupString(735548085))
                                {
                                    attribute.TextString = description;
                                }
                                else if (tag == StringLookup.LookupString(735248673))
                                {
                                    // An attribute whose value comes from a field is left alone,
                                    // so the field keeps supplying the sheet name.
                                    if (!attribute.HasFields)
                                    {
                                        attribute.TextString = newLayoutName;
                                    }
                                }
                            }
                        }
                        else if (dbObject is DBText text)
                        {
                            if (text.TextString == source.Name)
                            {
                                text.TextString = newLayoutName;
                            }
                            else if (sourceTitle.Length > 0 && text.TextString == sourceTitle)
                            {
                                text.TextString = title;
                            }
                        }
                    }

                    Viewport mainViewport = FindMainViewport(layout, viewports, transaction, OpenMode.ForWrite);
                    if (mainViewport != null)
                    {
                        double centerX = (targetExtents.GetMinX() + targetExtents.GetMaxX()) / 2d;
                        double centerY = (targetExtents.GetMinY() + targetExtents.GetMaxY()) / 2d;
                        // ViewCenter is set to the target centre minus ViewTarget. Example: target
                        // extents (500,0)-(900,300) with ViewTarget (0,0) give ViewCenter
                        // (700,150), so the viewport shows the new region centred.
                        mainViewport.ViewCenter = new Point2d(centerX - mainViewport.ViewTarget.X, centerY - mainViewport.ViewTarget.Y);
                    }
                    transaction.Commit();
                }
            }

            // The sheet index is refreshed under a second lock, taken after the clone's
            // transaction has committed.
            using (document.LockDocument())
            {
                return ExcludedNames.RefreshSheetIndex(database);
            }
        }

        /// <summary>
        /// Returns the number, or the whole title when the number is blank, together with the
        /// description after a marker is removed and a suffix is appended, trimmed. These parts are
        /// the key that FindMatchingSheets compares.
        /// </summary>
        private static (string, string) GetSheetTitleParts(SheetInfo sheet)
        {
            return (string.IsNullOrWhiteSpace(sheet.Number) ? sheet.Title : sheet.Number,
                ((sheet.Description ?? string.Empty).Replace(StringLookup.LookupString(735248690), string.Empty).Trim() + StringLookup.LookupString(735248652)).Trim());
        }

        /// <summary>
        /// Collapses runs of spaces into the separator and upper-cases the result, so " e  101 "
        /// and "E 101" normalise to the same string; null becomes empty.
        /// </summary>
        private static string NormalizeName(string text)
        {
            return string.Join(StringLookup.LookupString(735467703), (text ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        }

        /// <summary>
        /// Returns the sheets with plottable layouts, not in excludedNames, whose normalised title
        /// parts equal the given ones, ordered by tab order.
        /// </summary>
        private static List<SheetInfo> FindMatchingSheets(Database database, string number, string description, ICollection<string> excludedNames)
        {
            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                List<SheetInfo> matches = ReadLayoutSheets(database, transaction).Item1
                    .Where(sheet => !excludedNames.Contains(sheet.Name) && HasPlottableLayout(database, transaction, sheet.Name))
                    .Where(sheet =>
                    {
                        (string sheetNumber, string sheetDescription) = GetSheetTitleParts(sheet);
                        return NormalizeName(sheetNumber) == NormalizeName(number) && NormalizeName(sheetDescription) == NormalizeName(description);
                    })
                    .OrderBy(sheet => sheet.TabOrder)
                    .ToList();
                transaction.Commit();
                return matches;
            }
        }

        /// <summary>
        /// Returns a sheet to continue on from sheetName. It reuses another plottable sheet with
        /// the same title parts when one exists and sets existing to true. Otherwise it clones the
        /// source into a free model area under a new copy name. Returns null when the source is not
        /// found or the new sheet cannot be read back with a region.
        /// </summary>
        internal static SheetInfo FindOrCreateSheet(Document document, string sheetName, out bool existing)
        {
            existing = false;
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

            SheetInfo source = FindSheetByName(sheets, sheetName, out string error);
            if (source == null)
            {
                return null;
            }
            (string number, string description) = GetSheetTitleParts(source);
            // The source sheet itself is excluded, so only sibling sheets with the same number and
            // description count as matches.
            SheetInfo match = FindMatchingSheets(database, number, description, new[] { source.Name }).FirstOrDefault();
            if (match != null)
            {
                existing = true;
                return match;
            }

            string newLayoutName = LabelPlacer.FreeLayoutCopyName(source.Name, sheets.Select(sheet => sheet.Name));
            // The source region is passed as both size arguments, so the new area has the same
            // size as the source sheet and avoids every sheet area and merged model extent.
            BoundingBox targetExtents = LabelPlacer.FreeAreaForNewSheet(source.Extents.Value, source.Extents.Value, CollectSheetExtents(sheets, titleBlocks), modelExtents, LabelPlacer.LabelPosition.Auto);
            // A null titleBlock with copyTitleBlock set means the source's title block is cloned,
            // or a fresh frame is drawn when the source has none.
            CloneSheetLayout(document, source, sheets, newLayoutName, number, description, null, targetExtents, true);
            // The sheets are read again after the clone because the new layout, and its region
            // taken from the re-centred viewport, only exist after the commit.
            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                List<SheetInfo> updated = ReadLayoutSheets(database, transaction).Item1;
                transaction.Commit();
                return FindSheetByName(updated, newLayoutName, out error);
            }
        }

        /// <summary>
        /// Moves the model-space entities not in existingIds onto the named sheet, one at a time,
        /// at a shared scale. When an entity does not fit, it continues on a matching or newly
        /// cloned sheet. Returns a summary record, or a note when there is nothing to place; placed
        /// and total report the counts.
        /// </summary>
        internal static object PlanAutoArrange(Document document, HashSet<ObjectId> existingIds, string sheetName, double spacing, bool allowScaling, out int placed, out int total)
        {
            placed = total = 0;
            Database database = document.Database;
            List<(ObjectId, BoundingBox)> entities = new();
            string error;
            string currentSheet;
            string number;
            string description;
            BoundingBox sheetExtents;
            List<BoundingBox> obstacles;
            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
                foreach (ObjectId objectId in modelSpace)
                {
                    // Only entities absent from the existingIds snapshot are arranged; entities
                    // without extents are left out of the run entirely.
                    if (!existingIds.Contains(objectId) && !objectId.IsErased &&
                        transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity)
                    {
                        try
                        {
                            entities.Add((objectId, ToBoundingBox(entity.GeometricExtents)));
                        }
                        catch
                        {
                        }
                    }
                }
                // The sheet is resolved inside the same transaction as the entity scan, so both
                // come from one consistent read.
                SheetInfo sheet = FindSheetByName(ReadLayoutSheets(database, transaction).Item1, sheetName, out error);
                currentSheet = sheet.Name;
                (number, description) = GetSheetTitleParts(sheet);
                sheetExtents = sheet.Extents.Value;
                // Obstacle boxes equal to one of the entities being arranged are dropped, so an
                // entity already lying inside the sheet does not block its own placement.
                obstacles = CollectEntitiesInRegion(database, transaction, sheetExtents, null).Item2
                    .Where(extents => !entities.Any(entity => entity.Item2.Equals(extents)))
                    .ToList();
                transaction.Commit();
            }

            if (entities.Count == 0)
            {
                return new NoteRecord<string>(StringLookup.LookupString(735248669));
            }
            total = entities.Count;
            // Tallest entities are placed first; among entities of equal height, narrower ones go
            // first.
            entities = entities.OrderByDescending(entity => entity.Item2.GetHeight()).ThenBy(entity => entity.Item2.GetWidth()).ToList();

            BoundingBox usableExtents = LabelPlacer.UsableSheetArea(sheetExtents);
            // The shared scale is the largest value at which the tallest and the widest entity
            // each fit the usable area, capped at 1. Example: usable 380 by 260, tallest 520 and
            // widest 300 give min(1, 0.5, 1.27) = 0.5.
            double scale = Math.Min(1d, Math.Min(usableExtents.GetHeight() / entities.Max(entity => entity.Item2.GetHeight()), usableExtents.GetWidth() / entities.Max(entity => entity.Item2.GetWidth())));
            // The scale is rounded down to a multiple of 0.05 and kept at 0.5 or above, so 0.73
            // becomes 0.70 and 0.3 becomes 0.5. Without scaling allowed it is always 1.
            scale = allowScaling ? Math.Max(0.5, Math.Floor(scale * 20d) / 20d) : 1d;
            List<string> placedSheets = new();
            int failed = 0;
            List<string> createdSheets = new();
            List<string> reusedSheets = new();
            foreach ((ObjectId objectId, BoundingBox extents) in entities)
            {
                // The footprint is the scaled box with its top-left corner at the origin. Example:
                // extents (100,50)-(300,250) at scale 0.5 give (0,-100)-(100,0).
                BoundingBox footprint = new BoundingBox((extents.GetMinX() - extents.GetMinX()) * scale, (extents.GetMinY() - extents.GetMaxY()) * scale, (extents.GetMaxX() - extents.GetMinX()) * scale, 0d);
                LabelPlacer.PlacementRecord placement = LabelPlacer.PlaceOnSheet(sheetExtents, footprint, obstacles, spacing, false, out error, 0.5, null);
                // A new sheet is tried only when the current sheet has obstacles. On an empty
                // sheet the entity cannot fit at all, so it is counted as failed.
                if (placement == null && obstacles.Count > 0)
                {
                    SheetInfo nextSheet = FindOrCreateSheet(document, currentSheet, out bool existing);
                    BoundingBox? nextExtents = nextSheet?.Extents;
                    if (nextExtents.HasValue)
                    {
                        (existing ? reusedSheets : createdSheets).Add(nextSheet.Name);
                        currentSheet = nextSheet.Name;
                        sheetExtents = nextExtents.GetValueOrDefault();
                        // A new sheet starts with no obstacles; a reused sheet takes what is
                        // already drawn inside its region as obstacles.
                        obstacles = new List<BoundingBox>();
                        // A reused sheet takes what is already drawn inside its region as
                        // obstacles, except boxes equal to those of the entities being arranged.
                        if (existing)
                        {
                            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
                            {
                                obstacles = CollectEntitiesInRegion(database, transaction, sheetExtents, null).Item2
                                    .Where(obstacle => !entities.Any(item => item.Item2.Equals(obstacle)))
                                    .ToList();
                                transaction.Commit();
                            }
                        }
                        // The entity gets one retry on the next sheet; if that also fails, it is
                        // counted as failed.
                        placement = LabelPlacer.PlaceOnSheet(sheetExtents, footprint, obstacles, spacing, false, out error, 0.5, null);
                    }
                }

                if (placement == null)
                {
                    failed++;
                }
                else
                {
                    using (Transaction transaction = database.TransactionManager.StartTransaction())
                    {
                        Entity entity = (Entity)transaction.GetObject(objectId, OpenMode.ForWrite);
                        // Scaling about the top-left corner is applied first, then the
                        // displacement moves that corner to the placement point. Example: extents
                        // (100,50)-(300,250), scale 0.5 and placement (1000,800) end at
                        // (1000,700)-(1100,800).
                        Matrix3d transform = Matrix3d.Displacement(new Vector3d(placement.X - extents.GetMinX(), placement.Y - extents.GetMaxY(), 0d)) *
                            Matrix3d.Scaling(scale, new Point3d(extents.GetMinX(), extents.GetMaxY(), 0d));
                        // The transform is passed together with the scale, so linetype scaling can
                        // follow the geometry.
                        ArrangedEntities.TransformAndScaleLinetype(entity, transform, scale);
                        transaction.Commit();
                    }
                    // Each placed box becomes an obstacle, so later entities on the same sheet are
                    // placed around it.
                    obstacles.Add(placement.Bounds);
                    placedSheets.Add(currentSheet);
                }
            }

            placed = total - failed;
            // Sibling sheets with the same title parts that received no entity are listed as
            // unused; the starting sheet is never listed.
            List<string> unusedSheets = FindMatchingSheets(database, number, description, placedSheets.Concat(new[] { sheetName }).ToList())
                .Select(sheet => sheet.Name)
                .ToList();
            // Gives each sheet's count of placed entities, in the order the sheets were first
            // used.
            List<ValuePair3<string, int>> sheetCounts = placedSheets
                .GroupBy(name => name)
                .Select(group => new ValuePair3<string, int>(group.Key, group.Count()))
                .ToList();
            // Empty lists and a zero failure count become null in the summary.
            return new SheetLayoutRecord<int, double, List<ValuePair3<string, int>>, List<string>, List<string>, List<string>, int?, string>(
                entities.Count,
                Math.Round(scale, 2),
                sheetCounts,
                createdSheets.Count > 0 ? createdSheets : null,
                reusedSheets.Count > 0 ? reusedSheets : null,
                unusedSheets.Count > 0 ? unusedSheets : null,
                failed > 0 ? failed : null,
                failed > 0 ? StringLookup.LookupString(735248761) : null);
        }

        #endregion

        #region sheet update

        /// <summary>
        /// Factory for the sheet update tool; it shares its input schema entry with the layout
        /// clone tool.
        /// </summary>
        private static AssistantHostTool CreateSheetUpdateTool() => new()
        {
            Name = StringLookup.LookupString(735248540),
            Description = StringLookup.LookupString(735248625),
            InputSchema = StringLookup.LookupString(735277116),
            InvokeAsync = InvokeSheetUpdateAsync,
        };

        /// <summary>
        /// False when no layout has that name; otherwise SheetLayouts decides whether the layout is
        /// plottable.
        /// </summary>
        private static bool HasPlottableLayout(Database database, Transaction transaction, string layoutName)
        {
            DBDictionary layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
            if (layouts.Contains(layoutName) && transaction.GetObject(layouts.GetAt(layoutName), OpenMode.ForRead) is Layout layout)
            {
                return SheetLayouts.IsPlottable(layout);
            }
            return false;
        }

        /// <summary>
        /// Deletes the named layout under a document lock. If the deletion throws, the error is
        /// logged, false is returned and model space is untouched. After a successful deletion, the
        /// sheet's title frame and texts are erased as well, unless keepTitleBlock is set or the
        /// sheet has no title block.
        /// </summary>
        private static bool DeleteSheetLayout(Document document, SheetInfo sheet, bool keepTitleBlock)
        {
            Database database = document.Database;
            using (document.LockDocument())
            {
                try
                {
                    LayoutManager.Current.DeleteLayout(sheet.Name);
                }
                catch (Exception exception)
                {
                    Log.Warning(exception, StringLookup.LookupString(735249132), sheet.Name);
                    return false;
                }

                if (sheet.TitleBlock == null || keepTitleBlock)
                {
                    return true;
                }

                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId objectId in new[] { sheet.TitleBlock.BlockId }.Concat(sheet.TitleBlock.EntityIds))
                    {
                        // Ids that are already erased are skipped, so a frame or text removed
                        // earlier does not throw here.
                        if (!objectId.IsErased)
                        {
                            transaction.GetObject(objectId, OpenMode.ForWrite).Erase();
                        }
                    }
                    transaction.Commit();
                }
            }
            return true;
        }

        /// <summary>
        /// Collects the plan extents of each bounded model-space entity and merges overlapping
        /// boxes into larger ones, giving the occupied areas that a new sheet has to avoid.
        /// </summary>
        private static List<BoundingBox> GetModelExtents(Database database, Transaction transaction)
        {
            List<BoundingBox> result = new();
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId objectId in modelSpace)
            {
                if (objectId.IsErased)
                {
                    continue;
                }
                if (transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity && !(entity is Ray || entity is Xline))
                {
                    try
                    {
                        result.Add(ToBoundingBox(entity.GeometricExtents));
                    }
                    catch
                    {
                    }
                }
            }
            return GridLabelCatalog.MergeOverlappingBoxes(result);
        }

        /// <summary>
        /// A blank prefix falls back to fallbackPrefix. Matching ignores case, so "fa-riser" starts
        /// with "FA-".
        /// </summary>
        internal static bool StartsWithPrefix(string text, string prefix, string fallbackPrefix)
        {
            return text.StartsWith(string.IsNullOrWhiteSpace(prefix) ? fallbackPrefix : prefix, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        /// <summary>
        /// A sheet as read from one paper layout. Extents is the model region of its main viewport
        /// and is null when the layout has none; ViewportId is then null too.
        /// </summary>
        internal sealed record SheetInfo(string Name, int TabOrder, string Number, string Description, string Revision, double Scale, BoundingBox? Extents, TitleBlockInfo TitleBlock, ObjectId ViewportId)
        {
            /// <summary>
            /// Joins the non-blank number and description with the separator, so a sheet with
            /// neither has an empty Title.
            /// </summary>
            public string Title => string.Join(StringLookup.LookupString(735467703), new[] { Number, Description }.Where(part => !string.IsNullOrWhiteSpace(part))).Trim();
        }

        /// <summary>
        /// BlockId is the frame polyline. EntityIds are the texts inside the frame from top to
        /// bottom, and TitleText is the top-most one.
        /// </summary>
        internal sealed record TitleBlockInfo(BoundingBox Extents, string TitleNumber, string TitleText, string TitleDate, ObjectId BlockId, List<ObjectId> EntityIds);

        /// <summary>
        /// Details is set only for report items that are not yet complete, and Title only for
        /// complete ones.
        /// </summary>
        internal sealed record Item(string Kind, string Handle, BoundingBox Extents, List<(string, string, string)> Details = null, string Title = null);
    }
}
