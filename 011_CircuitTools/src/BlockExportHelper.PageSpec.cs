/*
 * Groups the names, unit key, axis scales, title and rows that describe one exported page.
 */
using System.Collections.Generic;

internal static partial class BlockExportHelper
{
    /// <summary>
    /// Record equality compares Rows by list reference, not by contents.
    /// </summary>
    private sealed record PageSpec(
        string SourceName,
        string TargetName,
        string UnitKey,
        double ScaleX,
        double ScaleY,
        string Title,
        List<IReadOnlyList<string>> Rows);
}
