internal static partial class GridLabelCatalog
{
    /// <summary>
    /// Yields 42 label positions, nearest first. The first two sit one gap to the right of the box,
    /// top-aligned, and one gap below it, left-aligned; then 20 steps push each of those further
    /// out. Every position carries one of two lookup tags.
    /// </summary>
    public static IEnumerable<(double, double, string)> EnumerateCandidatePositions(BlockExportHelper.BoundingBox bounds, double gap, BlockExportHelper.BoundingBox labelBounds)
    {
        yield return (bounds.GetMaxX() + gap, bounds.GetMaxY(), StringLookup.LookupString(735298650));
        yield return (bounds.GetMinX(), bounds.GetMinY() - gap, StringLookup.LookupString(735299503));
        // Each step is at least twice the gap, so successive candidates never sit closer than
        // that. For example, with a label width of 3 and a gap of 1, stepX is 4, so step 1 lands
        // at maxX + 5.
        double stepX = Math.Max(labelBounds.GetWidth(), gap) + gap;
        double stepY = Math.Max(labelBounds.GetHeight(), gap) + gap;
        for (int step = 1; step <= 20; step++)
        {
            yield return (bounds.GetMaxX() + gap + step * stepX, bounds.GetMaxY(), StringLookup.LookupString(735298650));
            yield return (bounds.GetMinX(), bounds.GetMinY() - gap - step * stepY, StringLookup.LookupString(735299503));
        }
    }

    /// <summary>Boxes that overlap or touch are merged into their union until none do, so the model content reads as a few areas.</summary>
    public static List<BlockExportHelper.BoundingBox> MergeOverlappingBoxes(List<BlockExportHelper.BoundingBox> boxes)
    {
        // Works on a copy, so the caller's list is left unchanged; an empty or one-box list comes
        // back as an equal copy.
        var merged = new List<BlockExportHelper.BoundingBox>(boxes);
        bool changed = true;
        while (changed)
        {
            changed = false;
            // After each merge, the break and the !changed test restart the scan from the
            // beginning. RemoveAt shifts the indices, and the enlarged box may now overlap boxes
            // it was already checked against. Each merge removes one box, so the loop terminates.
            for (int i = 0; i < merged.Count && !changed; i++)
            {
                for (int j = i + 1; j < merged.Count; j++)
                {
                    var a = merged[i];
                    var b = merged[j];
                    if (a.GetMinX() <= b.GetMaxX() && b.GetMinX() <= a.GetMaxX() && a.GetMinY() <= b.GetMaxY() && b.GetMinY() <= a.GetMaxY())
                    {
                        merged[i] = new BlockExportHelper.BoundingBox(Math.Min(a.GetMinX(), b.GetMinX()), Math.Min(a.GetMinY(), b.GetMinY()), Math.Max(a.GetMaxX(), b.GetMaxX()), Math.Max(a.GetMaxY(), b.GetMaxY()));
                        merged.RemoveAt(j);
                        changed = true;
                        break;
                    }
                }
            }
        }
        return merged;
    }
}
