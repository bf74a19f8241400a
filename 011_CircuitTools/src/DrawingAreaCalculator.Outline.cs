using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using zalrora.Settings;
using Serilog;

// The area-outline engine that ATAREA and ATPLANDUMP run: within a view scope (ignored layers off,
// model space current) it outlines the visible construction with a closed polyline on the area
// boundary layer.
internal static partial class DrawingAreaCalculator
{
    /// <summary>The layer the outline is drawn on; it is the first of AreaSettings' ignored layers.</summary>
    internal const string OutlineLayer = "AREA_BOUNDARY";

    /// <summary>Turns off every layer named in the ignore lists that is on, and remembers them for RestoreLayers.</summary>
    private static ObjectIdHolder HideLayers(Database database, IEnumerable<string> ignoreLayers, IReadOnlyList<string> extraLayers)
    {
        var holder = new ObjectIdHolder();
        var names = new HashSet<string>((ignoreLayers ?? Enumerable.Empty<string>()).Concat(extraLayers ?? Array.Empty<string>()), StringComparer.OrdinalIgnoreCase);
        if (names.Count == 0)
            return holder;
        using (Transaction tr = database.TransactionManager.StartTransaction())
        {
            var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId id in layers)
            {
                var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (!names.Contains(layer.Name) || layer.IsOff)
                    continue;
                layer.UpgradeOpen();
                layer.IsOff = true;
                holder.objectIds.Add(id);
            }
            tr.Commit();
        }
        return holder;
    }

    /// <summary>Turns the layers HideLayers turned off back on.</summary>
    private static void RestoreLayers(Database database, ObjectIdHolder holder)
    {
        if (holder == null || holder.GetCount() == 0)
            return;
        try
        {
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in holder.objectIds.Where(i => i.IsValid && !i.IsErased))
                    ((LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite)).IsOff = false;
                tr.Commit();
            }
            holder.objectIds.Clear();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Restoring the layers hidden for the area outline failed");
        }
    }

    /// <summary>The gap tolerance the scope sets while it is open: the area settings' one.</summary>
    private static double GetViewValue(Database database, AreaSettings settings) => Math.Max(0d, settings.GapTolerance);

    /// <summary>The part of the drawing the current view shows.</summary>
    private static BlockExportHelper.BoundingBox? GetViewBounds(Editor editor)
    {
        using ViewTableRecord view = editor.GetCurrentView();
        if (view.Width <= 0d || view.Height <= 0d)
            return null;
        return new BlockExportHelper.BoundingBox(
            view.CenterPoint.X - view.Width / 2d, view.CenterPoint.Y - view.Height / 2d,
            view.CenterPoint.X + view.Width / 2d, view.CenterPoint.Y + view.Height / 2d);
    }

    /// <summary>The outline's grid cell: a hundredth of the drawing's larger extent (1 for an empty drawing).</summary>
    private static double GetCellSize(Database database)
    {
        double size;
        try
        {
            size = Math.Max(database.Extmax.X - database.Extmin.X, database.Extmax.Y - database.Extmin.Y) / 100d;
        }
        catch
        {
            size = 0d;
        }
        return size > 0d && !double.IsInfinity(size) ? size : 1d;
    }

    internal sealed partial class ViewScope
    {
        /// <summary>
        /// Outlines what the scope shows and draws the outline; returns null when it was drawn, or
        /// why nothing was found.
        /// </summary>
        public string Execute()
        {
            BlockExportHelper.BoundingBox? outline = areaProcessor.FindOutline(out int count);
            processedCount += count;
            if (!outline.HasValue)
            {
                skippedCount++;
                return "no visible entities in the area";
            }

            var database = document.Database;
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
                if (!layers.Has(OutlineLayer))
                {
                    layers.UpgradeOpen();
                    var layer = new LayerTableRecord { Name = OutlineLayer };
                    layers.Add(layer);
                    tr.AddNewlyCreatedDBObject(layer, true);
                }

                var box = outline.Value;
                var polyline = new Polyline();
                polyline.AddVertexAt(0, new Point2d(box.MinX, box.MinY), 0d, 0d, 0d);
                polyline.AddVertexAt(1, new Point2d(box.MaxX, box.MinY), 0d, 0d, 0d);
                polyline.AddVertexAt(2, new Point2d(box.MaxX, box.MaxY), 0d, 0d, 0d);
                polyline.AddVertexAt(3, new Point2d(box.MinX, box.MaxY), 0d, 0d, 0d);
                polyline.Closed = true;
                polyline.Layer = OutlineLayer;
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                ObjectId id = modelSpace.AppendEntity(polyline);
                tr.AddNewlyCreatedDBObject(polyline, true);
                idPairs.Add((id, modelSpace.ObjectId));
                tr.Commit();
            }
            return null;
        }

        /// <summary>Model space is made current so the outline reads and draws there; Dispose switches back.</summary>
        private static void PrepareDatabase(Database database)
        {
            var layouts = LayoutManager.Current;
            if (!string.Equals(layouts.CurrentLayout, "Model", StringComparison.OrdinalIgnoreCase))
                layouts.CurrentLayout = "Model";
        }

        /// <summary>Logs what the scope did and forgets the ids it drew.</summary>
        private void ReleaseTemporaryObjects()
        {
            Log.Debug("Area outline: {Processed} entities read, {Skipped} empty areas, {Drawn} outlines in {Elapsed}",
                processedCount, skippedCount, idPairs.Count, stopwatch.Elapsed);
            idPairs.Clear();
        }
    }

    internal sealed partial class AreaProcessor
    {
        /// <summary>Limits the outline to this area; without one the whole model space counts.</summary>
        public void SetArea(BlockExportHelper.BoundingBox area, bool append)
        {
            if (append && bounds.HasValue)
                regions.Add(bounds.Value);
            bounds = area;
        }

        /// <summary>
        /// The extents of the visible model-space entities on layers that are on (within the area
        /// where one is set), grown by half a cell; null when none is there.
        /// </summary>
        public BlockExportHelper.BoundingBox? FindOutline(out int count)
        {
            count = 0;
            if (!enabled)
                return null;
            var database = document.Database;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity entity) || !entity.Visible)
                        continue;
                    if (entity.LayerId.IsValid && ((LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead)).IsOff)
                        continue;
                    Extents3d extents;
                    try
                    {
                        extents = entity.GeometricExtents;
                    }
                    catch
                    {
                        continue;
                    }
                    if (bounds.HasValue && (extents.MaxPoint.X < bounds.Value.MinX || extents.MinPoint.X > bounds.Value.MaxX
                                            || extents.MaxPoint.Y < bounds.Value.MinY || extents.MinPoint.Y > bounds.Value.MaxY))
                        continue;
                    processedIds.Add(id);
                    count++;
                    minX = Math.Min(minX, extents.MinPoint.X);
                    minY = Math.Min(minY, extents.MinPoint.Y);
                    maxX = Math.Max(maxX, extents.MaxPoint.X);
                    maxY = Math.Max(maxY, extents.MaxPoint.Y);
                }
                tr.Commit();
            }
            if (count == 0)
                return null;
            return new BlockExportHelper.BoundingBox(minX - halfCellSize, minY - halfCellSize, maxX + halfCellSize, maxY + halfCellSize);
        }
    }

    private sealed partial class ObjectIdHolder
    {
        public int GetCount() => objectIds.Count;
    }
}

internal static partial class BlockExportHelper
{
    /// <summary>Centres the editor's view on the box, with the box grown by the factor.</summary>
    internal static void ZoomToBounds(Editor editor, BoundingBox bounds, double factor)
    {
        using ViewTableRecord view = editor.GetCurrentView();
        view.CenterPoint = new Point2d((bounds.MinX + bounds.MaxX) / 2d, (bounds.MinY + bounds.MaxY) / 2d);
        view.Width = Math.Max(bounds.GetWidth(), 1e-6) * factor;
        view.Height = Math.Max(bounds.GetHeight(), 1e-6) * factor;
        editor.SetCurrentView(view);
    }
}
