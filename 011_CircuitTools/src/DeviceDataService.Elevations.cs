using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using jalnenex.workingdb;

internal sealed partial class DeviceDataService
{
    /// <summary>
    /// Sets the elevation of the picked devices (the pick-first set when there is one): asks for
    /// the elevation on the command line and stores it on each device's entity row of the current
    /// drawing. A cancelled pick or answer changes nothing. Gives how many rows were set.
    /// </summary>
    internal static int ShowSetElevationDialog()
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return 0;
        var picked = ProjectScopes.SelectEntities(out List<LayoutCache.BlockInfo> blocks, "Select devices to set the elevation of", false, true, true);
        if (picked == null || picked.Status != PromptStatus.OK || blocks.Count == 0)
            return 0;
        PromptDoubleResult answer = document.Editor.GetDouble(new PromptDoubleOptions("\nElevation: ") { AllowNegative = true, AllowZero = true });
        if (answer.Status != PromptStatus.OK)
            return 0;
        List<Guid> deviceIds = blocks.Select(b => b.Id).ToList();
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        Guid drawingId = LayoutCache.CurrentId;
        List<EntitiesTable> rows = workingDb.EntitiesTables.Where(e => e.DrawingId == drawingId && deviceIds.Contains(e.DeviceId)).ToList();
        foreach (EntitiesTable row in rows)
            row.Elevation = (decimal)answer.Value;
        workingDb.SaveChanges();
        return rows.Count;
    }
}
