/*
 * AutoCAD commands on the partial Commands class, in two groups. One group rebuilds circuit data,
 * paths and routes in sequence under a progress dialog. The other reads rows for the current
 * drawing from the working database, turns their hexadecimal entity handles into ObjectIds and
 * puts them in the editor's pickfirst selection. All six commands first check the licence and then
 * need a local project file path; if either check fails they return without a message. They share
 * state through StaticRuntimeVars.CurrentCircuitId and LayoutCache.CurrentId.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AlriMex.Infrastructure.Database;
using SytaRa.Logging;
using Serilog.Core;
using jalnenex.Dialogs;
using CircuitTools.Logging;
using jalnenex.projectdb;
using CircuitTools.Project;
using jalnenex.workingdb;
using zalrora.Runtime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using zalrora.UI.Events;
using Microsoft.EntityFrameworkCore;
using Accessibility;
using zalrora.Helpers;
using WinFormsControl = System.Windows.Forms.Control;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.Windows;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WpfMessageBox = System.Windows.MessageBox;
using CircuitTools.Data;
using zalrora;
using jalnenex.Data;
namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Runs six steps in a fixed order, and each step's Value increment brings the bar to 6 of
        /// 6 on a full run. The circuit list loaded in the first step is the input of the save
        /// step, so that order must stay.
        /// </summary>
        [CommandMethod("atoptimize_all_circuits")]
        [LogCommand]
        public void atoptimize_all_circuits()
        {
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                // The dialog is disposed when the using block ends, before the control update
                // event is raised.
                using (JalnenexProgressDialog progress = new JalnenexProgressDialog())
                {
                    progress.Show();

                    progress.Maximum = 6;
                    progress.Line1 = "Parameters/schema migration...";

                    var circuits = LayoutCache.GetCircuits(progress);
                    progress.Value += 1;

                    progress.Line1 = "Import/set values...";
                    LayoutCache.SaveCircuitsToJalnenexProjectDb(circuits, progress);
                    progress.Value += 1;

                    progress.Line1 = "Index tables...";
                    LayoutCache.FixEntityTables();
                    progress.Value += 1;

                    // Guid.Empty is passed here, while atoptimize_circuit passes the current
                    // circuit id. It runs after the table steps and before path computation.
                    CircuitTools2.ProcessEntityEvents(Guid.Empty);

                    progress.Line1 = "Bulk path...";
                    // The flag arguments here are (false, progress, true, false).
                    // atoptimize_circuit passes false as the third argument, and
                    // atupdate_circuit_paths passes true as the first.
                    LayoutCache.SetElementPathsOnAllCircuits(false, progress, true, false);
                    progress.Value += 1;
                    // Cancellation is checked only after the bulk path step and again after
                    // validation. A cancel during the first three steps does not stop the bulk
                    // path step.
                    if (!progress.HasUserCancelled)
                    {
                        progress.Line1 = "Validation...";
                        LayoutCache.ValidateProjectAsync(progress);
                        progress.Value += 1;

                        if (!progress.HasUserCancelled)
                        {
                            progress.Line1 = "Element routing...";
                            LayoutCache.OptimizeRouteToMultipleCircuits(true, null, false, progress);
                            progress.Value += 1;
                        }
                    }
                }

                // Raised whenever a project path exists, even if the user cancelled partway.
                EventsHelper.RaiseControlUpdateRequiredEvent();
            }
        }

        /// <summary>
        /// Works only on the current circuit. It processes that circuit's entity events and deletes
        /// its routes, then runs the two-step path and routing sequence.
        /// </summary>
        [CommandMethod("atoptimize_circuit")]
        [LogCommand]
        public void atoptimize_circuit()
        {
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                // Guid.Empty means no circuit is current, and the command then does nothing.
                if (StaticRuntimeVars.CurrentCircuitId != Guid.Empty)
                {
                    CircuitTools2.ProcessEntityEvents(StaticRuntimeVars.CurrentCircuitId);

                    // Routes are removed before the dialog opens. If the user cancels after the
                    // bulk path step, routing is skipped and the circuit is left without those
                    // routes.
                    LayoutCache.DeleteRoutes(StaticRuntimeVars.CurrentCircuitId);

                    using (JalnenexProgressDialog progress = new JalnenexProgressDialog())
                    {
                        progress.Show();

                        // Two steps, so each Value increment moves the bar by half.
                        progress.Maximum = 2;
                        progress.Line1 = "Bulk path...";
                        LayoutCache.SetElementPathsOnAllCircuits(false, progress, false, false);
                        progress.Value += 1;
                        if (!progress.HasUserCancelled)
                        {
                            progress.Line1 = "Element routing...";
                            LayoutCache.OptimizeRouteToMultipleCircuits(false, null, false, progress);
                            progress.Value += 1;
                        }
                    }

                    EventsHelper.RaiseControlUpdateRequiredEvent();
                }
            }
        }

        /// <summary>
        /// Same six-step shape as atoptimize_all_circuits, with these differences: it needs a
        /// current circuit, passes true as the first bulk path argument and makes no
        /// ProcessEntityEvents call. Its fifth step deletes the current circuit's routes, and it
        /// raises no control update event afterwards.
        /// </summary>
        [CommandMethod("atupdate_circuit_paths")]
        [LogCommand]
        public void atupdate_circuit_paths()
        {
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                if (StaticRuntimeVars.CurrentCircuitId != Guid.Empty)
                {
                    using (JalnenexProgressDialog progress = new JalnenexProgressDialog())
                    {
                        progress.Show();

                        progress.Maximum = 6;
                        progress.Line1 = "Parameters/schema migration...";

                        var circuits = LayoutCache.GetCircuits(progress);
                        progress.Value += 1;

                        progress.Line1 = "Import/set values...";
                        LayoutCache.SaveCircuitsToJalnenexProjectDb(circuits, progress);
                        progress.Value += 1;

                        progress.Line1 = "Index tables...";
                        LayoutCache.FixEntityTables();
                        progress.Value += 1;

                        progress.Line1 = "Bulk path...";
                        LayoutCache.SetElementPathsOnAllCircuits(true, progress, true, false);
                        progress.Value += 1;
                        if (!progress.HasUserCancelled)
                        {
                            progress.Line1 = "Validation...";
                            // Under the "Validation..." label this step deletes the current
                            // circuit's routes; it does not call ValidateProjectAsync.
                            LayoutCache.DeleteRoutes(StaticRuntimeVars.CurrentCircuitId);
                            progress.Value += 1;

                            if (!progress.HasUserCancelled)
                            {
                                progress.Line1 = "Element routing...";
                                LayoutCache.OptimizeRouteToMultipleCircuits(true, null, false, progress);
                                progress.Value += 1;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Selects segments whose LoadedHeadway is strictly above 40 percent of their primary
        /// cable's MaximumConductivity. Segments without a primary cable are skipped.
        /// </summary>
        [CommandMethod("atselect_segments_over_40_percent", CommandFlags.UsePickSet)]
        [LogCommand]
        public void atselect_segments_over_40_percent()
        {
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                // The value is read and discarded; the later filters read CurrentId again.
                var _ = LayoutCache.CurrentId;
                // A new working-database context is created for this command and disposed when the
                // using block ends.
                using (var _dbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    // The timeout is set before any query runs on this context.
                    _dbModel.SetContextTimeout(TimeoutType.SelectSegmentsForRisk);
                    // check if any exists...
                    if (!LayoutCache.GetDrawingIds().Any(y => y == LayoutCache.CurrentId))
                        return;

                    // The DrawingId filter runs in the query. The cable filter further down runs
                    // in memory on the materialized list.
                    List<SegmentTable> segmentTables = _dbModel.SegmentTables
                    .Where(x => x.DrawingId == LayoutCache.CurrentId)
                    .ToList();

                    // Both come from the active document, so the selection applies to the drawing
                    // the user is working in.
                    var database = Application.DocumentManager.MdiActiveDocument.Database;
                    var editor = Application.DocumentManager.MdiActiveDocument.Editor;

                    // Nothing is opened in this transaction; committing it only ends it.
                    using (var tr = database.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            var objectIds = new List<ObjectId>();

                            // Example: MaximumConductivity 250 gives 250 * 40 / 100 = 100. A
                            // LoadedHeadway of 101 is selected, but 100 is not, because the
                            // comparison is strict.
                            foreach (var seg in segmentTables.Where(x => x.PrimaryCable != null && (x.LoadedHeadway > (x.PrimaryCable.MaximumConductivity * 40 / 100))))
                            {
                                if (!string.IsNullOrEmpty(seg.EntityHandle))
                                {
                                    // The handle string is read as base 16, so "2A3F" becomes
                                    // 10815. A string that is not hex throws, and the catch below
                                    // then runs before the selection has been cleared, so the
                                    // existing selection stays as it was.
                                    var h = new Handle(Convert.ToInt64(seg.EntityHandle, 16));
                                    // TryGetObjectId fails for handles that are not in this
                                    // database. The further checks drop ids that are erased, null,
                                    // invalid or not resident, as with rows that point to deleted
                                    // entities.
                                    if (database.TryGetObjectId(h, out ObjectId id) &&
                                        !id.IsEffectivelyErased && !id.IsErased && !id.IsNull && id.IsValid && id.IsResident)
                                    {
                                        objectIds.Add(id);
                                    }
                                }
                            }

                            // safe even if empty
                            // mark entities for selection
                            editor.SetImpliedSelection(Array.Empty<ObjectId>()); // clear first
                            // Replaces the pickfirst set, which the UsePickSet flag makes
                            // available to the command. An empty array leaves nothing selected.
                            editor.SetImpliedSelection(objectIds.ToArray());
                            tr.Commit();
                        }
                        catch (System.Exception ex)
                        {
                            // Any failure in the loop or the selection calls is logged, and the
                            // transaction is aborted instead of committed.
                            ErrorLogger.LogException(ex);
                            tr.Abort();
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Same flow as atselect_segments_over_40_percent, but selects segments missing either a
        /// primary cable or its PrimaryCableInMultiple value.
        /// </summary>
        [CommandMethod("atselect_segments_undefined", CommandFlags.UsePickSet)]
        [LogCommand]
        public void atselect_segments_undefined()
        {
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                var _ = LayoutCache.CurrentId;
                using (var _dbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    _dbModel.SetContextTimeout(TimeoutType.SelectSegmentsForRisk);
                    // check if any exists...
                    if (!LayoutCache.GetDrawingIds().Any(y => y == LayoutCache.CurrentId))
                        return;

                    List<SegmentTable> segmentTables = _dbModel.SegmentTables
                    .Where(x => x.DrawingId == LayoutCache.CurrentId)
                    .ToList();

                    var database = Application.DocumentManager.MdiActiveDocument.Database;
                    var editor = Application.DocumentManager.MdiActiveDocument.Editor;

                    using (var tr = database.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            var objectIds = new List<ObjectId>();

                            // A segment qualifies if either reference is null; it does not need
                            // both to be missing.
                            foreach (var seg in segmentTables.Where(x => x.PrimaryCable == null || x.PrimaryCableInMultiple == null))
                            {
                                if (!string.IsNullOrEmpty(seg.EntityHandle))
                                {
                                    // Same base-16 parsing as in the 40 percent command; a string
                                    // that is not hex ends the command through the catch.
                                    var h = new Handle(Convert.ToInt64(seg.EntityHandle, 16));
                                    if (database.TryGetObjectId(h, out ObjectId id) &&
                                        !id.IsEffectivelyErased && !id.IsErased && !id.IsNull && id.IsValid && id.IsResident)
                                    {
                                        objectIds.Add(id);
                                    }
                                }
                            }

                            // safe even if empty
                            // mark entities for selection
                            editor.SetImpliedSelection(Array.Empty<ObjectId>()); // clear first
                            // Replaces the pickfirst set with the undefined segments found, or
                            // clears it if there are none.
                            editor.SetImpliedSelection(objectIds.ToArray());
                            tr.Commit();
                        }
                        catch (System.Exception ex)
                        {
                            ErrorLogger.LogException(ex);
                            tr.Abort();
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Selects the entities of every LabelTable row for the current drawing, with no further
        /// filter.
        /// </summary>
        [CommandMethod("atselect_wirelabels", CommandFlags.UsePickSet)]
        [LogCommand]
        public void atselect_wirelabels()
        {
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                var _ = LayoutCache.CurrentId;
                using (var _dbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    _dbModel.SetContextTimeout(TimeoutType.SelectSegmentsForRisk);
                    // check if any exists...
                    if (!LayoutCache.GetDrawingIds().Any(y => y == LayoutCache.CurrentId))
                        return;

                    // Despite its name, this list holds label rows, not segment rows.
                    List<LabelTable> segmentTables = _dbModel.LabelTables
                        .Where(x => x.DrawingId == LayoutCache.CurrentId)
                        .ToList();

                    var database = Application.DocumentManager.MdiActiveDocument.Database;
                    var editor = Application.DocumentManager.MdiActiveDocument.Editor;

                    using (var tr = database.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            var objectIds = new List<ObjectId>();

                            // Every row is considered; only rows with an empty handle, or whose
                            // handle does not resolve to a live entity, are left out.
                            foreach (var seg in segmentTables)
                            {
                                if (!string.IsNullOrEmpty(seg.EntityHandle))
                                {
                                    var h = new Handle(Convert.ToInt64(seg.EntityHandle, 16));
                                    if (database.TryGetObjectId(h, out ObjectId id) &&
                                        !id.IsEffectivelyErased && !id.IsErased && !id.IsNull && id.IsValid && id.IsResident)
                                    {
                                        objectIds.Add(id);
                                    }
                                }
                            }

                            // safe even if empty
                            // mark entities for selection
                            editor.SetImpliedSelection(Array.Empty<ObjectId>()); // clear first
                            // Replaces the pickfirst set with the resolved label entities.
                            editor.SetImpliedSelection(objectIds.ToArray());
                            tr.Commit();
                        }
                        catch (System.Exception ex)
                        {
                            // Logs the failure and aborts, as in the segment commands.
                            ErrorLogger.LogException(ex);
                            tr.Abort();
                        }
                    }

                }
            }
        }
    }
}
