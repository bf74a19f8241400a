using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

/// <summary>Lookups of the project's circuits for the riser and layout jobs.</summary>
internal static partial class ProjectCacheLookups
{
    /// <summary>
    /// The circuits of the picked drawing objects (keyed by their id's text) become the riser's
    /// circuits: when the options already name circuits, only the picked ones among them stay.
    /// </summary>
    internal static void SelectCircuitsForRiser(WorkingDbModel workingDb, Guid drawingId, Dictionary<string, ObjectId> pickedCircuits, List<Guid> selectedCircuits)
    {
        List<string> handles = pickedCircuits.Values.Where(id => !id.IsNull).Select(id => id.Handle.ToString()).ToList();
        List<Guid> picked = workingDb.CircuitDevices.AsNoTracking()
            .Where(cd => cd.DrawingId == drawingId && handles.Contains(cd.EntityHandle))
            .Select(cd => cd.CircuitId)
            .Distinct()
            .ToList();
        List<Guid> kept = selectedCircuits.Count == 0 ? picked : selectedCircuits.Intersect(picked).ToList();
        selectedCircuits.Clear();
        selectedCircuits.AddRange(kept);
    }
}
