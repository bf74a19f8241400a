using System;
using System.Collections.Generic;

internal static partial class GridLabelCatalog
{
    #region Nested Types

    /// <summary>
    /// Record equality compares every positional value, so two keys match only when positions,
    /// bounding box, closed flag, order, label and optional range all match; a null range differs
    /// from any given range.
    /// </summary>
    internal sealed record SegmentKey(double startPosition, double endPosition, BlockExportHelper.BoundingBox kind, bool isClosed, int order, string label, (double, double)? range = null);

    #endregion
}

internal static class CaseInsensitiveFlags
{
    #region 变量定义

    private static readonly object syncRoot = new object();

    /// <summary>
    /// Lookups ignore case, so "Enabled" and "ENABLED" share one entry.
    /// </summary>
    private static readonly Dictionary<string, bool> flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

    #endregion 变量定义

    /// <summary>Marks in the log where a long maintenance run begins.</summary>
    internal static void LogStart(string message) => Serilog.Log.Information(message);

    /// <summary>Marks in the log where a long maintenance run ended.</summary>
    internal static void LogEnd(string message) => Serilog.Log.Information(message);

    /// <summary>Marks in the log where the named command's run begins.</summary>
    internal static void Start(string name) => LogStart(name);

    /// <summary>Marks in the log where the named command's run ended.</summary>
    internal static void Stop(string name) => LogEnd(name);
}
