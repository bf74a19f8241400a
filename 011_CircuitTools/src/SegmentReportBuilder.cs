/// <summary>
/// No members; building it does nothing yet.
/// </summary>
internal sealed class SegmentReportBuilder
{

    /// <summary>
    /// The segment label schedule of the segments named by handle in the drawing: written and
    /// opened, saved at path when one is given. No segment writes nothing.
    /// </summary>
    internal static void SegmentLabelSchedule(System.Collections.Generic.List<string> handles, System.Guid drawingId, string path)
    {
        var worksheets = CircuitReportHelpers.SegmentLabelWorkSheets(handles, drawingId, path, path != null);
        if (worksheets.Count > 0)
            SheetReports.GenerateExcelReportFile(worksheets, false, true);
        else
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nNo segments for the segment label schedule.");
    }
}
