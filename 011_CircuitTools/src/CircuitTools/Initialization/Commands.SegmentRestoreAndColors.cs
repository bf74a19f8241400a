using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Windows;
using AlriMex.Assistant.Contract;
using System.Reflection;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using CircuitTools.Logging;
using CircuitTools.Project;
using jalnenex.projectdb;
using CircuitTools.Data;
using AlriMex.Infrastructure.Database;
using System.ComponentModel;
using AlriMex.Infrastructure;
using CircuitTools.data;
using jalnenex.workingdb;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using Colors = Autodesk.AutoCAD.Colors;
using System.IO.Compression;
using Autodesk.AutoCAD.Geometry;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using jalnenex.Data;
// ReSharper disable StringLiteralTypo


#pragma warning disable 1591

namespace CircuitTools.Initialization;

public partial class Commands
{
    /// <summary>
    /// Debug command: Find all Circuit Segments (ID600) missing from AutoCAD.
    /// Usage: atrestore_missing_segments
    /// </summary>
    [CommandMethod("atrestore_missing_segments", CommandFlags.Session | CommandFlags.UsePickSet)]
    [LogCommand]
    public void atrestore_missing_segments()
    {
        if (!JalnenexLogin.LoginCheck("Restore Missing Segments")) return;

        // Check if project is open
        if (ProjectHelper.LocalProjectFilePath == null)
        {
            // Without an open project the command returns without any message.
            return;
        }

        // Launch the WPF window which handles all scanning and rebuild operations
        AutoCAD_Services.UI.JalnenexWpfServicesExtension.DebugMissingSegmentsDialog();
    }

    /// <summary>
    /// Update segment layer and color based on their circuit's DwgBranches assignment.
    /// Usage: atupdate_segment_layer_colors
    /// </summary>
    [CommandMethod("atupdate_segment_layer_colors", CommandFlags.Session)]
    [LogCommand]
    public void atupdate_segment_layer_colors()
    {
        var doc = Acad.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        // Get current drawing GUID
        var currentDrawingId = global::LayoutCache.CurrentId;
        // Without a current drawing id nothing can be matched to this drawing, so the command
        // stops before locking the document or opening the working database.
        if (currentDrawingId == Guid.Empty)
        {
            doc.Editor.WriteMessage(StringLookup.LookupString(735521807));
            return;
        }

        int circuitsUpdated = 0;
        int segmentsUpdated = 0;
        int segmentsWithValidLayer = 0;

        // Lock document for modification
        using var docLock = doc.LockDocument();
        var db = doc.Database;
        var ed = doc.Editor;

        Transaction tr = null;

        // Open working database
        WorkingDbModel workingDb = null;
        try
        {
            tr = db.TransactionManager.StartTransaction();

            var opts = WorkingDataHelper.CreateWorkingConnectionOptions(
                PathHelper.DefaultWorkingDatabaseName);

            workingDb = new WorkingDbModel(opts);
            workingDb.SetContextTimeout(TimeoutType.Short);

            ed.WriteMessage($"atupdlc: Reading circuits from working database...\n");

            // Read all CircuitDevices (origins only, filtered for current drawing)
            var circuits = workingDb.CircuitDevices
                .Where(cd => cd.DrawingId == currentDrawingId && cd.IsOrigin == true)
                .Include(cd => cd.Circuit)
                .Include(cd => cd.EntitiesTable)
                .ToList();

            // Committing the empty transaction before returning still ends it normally, and the
            // finally block disposes both the transaction and the working database.
            if (!circuits.Any())
            {
                ed.WriteMessage("    atupdlc: No circuits found.\n");
                tr.Commit();
                return;
            }

            ed.WriteMessage($"    atupdlc: Found {circuits.Count} circuits.\n");

            // Get DwgBranches for the current drawing
            var templateExtra = WorkingDataHelper.RetrieveTemplateExtra(workingDb, currentDrawingId);


            // Process each circuit
            foreach (var circuit in circuits)
            {
                try
                {
                    // Get the layer for this circuit using the proper method
                    ObjectId desiredLayerId = WorkingDataHelper.GetCircuitLayerId(
                        Convert.ToString(circuit.CircuitId),
                        templateExtra,
                        db,
                        tr,
                        out _);

                    // A circuit without a resolved layer is skipped, gets no segment updates and is
                    // not counted in the valid-layer or processed totals.
                    if (desiredLayerId.IsNull)
                    {
                        ed.WriteMessage($"      atupdlc: No layer for circuit {circuit.CircuitId}\n");
                        continue;
                    }

                    segmentsWithValidLayer++;

                    // Get all previous segments for this circuit
                    var previousSegments = workingDb.CircuitDevices
                        .Where(cd => cd.CircuitId == circuit.CircuitId)
                        .Include(cd => cd.PreviousSegmentsTables)
                        .ToList();

                    // Collect all segment IDs from PreviousSegmentsTable using HashSet
                    var previousSegmentIds = new HashSet<Guid>();
                    foreach (var cd in previousSegments)
                    {
                        foreach (var ps in cd.PreviousSegmentsTables)
                        {
                            // Empty segment ids are dropped so they cannot match a SegmentTable
                            // row with an empty id.
                            if (ps.SegmentId != Guid.Empty)
                            {
                                previousSegmentIds.Add(ps.SegmentId);
                            }
                        }
                    }

                    // Get SegmentTables that match by SegmentId
                    var previousSegmentTables = workingDb.SegmentTables
                        .Where(a => previousSegmentIds.Contains(a.SegmentId) &&
                                   a.DrawingId == currentDrawingId &&
                                    (a.IsVirtual == null || a.IsVirtual == false) &&
                                    (a.IsErased == null || a.IsErased == false) &&
                                    (a.IsMissing == null || a.IsMissing == false))
                        .ToList();

                    foreach (var segTable in previousSegmentTables)
                    {
                        // Segment layers for a Circuit Segment should follow their 'hosting' circuit.

                        try
                        {
                            // Parse entity handle
                            var handleValue = new Handle(Convert.ToInt64(segTable.EntityHandle, 16));

                            // Get object ID from handle
                            ObjectId objId;
                            // A handle that no longer resolves in this drawing is skipped
                            // silently, so stale rows in the working database do not stop the run.
                            if (!db.TryGetObjectId(handleValue, out objId) || objId.IsNull)
                            {
                                continue;
                            }

                            // Open the entity for write
                            var entity = tr.GetObject(objId, OpenMode.ForWrite) as Entity;
                            if (entity == null)
                                continue;

                            // Set layer
                            entity.LayerId = desiredLayerId;

                            // Set explicit color (ByLayer = 256)
                            entity.Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByLayer, 256);

                            segmentsUpdated++;
                        }
                        catch (System.Exception ex)
                        {
                            // A failure on one segment is only reported; the circuit still counts
                            // as processed and the shared transaction is still committed with the
                            // edits that succeeded.
                            ed.WriteMessage($"      atupdlc: Error on deltasegment {segTable.EntityHandle}: {ex.Message}");
                        }
                    }

                    circuitsUpdated++;
                }
                catch (System.Exception ex)
                {
                    // A failure while resolving or querying one circuit skips only that circuit
                    // and leaves the rest of the run going.
                    ed.WriteMessage($"      atupdlc: Error processing circuit: {ex.Message}");
                }
            }


            tr.Commit();
            ed.WriteMessage($"\nAtUpdateSegmentLayerColors completed:\n");
            ed.WriteMessage($"  Circuits processed: {circuitsUpdated}\n");
            ed.WriteMessage($"  Circuits with valid layer: {segmentsWithValidLayer}\n");
            // This count covers entities changed in the drawing; nothing is written back to the
            // working database.
            ed.WriteMessage($"  Segments updated in DB: {segmentsUpdated}\n");


        }
        catch (System.Exception ex)
        {
            // Any error outside the per-circuit handlers aborts the transaction, which discards
            // every layer and colour change made in this run.
            ed.WriteMessage($"atupdlc Error: {ex.Message}");
            if (tr != null)
                tr.Abort();
        }
        finally
        {
            if (tr != null) tr.Dispose();

            // Dispose the workingDb at the very end
            if (workingDb != null)
            {
                workingDb.Dispose();
            }
        }
    }

}
