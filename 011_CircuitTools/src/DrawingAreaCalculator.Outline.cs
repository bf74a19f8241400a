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
// model space current) it traces the outline of the visible construction on a grid and draws it as
// a closed polyline on the area boundary layer, hatched and labelled as the area settings say.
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
        private AreaSettings settings;
        private int outlineCount;

        /// <summary>
        /// Traces the outline of what the scope shows and draws it, with its hatch and label when
        /// the area settings ask for them; returns null when it was drawn, or why nothing was found.
        /// </summary>
        public string Execute()
        {
            areaProcessor.GapTolerance = viewValue;
            List<Point2d> outline = areaProcessor.FindOutline(out int count);
            processedCount += count;
            if (outline == null)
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

                var polyline = new Polyline();
                for (int i = 0; i < outline.Count; i++)
                    polyline.AddVertexAt(i, outline[i], 0d, 0d, 0d);
                polyline.Closed = true;
                polyline.Layer = OutlineLayer;
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                ObjectId id = modelSpace.AppendEntity(polyline);
                tr.AddNewlyCreatedDBObject(polyline, true);
                idPairs.Add((id, modelSpace.ObjectId));
                outlineCount++;

                if (settings?.Hatch == true)
                {
                    var hatch = new Hatch { Layer = OutlineLayer };
                    // The transparency is a percentage; the host's alpha runs the other way (255 is opaque).
                    hatch.Transparency = new Autodesk.AutoCAD.Colors.Transparency((byte)(255 * (100 - Math.Min(100, (int)settings.HatchTransparency)) / 100));
                    idPairs.Add((modelSpace.AppendEntity(hatch), modelSpace.ObjectId));
                    tr.AddNewlyCreatedDBObject(hatch, true);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    hatch.Associative = true;
                    hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection(new[] { id }));
                    hatch.EvaluateHatch(true);
                }

                if (settings?.Label == true)
                {
                    // The label names the area and, with LabelArea, gives its size; a height of 0
                    // takes a grid cell's size.
                    string text = "Area " + outlineCount;
                    if (settings.LabelArea)
                        text += "\\P" + polyline.Area.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
                    Point2d at = areaProcessor.LabelPoint;
                    var label = new MText
                    {
                        Contents = text,
                        Location = new Point3d(at.X, at.Y, 0d),
                        Attachment = AttachmentPoint.MiddleCenter,
                        TextHeight = settings.LabelTextHeight > 0d ? settings.LabelTextHeight : areaProcessor.CellSize,
                        Layer = OutlineLayer
                    };
                    idPairs.Add((modelSpace.AppendEntity(label), modelSpace.ObjectId));
                    tr.AddNewlyCreatedDBObject(label, true);
                }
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
            Log.Debug("Area outline: {Processed} entities read, {Skipped} empty areas, {Drawn} objects drawn in {Elapsed}",
                processedCount, skippedCount, idPairs.Count, stopwatch.Elapsed);
            idPairs.Clear();
        }
    }

    internal sealed partial class AreaProcessor
    {
        /// <summary>Gaps in the construction up to this width are closed before the outline is traced.</summary>
        internal double GapTolerance { get; set; }

        internal double CellSize => cellSize;

        /// <summary>The centre of the traced area's cell nearest to the area's centroid.</summary>
        internal Point2d LabelPoint { get; private set; }

        /// <summary>Limits the outline to this area; without one the whole model space counts.</summary>
        public void SetArea(BlockExportHelper.BoundingBox area, bool append)
        {
            if (append && bounds.HasValue)
                regions.Add(bounds.Value);
            bounds = area;
        }

        /// <summary>
        /// The outline of the visible model-space construction on layers that are on (within the
        /// area where one is set), traced on a grid: the cells the entities' geometry crosses are
        /// marked (gaps up to the gap tolerance closed), a search from the grid's border finds the
        /// cells outside (grown back over the closing), and the border of the largest group of
        /// cells left (the construction with what it encloses) is the outline, counter-clockwise.
        /// Null when nothing is there.
        /// </summary>
        public List<Point2d> FindOutline(out int count)
        {
            count = 0;
            points.Clear();
            visitedCells.Clear();
            if (!enabled)
                return null;
            stepSize = cellSize / 4d;
            stepCount = 0;
            var database = document.Database;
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
                    MarkEntity(entity, extents);
                }
                tr.Commit();
            }
            if (visitedCells.Count == 0)
                return null;

            // The grid spans the marked cells with a free border of one cell (plus the gap closing).
            int grow = (int)Math.Ceiling(GapTolerance / cellSize / 2d);
            minColumn = (int)visitedCells.Min(c => c.Item1) - grow - 1;
            minRow = (int)visitedCells.Min(c => c.Item2) - grow - 1;
            maxColumn = (int)visitedCells.Max(c => c.Item1) + grow + 1;
            maxRow = (int)visitedCells.Max(c => c.Item2) + grow + 1;
            int columns = maxColumn - minColumn + 1, rows = maxRow - minRow + 1;
            // Cells are centred on the multiples of the cell size, so geometry on them keeps half a cell inside.
            offsetX = minColumn * cellSize - halfCellSize;
            offsetY = minRow * cellSize - halfCellSize;
            searchConfig = new SearchStructures.SearchConfig
            {
                Width = columns * cellSize, Height = rows * cellSize, OffsetX = offsetX, OffsetY = offsetY,
                Count = columns * rows, Index = columns, Visited = new bool[columns * rows], Flags = new bool[columns * rows]
            };
            bool[] flags = searchConfig.Flags, visited = searchConfig.Visited;
            foreach ((long column, long row) in visitedCells)
                for (int dx = -grow; dx <= grow; dx++)
                    for (int dy = -grow; dy <= grow; dy++)
                        flags[(int)(row - minRow + dy) * columns + (int)(column - minColumn + dx)] = true;

            // The cells outside: reached from the grid's corner through free cells, sideways only.
            var queue = new Queue<int>();
            queue.Enqueue(0);
            visited[0] = true;
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue(), x = cell % columns, y = cell / columns;
                foreach ((int nx, int ny) in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                {
                    int next = ny * columns + nx;
                    if (nx < 0 || ny < 0 || nx >= columns || ny >= rows || visited[next] || flags[next])
                        continue;
                    visited[next] = true;
                    queue.Enqueue(next);
                }
            }
            // The outside grows back by as much (across, then up and down), so the gaps stay closed
            // and the outline returns to the walls.
            for (int pass = 0; pass < 2 && grow > 0; pass++)
            {
                var grown = (bool[])visited.Clone();
                for (int cell = 0; cell < grown.Length; cell++)
                    for (int d = -grow; d <= grow && grown[cell]; d++)
                    {
                        int nx = cell % columns + (pass == 0 ? d : 0), ny = cell / columns + (pass == 1 ? d : 0);
                        if (nx >= 0 && ny >= 0 && nx < columns && ny < rows)
                            visited[ny * columns + nx] = true;
                    }
            }

            // The largest group of inside cells, diagonal neighbours included.
            var group = new int[columns * rows];
            List<int> largest = new List<int>();
            for (int start = 0; start < group.Length; start++)
            {
                if (visited[start] || group[start] != 0)
                    continue;
                var members = new List<int> { start };
                group[start] = start + 1;
                for (int i = 0; i < members.Count; i++)
                {
                    int x = members[i] % columns, y = members[i] / columns;
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            int nx = x + dx, ny = y + dy, next = ny * columns + nx;
                            if (nx < 0 || ny < 0 || nx >= columns || ny >= rows || visited[next] || group[next] != 0)
                                continue;
                            group[next] = start + 1;
                            members.Add(next);
                        }
                }
                if (members.Count > largest.Count)
                    largest = members;
            }
            int chosen = group[largest[0]];
            bool Inside(int x, int y) => x >= 0 && y >= 0 && x < columns && y < rows && group[y * columns + x] == chosen;

            // The group's border edges, each cell's sides counter-clockwise, from corner to corner.
            var edges = new Dictionary<(int, int), List<(int, int)>>();
            void AddEdge((int, int) from, (int, int) to)
            {
                if (!edges.TryGetValue(from, out var list))
                    edges[from] = list = new List<(int, int)>();
                list.Add(to);
            }
            foreach (int cell in largest)
            {
                int x = cell % columns, y = cell / columns;
                if (!Inside(x, y - 1)) AddEdge((x, y), (x + 1, y));
                if (!Inside(x + 1, y)) AddEdge((x + 1, y), (x + 1, y + 1));
                if (!Inside(x, y + 1)) AddEdge((x + 1, y + 1), (x, y + 1));
                if (!Inside(x - 1, y)) AddEdge((x, y + 1), (x, y));
            }
            // Starting at the lowest, leftmost corner, the walk turns right where two cells touch
            // only at a corner, so it goes round the whole group.
            (int, int) first = edges.Keys.OrderBy(k => k.Item2).ThenBy(k => k.Item1).First(), at = first, heading = (1, 0);
            var corners = new List<(int, int)>();
            do
            {
                var outgoing = edges[at];
                (int, int) to = outgoing.Count == 1 ? outgoing[0]
                    : outgoing.OrderBy(o => heading.Item1 * (o.Item2 - at.Item2) - heading.Item2 * (o.Item1 - at.Item1)).First();
                outgoing.Remove(to);
                (int, int) direction = (to.Item1 - at.Item1, to.Item2 - at.Item2);
                if (direction != heading || corners.Count == 0)
                    corners.Add(at);
                heading = direction;
                at = to;
            }
            while (at != first);

            foreach ((int x, int y) in corners)
                points.Add((offsetX + x * cellSize, offsetY + y * cellSize));
            double centreX = largest.Average(c => c % columns), centreY = largest.Average(c => c / columns);
            int labelCell = largest.OrderBy(c => Math.Pow(c % columns - centreX, 2) + Math.Pow(c / columns - centreY, 2)).First();
            LabelPoint = new Point2d(offsetX + (labelCell % columns + 0.5) * cellSize, offsetY + (labelCell / columns + 0.5) * cellSize);
            return points.Select(p => new Point2d(p.Item1, p.Item2)).ToList();
        }

        /// <summary>Marks the cells a curve passes through, step by step along it; other entities mark their extents.</summary>
        private void MarkEntity(Entity entity, Extents3d extents)
        {
            if (entity is Curve curve)
            {
                try
                {
                    double length = curve.GetDistanceAtParameter(curve.EndParam);
                    for (double distance = 0d; ; distance = Math.Min(length, distance + stepSize))
                    {
                        Point3d point = curve.GetPointAtParameter(curve.GetParameterAtDistance(distance));
                        MarkCell(point.X, point.Y);
                        stepCount++;
                        if (distance >= length)
                            return;
                    }
                }
                catch
                {
                    // A curve that can't be walked marks its extents.
                }
            }
            for (double x = extents.MinPoint.X; ; x = Math.Min(extents.MaxPoint.X, x + cellSize))
            {
                for (double y = extents.MinPoint.Y; ; y = Math.Min(extents.MaxPoint.Y, y + cellSize))
                {
                    MarkCell(x, y);
                    if (y >= extents.MaxPoint.Y)
                        break;
                }
                if (x >= extents.MaxPoint.X)
                    break;
            }
        }

        private void MarkCell(double x, double y) =>
            visitedCells.Add(((long)Math.Floor((x + halfCellSize) / cellSize), (long)Math.Floor((y + halfCellSize) / cellSize)));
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
