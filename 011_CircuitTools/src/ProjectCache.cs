/// <summary>
/// Declared with no members.
/// </summary>
internal static class PointCurve
{
}

internal sealed class ReportPlaceholder
{
    /// <summary>The rounded-up length of each wire path that the reports show, by path.</summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, decimal> RoundUpLengthPaths = new();

    /// <summary>Drops the saved rounded-up path lengths, so the reports round the lengths again.</summary>
    internal static void resetRoundUpLengthPaths() => RoundUpLengthPaths.Clear();

    /// <summary>
    /// The active drawing's text style current for new text becomes its default one, Standard,
    /// which every drawing holds.
    /// </summary>
    internal static void SetDefaultTextStyle()
    {
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
            return;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("TEXTSTYLE", "Standard");
    }
}

/// <summary>
/// Empty type with no members.
/// </summary>
internal sealed partial class PointToPointReportBuilder
{
}
