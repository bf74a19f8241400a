internal static partial class GridIndexing
{
    internal partial class GridCellSpace
    {
        /// <summary>
        /// Maps each bound to a cell index with floor(coordinate / _cellSize) and yields every cell
        /// in the inclusive range, column by column. Floor keeps negative coordinates correct: with
        /// a cell size of 10, minX -5 gives column -1, where truncation would give 0.
        /// </summary>
        public IEnumerable<(int, int)> EnumerateCells(BlockExportHelper.BoundingBox bounds)
        {
            int firstColumn = (int)Math.Floor(bounds.GetMinX() / _cellSize);
            int lastColumn = (int)Math.Floor(bounds.GetMaxX() / _cellSize);
            int firstRow = (int)Math.Floor(bounds.GetMinY() / _cellSize);
            int lastRow = (int)Math.Floor(bounds.GetMaxY() / _cellSize);
            for (int column = firstColumn; column <= lastColumn; column++)
            {
                for (int row = firstRow; row <= lastRow; row++)
                {
                    yield return (column, row);
                }
            }
        }
    }
}
