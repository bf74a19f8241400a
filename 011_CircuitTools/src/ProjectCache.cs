/// <summary>
/// Declared with no members.
/// </summary>
internal static class PointCurve
{
}

internal sealed class ReportPlaceholder
{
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
