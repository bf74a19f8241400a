/*
 * Registers two AutoCAD commands that run area boundary generation on the active document. ATAREA
 * first passes a licence check, then locks the document and hands the work to
 * InputHelpers.PerformAreaOperation with null and false arguments. ATPLANDUMP reads the project's
 * area settings and runs a DrawingAreaCalculator.ViewScope over them inside the document lock,
 * then reports its outcome. Both commands return quietly when no document is active. Both log any
 * exception and echo its message to the command line.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CircuitTools.Logging;
using CircuitTools.Initialization;
using zalrora.Settings;
using SytaRa.Logging;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

[assembly: Autodesk.AutoCAD.Runtime.CommandClass(typeof(CircuitTools.Areas.AreaCommands))]

namespace CircuitTools.Areas;

/// <summary>
/// AutoCAD commands for area boundary generation.
/// </summary>
public static class AreaCommands
{
    /// <summary>
    /// Main area boundary generation command.
    /// </summary>
    [CommandMethod("ATAREA")]
    [LogCommand]
    public static void AtArea()
    {
        // The licence gate runs before any document access; ATPLANDUMP has no such check.
        if (!Initialization.Commands.EnsureLicensed()) return;
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        try
        {
            // The using declaration keeps the lock for the rest of the try block and releases it
            // before the catch runs.
            using var docLock = doc.LockDocument();
            InputHelpers.PerformAreaOperation(doc, null, null, false, null);
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "AtArea", "AreaCommands.cs", "dcad-jalnenex", 31);
            doc.Editor.WriteMessage($"\nError: {ex.Message}");
        }
    }

    [CommandMethod("ATPLANDUMP")]
    [LogCommand]
    public static void AtPlanDump()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        try
        {
            using var docLock = doc.LockDocument();
            var settings = SettingsHelper.CurrentProjectSettings;
            // When the project has no area settings, a default instance is created and stored
            // back, so later reads see that same object.
            var areaSettings = settings.AreaSettings ?? 
                (settings.AreaSettings = new zalrora.Settings.AreaSettings());
            
            using var areaEngine = new DrawingAreaCalculator.ViewScope(doc, areaSettings, default(BlockExportHelper.BoundingBox?), null, true);
            
            // Execute returns null on success; any other text is shown as the reason the selection
            // failed.
            string notFoundReason = areaEngine.Execute();

            doc.Editor.WriteMessage(notFoundReason == null
                ? "\nArea generation for construction outline complete."
                : $"\nSelection failed: {notFoundReason}" );
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "AtOutlineArea", "AreaCommands.cs", "dcad-jalnenex", 55);
            doc.Editor.WriteMessage($"\nError: {ex.Message}");
        }
    }
}
