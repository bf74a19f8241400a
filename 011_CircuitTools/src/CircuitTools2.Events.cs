using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.workingdb;

internal static partial class CircuitTools2
{
    /// <summary>
    /// Takes in what happened to the drawing's devices: a circuit device of the current drawing
    /// whose entity is gone from the drawing is marked deleted, one whose entity is back is marked
    /// live again. Limited to one circuit unless circuitId is empty. Gives how many rows changed.
    /// </summary>
    internal static int ProcessEntityEvents(Guid circuitId)
    {
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
            return 0;
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        Guid drawingId = LayoutCache.CurrentId;
        int changed = 0;
        foreach (CircuitDevice device in workingDb.CircuitDevices.Where(cd => cd.DrawingId == drawingId && (circuitId == Guid.Empty || cd.CircuitId == circuitId)).ToList())
        {
            bool gone = ProjectScopes.ResolveHandle(device.EntityHandle).IsNull;
            if (device.IsDeleted != gone)
            {
                device.IsDeleted = gone;
                changed++;
            }
        }
        workingDb.SaveChanges();
        return changed;
    }
}
