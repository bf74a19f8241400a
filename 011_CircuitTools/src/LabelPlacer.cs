using System.Text.RegularExpressions;

internal static class LabelPlacer
{
    /// <summary>
    /// Tried in order from full size down to a quarter; steps narrow from 0.1 to 0.05 below 0.8, so
    /// the smallest fitting scale is found more finely.
    /// </summary>
    private static readonly double[] ScaleSteps = new double[] { 1d, 0.9, 0.8, 0.75, 0.7, 0.65, 0.6, 0.55, 0.5, 0.45, 0.4, 0.35, 0.3, 0.25 };

    /// <summary>
    /// Both patterns ignore case and culture, so matching never depends on the machine's locale.
    /// </summary>
    private static readonly Regex PrimaryPattern = new Regex(
        StringLookup.LookupString(735270304),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SecondaryPattern = new Regex(
        StringLookup.LookupString(735270298),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal sealed record PlacementRecord(
        double X,
        double Y,
        double Scale,
        BlockExportHelper.BoundingBox Bounds,
        string Text);

    /// <summary>
    /// Maximum is nullable, so a limit may carry no upper bound.
    /// </summary>
    internal sealed record LabelLimitRecord(double Limit, double? Maximum);

    internal enum LabelPosition
    {
        Auto = 0,
        Right = 1,
        Left = 2,
        Below = 3,
        Above = 4,
    }
}
