/*
 * Indexes items by bounding rectangle in a uniform grid, so point and rectangle queries test only
 * the items registered in the cells they touch. The constructor copies the items once, picks a
 * cell size and records each item's list index in every cell its bounds cover. Both queries map
 * coordinates to cells with the same floor division, then check each candidate against its real
 * bounds. Nothing changes the grid after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

internal sealed class SpatialGrid<T>
{
    private readonly double _cellSize;
    private readonly List<(T Item, Rect Bounds)> _items;
    private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();

    public SpatialGrid(IEnumerable<(T Item, Rect Bounds)> items, double cellSize = 0)
    {
        if (items == null)
        {
            throw new ArgumentNullException(StringLookup.LookupString(735551123));
        }
        if (double.IsNaN(cellSize) || double.IsInfinity(cellSize) || cellSize < 0)
        {
            throw new ArgumentOutOfRangeException(StringLookup.LookupString(735551208), StringLookup.LookupString(735551205));
        }

        // The cell lists store indices into this list, so later changes to the source sequence
        // don't reach the grid.
        _items = items.ToList();

        // A cell size of zero asks for an automatic size: the mean of each item's larger side, but
        // at least 1. Bounds of 4×2 and 10×6 give (4+10)/2 = 7, and no items give 1.
        if (cellSize <= 0)
        {
            if (_items.Count > 0)
            {
                double total = 0;
                foreach (var entry in _items)
                {
                    total += Math.Max(entry.Bounds.Width, entry.Bounds.Height);
                }
                cellSize = Math.Max(total / _items.Count, 1);
            }
            else
            {
                cellSize = 1;
            }
        }
        _cellSize = cellSize;

        for (int index = 0; index < _items.Count; index++)
        {
            Rect bounds = _items[index].Bounds;
            // The range includes the far edge. X 3, width 5 and size 4 give cells floor(0.75)=0 to
            // floor(2)=2, so an item that ends on a cell line also enters the next cell.
            int minX = (int)Math.Floor(bounds.X / cellSize);
            int maxX = (int)Math.Floor((bounds.X + bounds.Width) / cellSize);
            int minY = (int)Math.Floor(bounds.Y / cellSize);
            int maxY = (int)Math.Floor((bounds.Y + bounds.Height) / cellSize);

            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    long key = CellKey(x, y);
                    if (!_cells.TryGetValue(key, out List<int> cell))
                    {
                        cell = new List<int>();
                        _cells[key] = cell;
                    }
                    cell.Add(index);
                }
            }
        }
    }

    public int ItemCount()
    {
        return _items.Count;
    }

    private static long CellKey(int x, int y)
    {
        // x fills the high 32 bits and y, cast to uint, fills the low 32 bits, so a negative y
        // doesn't sign-extend over x: (1, -1) gives 0x1_FFFFFFFF.
        return (long)x << 32 | (uint)y;
    }

    public IEnumerable<(T Item, Rect Bounds)> QueryPoint(Point point)
    {
        // Only one cell is read. A point on a cell line floors into the higher cell, and items
        // touching that line were also registered there.
        int cellX = (int)Math.Floor(point.X / _cellSize);
        int cellY = (int)Math.Floor(point.Y / _cellSize);
        if (!_cells.TryGetValue(CellKey(cellX, cellY), out List<int> cell))
        {
            yield break;
        }

        foreach (int index in cell)
        {
            var entry = _items[index];
            if (entry.Bounds.Contains(point))
            {
                yield return entry;
            }
        }
    }

    public IEnumerable<(T Item, Rect Bounds)> QueryRect(Rect area)
    {
        if (area.IsEmpty)
        {
            yield break;
        }

        int minX = (int)Math.Floor(area.X / _cellSize);
        int maxX = (int)Math.Floor((area.X + area.Width) / _cellSize);
        int minY = (int)Math.Floor(area.Y / _cellSize);
        int maxY = (int)Math.Floor((area.Y + area.Height) / _cellSize);

        // A cell lists each index once, so this path needs no duplicate check.
        if (minX == maxX && minY == maxY)
        {
            if (!_cells.TryGetValue(CellKey(minX, minY), out List<int> single))
            {
                yield break;
            }
            foreach (int index in single)
            {
                var entry = _items[index];
                if (entry.Bounds.IntersectsWith(area))
                {
                    yield return entry;
                }
            }
            yield break;
        }

        // An item that spans several cells is listed in each of them, and seen makes it yield only
        // once.
        var seen = new HashSet<int>();
        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                if (!_cells.TryGetValue(CellKey(x, y), out List<int> cell))
                {
                    continue;
                }
                foreach (int index in cell)
                {
                    if (!seen.Add(index))
                    {
                        continue;
                    }
                    var entry = _items[index];
                    if (entry.Bounds.IntersectsWith(area))
                    {
                        yield return entry;
                    }
                }
            }
        }
    }
}
