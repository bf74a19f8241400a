using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>The export of the active drawing for the fire-alarm programming tool: a copy of the drawing file.</summary>
internal static class SegmentPatterns
{
    /// <summary>Asks where to save, then saves a copy of the active drawing there; the open drawing keeps its own file.</summary>
    internal static void ExportFireWorksDrawing()
    {
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            DefaultExt = ".dwg",
            Filter = "Drawing Files|*.dwg",
            AddExtension = true,
            FileName = $"{zalrora.Runtime.Project.CurrentProjectName}_FireWorks.dwg"
        };
        if (dialog.ShowDialog() != true)
            return;
        using (document.LockDocument())
            document.Database.SaveAs(dialog.FileName, DwgVersion.Current);
        document.Editor.WriteMessage($"\nExported to {dialog.FileName}\n");
    }
}
