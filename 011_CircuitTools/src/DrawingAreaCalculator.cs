/*
 * Sets up and undoes a temporary drawing state for area calculation. ViewScope records the current
 * layout and view, hides the ignore layers plus any extra layers, can zoom to given bounds,
 * overrides one system variable with a value computed from the database and settings, and builds
 * an AreaProcessor limited to the given bounds or the current view. Its Dispose reverses these
 * steps and ends with a regen. The constructor calls Dispose itself when setup fails, so Dispose
 * must cope with fields that were never set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using zalrora.Settings;
using Serilog;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

internal static partial class DrawingAreaCalculator
{
    internal sealed partial class ViewScope : IDisposable
    {
        private readonly Document document;
        private readonly ObjectIdHolder hiddenLayers;
        /// <summary>
        /// Stays null when reading the variable throws, and Dispose only writes it back when it is
        /// non-null.
        /// </summary>
        private readonly object savedSystemVariable;
        private double viewValue;
        private readonly ViewTableRecord savedView;
        private readonly string originalLayout;
        private readonly AreaProcessor areaProcessor;
        private int processedCount;
        private int skippedCount;
        private int errorCount;
        private bool cancelled;
        /// <summary>
        /// Polylines shown through the TransientManager; Dispose erases and disposes each one.
        /// </summary>
        private readonly List<Polyline> transients = new List<Polyline>();
        /// <summary>
        /// Starts timing when the scope is constructed.
        /// </summary>
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private readonly List<(ObjectId, ObjectId)> idPairs = new List<(ObjectId, ObjectId)>();

        public ViewScope(Document document, AreaSettings settings, BlockExportHelper.BoundingBox? bounds = null, IReadOnlyList<string> extraLayers = null, bool useCurrentView = true)
        {
            this.document = document;
            this.settings = settings;
            var database = document.Database;
            var editor = document.Editor;
            // Captured before anything changes so Dispose can switch back to this layout.
            originalLayout = LayoutManager.Current.CurrentLayout;
            PrepareDatabase(database);
            // Runs before the try block, so a failure here skips Dispose; any later failure goes
            // through Dispose, which restores these layers.
            hiddenLayers = DrawingAreaCalculator.HideLayers(database, settings.IgnoreLayers, extraLayers);
            try
            {
                // Taken before the zoom so Dispose can return to the user's view; if this call
                // throws, savedView stays null and Dispose skips the view step.
                savedView = editor.GetCurrentView();
                if (bounds.HasValue)
                    BlockExportHelper.ZoomToBounds(editor, bounds.Value, 1.05);

                // Computed after the optional zoom, so it can reflect the zoomed view.
                viewValue = DrawingAreaCalculator.GetViewValue(database, settings);
                // A failure to read or set the variable is only logged at debug level and does not
                // abort the scope.
                try
                {
                    savedSystemVariable = Application.GetSystemVariable(StringLookup.LookupString(735470227));
                    Application.SetSystemVariable(StringLookup.LookupString(735470227), viewValue);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, StringLookup.LookupString(735470316));
                }

                // A regen is needed only when at least one layer was hidden, so that the hidden
                // layers leave the display.
                if (hiddenLayers.GetCount() > 0)
                    editor.Regen();

                areaProcessor = new AreaProcessor(document, true);
                // Explicit bounds take priority; with no bounds and useCurrentView false, area is
                // null and SetArea is never called.
                BlockExportHelper.BoundingBox? area = bounds ?? (useCurrentView ? DrawingAreaCalculator.GetViewBounds(editor) : null);
                if (area.HasValue)
                    areaProcessor.SetArea(area.Value, false);
            }
            catch
            {
                // Undo what was done so far, then rethrow the original exception.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            var editor = document.Editor;

            // 0) 先擦掉临时图元
            if (transients.Count > 0)
            {
                try
                {
                    var tm = TransientManager.CurrentTransientManager;
                    foreach (var pl in transients)
                    {
                        // Each erase has its own try, so one failure does not stop the remaining
                        // polylines from being disposed.
                        try { tm.EraseTransient(pl, new IntegerCollection()); } catch { }
                        pl.Dispose();
                    }
                }
                catch { }
                // Clearing the list stops a repeated Dispose from touching already disposed
                // polylines.
                transients.Clear();
            }

            // 1) 还原系统变量
            try { if (savedSystemVariable != null) Application.SetSystemVariable(StringLookup.LookupString(735470227), savedSystemVariable); } catch { }

            // 2) 切回原布局 / 恢复视图
            try
            {
                var lm = LayoutManager.Current;
                if (lm.CurrentLayout != originalLayout)
                    lm.CurrentLayout = originalLayout;
            }
            catch { }

            // The saved record is disposed only after it has been applied.
            try { if (savedView != null) { editor.SetCurrentView(savedView); savedView.Dispose(); } } catch { }

            // 3) 释放区域处理器
            areaProcessor?.Dispose();
            ReleaseTemporaryObjects();

            // 4) 还原忽略的图层
            DrawingAreaCalculator.RestoreLayers(document.Database, hiddenLayers);
            // Redraws so the restored layers show again.
            try { editor.Regen(); } catch { }

        }
    }

    /// <summary>
    /// Record equality compares start, end, length and the vertices list.
    /// </summary>
    private sealed record ShapeKey
    {
        private readonly (double, double) start;
        private readonly (double, double) end;
        private readonly double length;
        private readonly List<(double, double)> vertices;

        public ShapeKey((double, double) start, (double, double) end, double length, List<(double, double)> vertices)
        {
            this.start = start;
            this.end = end;
            this.length = length;
            this.vertices = vertices;
        }
    }

    internal sealed partial class AreaProcessor : IDisposable
    {
        private readonly Document document;
        /// <summary>
        /// Taken from the database once per processor.
        /// </summary>
        private readonly double cellSize;
        /// <summary>
        /// For example, a cellSize of 10 gives 5.
        /// </summary>
        private readonly double halfCellSize;
        private PlacementSolver solver;
        private BlockExportHelper.BoundingBox? bounds;
        private int stepCount;
        private double stepSize;
        private SearchStructures.SearchConfig searchConfig;
        private object searchState;
        private int minColumn;
        private int minRow;
        private int maxColumn;
        private int maxRow;
        private double offsetX;
        private double offsetY;
        private readonly bool enabled;
        private SearchStructures.SearchConfig fallbackSearchConfig;
        private object fallbackSearchState;
        private readonly List<BlockExportHelper.BoundingBox> regions = new List<BlockExportHelper.BoundingBox>();
        /// <summary>
        /// Cell coordinates stored as long pairs so each cell is recorded only once.
        /// </summary>
        private readonly HashSet<(long, long)> visitedCells = new HashSet<(long, long)>();
        private readonly List<(double, double)> points = new List<(double, double)>();
        private List<NameTriple> nameTriples = new List<NameTriple>();
        private readonly List<ObjectId> createdIds = new List<ObjectId>();
        private readonly HashSet<ObjectId> processedIds = new HashSet<ObjectId>();

        public AreaProcessor(Document document, bool enabled = true)
        {
            this.document = document;
            this.enabled = enabled;
            cellSize = DrawingAreaCalculator.GetCellSize(document.Database);
            halfCellSize = cellSize / 2d;
        }

        /// <summary>
        /// Owns nothing that needs releasing; the body is empty.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Value equality over the three strings, so two triples with the same strings compare
        /// equal.
        /// </summary>
        internal readonly record struct NameTriple
        {
            private readonly string first;
            private readonly string second;
            private readonly string third;

            public NameTriple(string first, string second, string third)
            {
                this.first = first;
                this.second = second;
                this.third = third;
            }
        }
    }

    private sealed partial class ObjectIdHolder
    {
        /// <summary>
        /// Null until an id is assigned; public so callers can read and set it directly.
        /// </summary>
        public ObjectId? currentId;
        public readonly List<ObjectId> objectIds = new List<ObjectId>();
    }
}
