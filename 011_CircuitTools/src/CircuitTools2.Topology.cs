/*
 * Carries out the routing commands on the current circuit's rows in the working database. Each
 * command runs through WithCurrentCircuit, which needs an active document and a selected circuit,
 * runs the job, and then refreshes the circuit's labels and the palettes. The pick helpers turn
 * drawing selections into entity handles, and FindRow matches a handle to a row of the current
 * circuit in the current drawing. AppendDevices and MoveAfter set the ordering numbers, BranchRows
 * finds a whole branch, and removals go through DisconnectCircuits, which does its own refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using CircuitTools.Data;
using jalnenex.workingdb;
using zalrora.Runtime;
using zalrora.UI.Events;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The routing commands' topology jobs (missing from the first commit), written from their commands:
// devices picked in the drawing join the current circuit (connect), hang from a picked device as a
// branch (branch), move after another device (relocate), or leave it (disconnect, remove branch).
// A circuit's devices run in MasterSequence order after its origin (-1); a branch's devices carry
// the circuit device they start from (BranchCircuitDeviceId) and the branch number.
internal static partial class CircuitTools2
{
    /// <summary>
    /// No branch start is passed, so the picked devices join the main line.
    /// </summary>
    internal static void Connect() => WithCurrentCircuit((doc, circuitId) =>
    {
        List<string> handles = PickDeviceHandles(doc, "\nSelect devices to connect: ");
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        AppendDevices(db, circuitId, LayoutCache.CurrentId, handles, null);
    });

    internal static void Branch() => WithCurrentCircuit((doc, circuitId) =>
    {
        string from = PickDeviceHandle(doc, "\nSelect the device to branch from: ");
        if (from == null) return;
        List<string> handles = PickDeviceHandles(doc, "\nSelect devices of the branch: ");
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        CircuitDevice start = FindRow(db, circuitId, from);
        if (start == null) { doc.Editor.WriteMessage("\nThe device is not in the current circuit."); return; }
        // The new rows point at the start row's circuit device id, not at its handle.
        AppendDevices(db, circuitId, LayoutCache.CurrentId, handles, start.CircuitDeviceId);
    });

    internal static void Relocate() => WithCurrentCircuit((doc, circuitId) =>
    {
        string moved = PickDeviceHandle(doc, "\nSelect the device to relocate: ");
        // The second prompt appears only when the first was answered, so one null check covers
        // both cancels.
        string after = moved == null ? null : PickDeviceHandle(doc, "\nSelect the device to place it after: ");
        if (after == null) return;
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        CircuitDevice row = FindRow(db, circuitId, moved), target = FindRow(db, circuitId, after);
        // The moved device may not be the origin, but the target may be; an origin target puts the
        // device first.
        if (row == null || target == null || row.IsOrigin) { doc.Editor.WriteMessage("\nBoth devices must be in the current circuit."); return; }
        MoveAfter(db, circuitId, row, target);
    });

    internal static void RelocateBranch() => WithCurrentCircuit((doc, circuitId) =>
    {
        string member = PickDeviceHandle(doc, "\nSelect a device of the branch: ");
        string from = member == null ? null : PickDeviceHandle(doc, "\nSelect the device to branch from: ");
        if (from == null) return;
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        CircuitDevice row = FindRow(db, circuitId, member), start = FindRow(db, circuitId, from);
        // Only a row with a branch start can be moved; a main-line row ends the command with this
        // message.
        if (row?.BranchCircuitDeviceId == null || start == null) { doc.Editor.WriteMessage("\nSelect a branch device and a device of the current circuit."); return; }
        // Every row of the branch gets the new start device and keeps its branch number and
        // sequences.
        foreach (CircuitDevice cd in BranchRows(db, row))
            cd.BranchCircuitDeviceId = start.CircuitDeviceId;
        db.SaveChanges();
    });

    internal static void RemoveBranch() => WithCurrentCircuit((doc, circuitId) =>
    {
        string member = PickDeviceHandle(doc, "\nSelect a device of the branch: ");
        if (member == null) return;
        List<Guid> ids;
        // The ids are read in a context that is closed before DisconnectCircuits opens and saves
        // its own.
        using (WorkingDbModel db = BlockExportHelper.CreateContext())
        {
            CircuitDevice row = FindRow(db, circuitId, member);
            if (row?.BranchCircuitDeviceId == null) { doc.Editor.WriteMessage("\nThe device is on no branch of the current circuit."); return; }
            ids = BranchRows(db, row).Select(cd => cd.CircuitDeviceId).ToList();
        }
        // DisconnectCircuits removes the branch and anything branched from it, then refreshes by
        // itself, which is why this command turns refresh off.
        DisconnectCircuits(ids);
    }, refresh: false);

    internal static void Disconnect() => WithCurrentCircuit((doc, circuitId) =>
    {
        List<string> handles = PickDeviceHandles(doc, "\nSelect devices to disconnect: ");
        Guid drawingId = LayoutCache.CurrentId;
        List<Guid> ids;
        // Only non-origin rows of this circuit in the current drawing match, and picked blocks
        // outside the circuit are ignored.
        using (WorkingDbModel db = BlockExportHelper.CreateContext())
            ids = db.CircuitDevices.Where(cd => cd.CircuitId == circuitId && cd.DrawingId == drawingId && !cd.IsOrigin && handles.Contains(cd.EntityHandle))
                .Select(cd => cd.CircuitDeviceId).ToList();
        DisconnectCircuits(ids);
    }, refresh: false);

    /// <summary>
    /// Adds the devices of the given blocks, in order, after the circuit's last device; each block
    /// must be a project device of the drawing, not yet in the circuit, with a device type that the
    /// circuit's limits allow and that the device uses on no circuit yet; it takes the resolver's
    /// first candidate (type, limit type and limit). With branchFrom they form a new branch from
    /// that circuit device. Returns the rows added.
    /// </summary>
    internal static List<CircuitDevice> AppendDevices(WorkingDbModel db, Guid circuitId, Guid drawingId, List<string> handles, Guid? branchFrom)
    {
        // The circuit's rows are read once, and rows added below are not in this list, so the skip
        // test sees only rows that already exist. Distinct keeps one call from adding the same
        // handle twice.
        List<CircuitDevice> rows = db.CircuitDevices.Where(cd => cd.CircuitId == circuitId).ToList();
        // The origin carries -1, and the floor of 0 makes the first appended device 1; with
        // sequences -1, 1, 2, 3 the next device gets 4.
        int master = Math.Max(0, rows.Select(cd => cd.MasterSequence).DefaultIfEmpty(0).Max());
        // A new branch takes the next number after those already started from the same device:
        // with branches 1 and 2 it becomes 3, and with none it becomes 1.
        int? branchNo = branchFrom.HasValue ? rows.Where(cd => cd.BranchCircuitDeviceId == branchFrom).Select(cd => cd.BranchNo ?? 0).DefaultIfEmpty(0).Max() + 1 : null;
        // A branch numbers its devices from 1, while main-line devices continue after the highest
        // Sequence among rows without a branch start.
        int sequence = branchFrom.HasValue ? 0 : rows.Where(cd => cd.BranchCircuitDeviceId == null).Select(cd => cd.Sequence).DefaultIfEmpty(0).Max();
        var added = new List<CircuitDevice>();
        foreach (string handle in handles.Distinct())
        {
            if (rows.Any(cd => cd.DrawingId == drawingId && cd.EntityHandle == handle))
                continue;
            // A block with no entities row in this drawing has no candidate and is skipped.
            EntitiesTable entity = db.EntitiesTables.FirstOrDefault(e => e.DrawingId == drawingId && e.EntityHandle == handle);
            // The ids from GetExcludedDeviceTypeIdsFromTracker are excluded from the resolver's
            // candidates, and only its first candidate is used.
            var type = entity == null ? null : ConnectCandidateResolver.ResolveCandidates(db, circuitId, drawingId, handle, entity.DeviceId,
                BulkCircuitOperations.GetExcludedDeviceTypeIdsFromTracker(db, drawingId, handle)).FirstOrDefault();
            if (type == null)
                continue;
            var row = new CircuitDevice
            {
                CircuitDeviceId = Guid.NewGuid(), CircuitId = circuitId, DrawingId = drawingId, EntityHandle = handle, DeviceId = entity.DeviceId,
                DeviceTypeId = type.DeviceTypeId, LimitId = type.LimitId, TypeId = type.TypeId,
                MasterSequence = ++master, Sequence = ++sequence, BranchCircuitDeviceId = branchFrom, BranchNo = branchNo
            };
            db.CircuitDevices.Add(row);
            added.Add(row);
        }
        // One SaveChanges stores every row, and it runs even when nothing was added.
        db.SaveChanges();
        return added;
    }

    /// <summary>Puts a device right after another in the circuit's order and renumbers the devices after the origin.</summary>
    internal static void MoveAfter(WorkingDbModel db, Guid circuitId, CircuitDevice row, CircuitDevice target)
    {
        // Every non-origin row of the circuit, branch rows included, is ordered by MasterSequence
        // before the move.
        List<CircuitDevice> order = db.CircuitDevices.Where(cd => cd.CircuitId == circuitId && !cd.IsOrigin && cd.MasterSequence != -1)
            .OrderBy(cd => cd.MasterSequence).ToList();
        order.Remove(row);
        // IndexOf runs after the removal, so the insert lands right after the target's new
        // position.
        order.Insert(target.IsOrigin ? 0 : order.IndexOf(target) + 1, row);
        // Renumbering from 1 closes gaps: with A 1, B 2, C 3 and C moved after A, the order A, C,
        // B becomes 1, 2, 3.
        for (int i = 0; i < order.Count; i++)
            order[i].MasterSequence = i + 1;
        db.SaveChanges();
    }

    /// <summary>
    /// A branch is every row of the circuit that shares the member's start device and branch
    /// number.
    /// </summary>
    private static List<CircuitDevice> BranchRows(WorkingDbModel db, CircuitDevice member) =>
        db.CircuitDevices.Where(cd => cd.CircuitId == member.CircuitId && cd.BranchCircuitDeviceId == member.BranchCircuitDeviceId && cd.BranchNo == member.BranchNo).ToList();

    private static CircuitDevice FindRow(WorkingDbModel db, Guid circuitId, string handle)
    {
        Guid drawingId = LayoutCache.CurrentId;
        return db.CircuitDevices.FirstOrDefault(cd => cd.CircuitId == circuitId && cd.DrawingId == drawingId && cd.EntityHandle == handle);
    }

    private static void WithCurrentCircuit(Action<Document, Guid> job, bool refresh = true)
    {
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        Guid circuitId = StaticRuntimeVars.CurrentCircuitId;
        if (document == null)
            return;
        if (circuitId == Guid.Empty)
        {
            document.Editor.WriteMessage("\nSelect a circuit first.");
            return;
        }
        job(document, circuitId);
        // Labels and palettes are refreshed after every job that returns, even one that stopped
        // with a message.
        if (!refresh)
            return;
        LayoutCache.RefreshLabelCommandsShared(new List<Guid> { circuitId }, null, null);
        EventsHelper.RaiseControlUpdateRequiredEvent();
    }

    private static List<string> PickDeviceHandles(Document document, string message)
    {
        // A cancelled selection gives an empty list, which the callers treat as nothing to add or
        // remove.
        PromptSelectionResult result = document.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = message });
        var handles = new List<string>();
        if (result.Status != PromptStatus.OK)
            return handles;
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            // Only block references are kept, and their handles are stored as the hexadecimal text
            // that Handle.ToString gives.
            foreach (ObjectId id in result.Value.GetObjectIds())
                if (transaction.GetObject(id, OpenMode.ForRead) is BlockReference block)
                    handles.Add(block.Handle.ToString());
            transaction.Commit();
        }
        return handles;
    }

    private static string PickDeviceHandle(Document document, string message)
    {
        var options = new PromptEntityOptions(message);
        options.SetRejectMessage("\nSelect a device block.");
        // Block references and classes derived from them are accepted; other picks show the reject
        // message and the prompt repeats.
        options.AddAllowedClass(typeof(BlockReference), false);
        PromptEntityResult result = document.Editor.GetEntity(options);
        return result.Status == PromptStatus.OK ? result.ObjectId.Handle.ToString() : null;
    }
}
