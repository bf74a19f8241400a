internal static partial class GridLabelCatalog
{
    /// <summary>
    /// Offers label spots, first right of the region at its top, then below it at its left. After
    /// that it walks outward 20 more steps each way, alternating. Each step is the label size or
    /// the gap, whichever is larger, plus the gap. With width 3 and gap 1, right-hand x values are
    /// maxX+1, +5, +9.
    /// </summary>
    public static IEnumerable<(double, double, string)> EnumerateCandidatePositions(BlockExportHelper.BoundingBox bounds, double gap, BlockExportHelper.BoundingBox labelBounds)
    {
        yield return (bounds.GetMaxX() + gap, bounds.GetMaxY(), StringLookup.LookupString(735298650));
        yield return (bounds.GetMinX(), bounds.GetMinY() - gap, StringLookup.LookupString(735299503));
        double stepX = Math.Max(labelBounds.GetWidth(), gap) + gap;
        double stepY = Math.Max(labelBounds.GetHeight(), gap) + gap;
        for (int step = 1; step <= 20; step++)
        {
            yield return (bounds.GetMaxX() + gap + step * stepX, bounds.GetMaxY(), StringLookup.LookupString(735298650));
            yield return (bounds.GetMinX(), bounds.GetMinY() - gap - step * stepY, StringLookup.LookupString(735299503));
        }
    }
}
