/*
 * Immutable records for a layout group: its items and flags, and each item's position, optional
 * size and fixed flag.
 */
using System.Collections.Generic;

internal static class GroupingModel
{
    /// <summary>
    /// Record equality compares Items by reference, so keys with equal items in separate lists
    /// differ.
    /// </summary>
    internal sealed record LayoutGroupKey(List<LayoutGroupItem> Items, bool Horizontal, bool AlignCenters, bool KeepOrder, bool IncludeLabels = true);

    internal sealed record LayoutGroupItem(string Name, double X, double Y, double? Width, double? Height, bool Fixed);
}
