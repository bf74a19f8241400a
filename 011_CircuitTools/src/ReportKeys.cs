/*
 * Immutable record types describing report sheet cells, circuit identities and sheet regions,
 * grouped under one static class.
 */
using System;
using System.Collections.Generic;

internal static class ReportKeys
{
    internal sealed record SheetKey(string SheetName, string KeyName, int Row, int Column);

    internal sealed record BoundingBox(double MinX, double MinY, double MaxX, double MaxY);

    internal sealed record CircuitKey(Guid CircuitId, string CircuitName, string BoardId, string Description, bool IsSelected);

    /// <summary>
    /// A region ties a list of circuit names to a bounding box and a list of points, along with
    /// three layout flags.
    /// </summary>
    internal sealed record SheetRegion(
        List<string> CircuitNames,
        BoundingBox Bounds,
        List<(double X, double Y)> Points,
        bool IsSingleSheet,
        bool IsRotated,
        bool IsMerged);
}
