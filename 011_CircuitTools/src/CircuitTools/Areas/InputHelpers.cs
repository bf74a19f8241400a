using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using zalrora.Settings;

namespace CircuitTools.Areas;

/// <summary>The input side of the area commands: settings and area in, the outline engine run, its answer shown.</summary>
internal static class InputHelpers
{
    /// <summary>
    /// Outlines the construction inside the bounds (else the current view when useCurrentView is
    /// set, else the whole model space) with the given area settings, or the project's ones.
    /// </summary>
    internal static void PerformAreaOperation(Document document, AreaSettings settings, BlockExportHelper.BoundingBox? bounds,
                                              bool useCurrentView, IReadOnlyList<string> extraLayers)
    {
        if (settings == null)
        {
            var projectSettings = SettingsHelper.CurrentProjectSettings;
            settings = projectSettings.AreaSettings ?? (projectSettings.AreaSettings = new AreaSettings());
        }

        using var scope = new DrawingAreaCalculator.ViewScope(document, settings, bounds, extraLayers, useCurrentView);
        string notFoundReason = scope.Execute();
        document.Editor.WriteMessage(notFoundReason == null
            ? "\nArea outline complete."
            : $"\nNo area outline: {notFoundReason}");
    }
}
