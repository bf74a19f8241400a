/*
 * Holds two circuit jobs on the working database. SelectCurrentCircuitPath makes the current
 * circuit's device rows and allowed path segments in the current drawing into the active drawing's
 * pick-first selection. DisconnectCircuits deletes circuit device rows together with every row
 * branched from them at any depth. It then refreshes the labels of the circuits it touched and
 * tells the palettes to update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using zalrora.Runtime;
using zalrora.UI.Events;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>The circuit topology jobs the palettes start.</summary>
internal static partial class CircuitTools2
{

    /// <summary>
    /// Selects, in the active drawing, the devices of the current circuit and the wire path
    /// segments the circuit may run through.
    /// </summary>
    internal static void SelectCurrentCircuitPath()
    {
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        Guid circuitId = StaticRuntimeVars.CurrentCircuitId;
        // Without a drawing or a selected circuit, the method returns and the existing selection
        // stays.
        if (document == null || circuitId == Guid.Empty)
            return;

        Guid drawingId = LayoutCache.CurrentId;
        List<string> handles;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            handles = workingDb.CircuitDevices.AsNoTracking()
                .Where(cd => cd.CircuitId == circuitId && cd.DrawingId == drawingId)
                .OrderBy(cd => cd.MasterSequence)
                .Select(cd => cd.EntityHandle)
                .ToList();
            // Segment handles follow the device handles, and a handle that appears in both lists
            // is kept once after Distinct.
            handles.AddRange(workingDb.SegmentCircuits.AsNoTracking()
                .Where(sc => sc.AllowedCircuitId == circuitId && sc.DrawingId == drawingId)
                .Select(sc => sc.EntityHandle)
                .ToList());
        }

        var ids = new List<ObjectId>();
        foreach (string handle in handles.Distinct())
        {
            // Stored handles are hexadecimal text; a handle that does not parse, is unknown to
            // this drawing, or is erased is dropped silently.
            if (long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)
                && document.Database.TryGetObjectId(new Handle(value), out ObjectId id) && !id.IsErased && !ids.Contains(id))
                ids.Add(id);
        }
        document.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
        document.Editor.SetImpliedSelection(ids.ToArray());
    }

    /// <summary>
    /// Takes the given circuit devices out of their circuits together with their subordinates (the
    /// devices branched from them, at any depth). A circuit's origin row (MasterSequence -1) stays.
    /// </summary>
    internal static void DisconnectCircuits(List<Guid> circuitDeviceIds)
    {
        // A null or empty list does nothing, not even a refresh.
        if (circuitDeviceIds == null || circuitDeviceIds.Count == 0)
            return;

        List<Guid> circuitIds;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            var removed = new HashSet<Guid>(circuitDeviceIds);
            List<CircuitDevice> rows = workingDb.CircuitDevices
                .Where(cd => removed.Contains(cd.CircuitDeviceId)).ToList();
            circuitIds = rows.Select(cd => cd.CircuitId).Distinct().ToList();
            // Every row of the affected circuits is loaded so that branches can be followed in
            // memory.
            List<CircuitDevice> all = workingDb.CircuitDevices.Where(cd => circuitIds.Contains(cd.CircuitId)).ToList();
            bool grown = true;
            // The set grows until a pass adds nothing: with A listed, B branched from A and C from
            // B, the first pass adds B, the second adds C, and the third adds none.
            while (grown)
            {
                List<CircuitDevice> subordinates = all
                    .Where(cd => cd.BranchCircuitDeviceId.HasValue && removed.Contains(cd.BranchCircuitDeviceId.Value) && !removed.Contains(cd.CircuitDeviceId))
                    .ToList();
                subordinates.ForEach(cd => removed.Add(cd.CircuitDeviceId));
                grown = subordinates.Count > 0;
            }
            // Origin rows stay even when they are listed.
            workingDb.CircuitDevices.RemoveRange(all.Where(cd => removed.Contains(cd.CircuitDeviceId) && cd.MasterSequence != -1));
            workingDb.SaveChanges();
        }

        // Only the circuits of the listed rows are refreshed, and only after the context is
        // disposed.
        LayoutCache.RefreshLabelCommandsShared(circuitIds, null, null);
        EventsHelper.RaiseControlUpdateRequiredEvent();
    }
}
