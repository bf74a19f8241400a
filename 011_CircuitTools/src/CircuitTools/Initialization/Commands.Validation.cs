/*
 * Registers the validation and refresh commands of the Commands class. Each command checks the
 * licence and that a local project file path is set, then drives LayoutCache through a fixed run
 * of steps: load validation tables, validate entities, then, depending on the command, a purge
 * preview, a circuit path update, label cache population or saves. A progress dialog tracks the
 * run, and its Maximum equals the number of increments that follow. Some commands first invalidate
 * caches through a short-lived WorkingDbModel on the default working database. Cancellation is
 * read from the dialog between steps, and several commands end by raising the control update
 * event.
 */
using jalnenex.Dialogs;
using CircuitTools.Logging;
using zalrora.Helpers;
using zalrora.UI.Events;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using SytaRa.Purge;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Runs four stages under one progress dialog and opens the main palette only if none was
        /// cancelled. Each stage is nested inside the previous stage's cancel check, so cancelling
        /// after stage 2 skips stages 3 and 4 but still raises the control update event before
        /// returning.
        /// </summary>
        [CommandMethod("atassistant_refresh"), LogCommand]
        public void atassistant_refresh()
        {
            // Paired with the Stop call at the end, which is reached only after every stage
            // finishes and the palette loads.
            CaseInsensitiveFlags.Start(nameof(atassistant_refresh));

            var timer = System.Diagnostics.Stopwatch.StartNew();

            // Both guards return silently: no dialog is shown and no event is raised when the
            // licence check fails or no local project file is set.
            if (!EnsureLicensed())
                return;

            if (Project.ProjectHelper.LocalProjectFilePath == null)
                return;

            var cancelled = false;
            // The using block disposes the dialog before the cancel result is acted on, so the
            // palette load below runs with no progress dialog open.
            using (var progressDialog = new JalnenexProgressDialog())
            {
                progressDialog.Show();
                // Four increments follow, one per stage, so the bar reaches Maximum only when
                // every stage ran.
                progressDialog.Maximum = 4;
                progressDialog.Line1 = "Initializing";
                var initializeTimer = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // The context lives only for the invalidation call; the later stages do not
                    // reuse it.
                    using (var db = new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                    {
                        // Applies the Initialize timeout class to this context before the
                        // invalidation work runs on it.
                        jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(db, jalnenex.Data.TimeoutType.Initialize);
                        Data.CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(db);
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error initializing working db in atassistant_refresh");
                    // Closed before the modal message box is shown; returning inside the using
                    // block still disposes it afterwards, and the later stages and palette load
                    // are skipped.
                    progressDialog.Close();
                    WindowHelper.ShowMessageBox("Error Initializing working database. Report to admin.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var completedStep = initializeTimer.ElapsedMilliseconds;
                progressDialog.Value += 1;
                // Cancellation is sampled only between stages, after the bar has advanced, so a
                // stage that is already running completes first.
                cancelled = progressDialog.HasUserCancelled;
                if (!cancelled)
                {
                    progressDialog.Line1 = "Build maps";
                    initializeTimer.Restart();
                    // The tables built here feed the next stage and are not kept beyond this
                    // method.
                    var validationTables = LayoutCache.LoadValidationTables(progressDialog);

                    completedStep = initializeTimer.ElapsedMilliseconds;
                    progressDialog.Value += 1;
                    cancelled = progressDialog.HasUserCancelled;
                    if (!cancelled)
                    {
                        progressDialog.Line1 = "Update labels";
                        initializeTimer.Restart();
                        // Passes true as the last argument, where atdelete_orphans,
                        // atvalidate_segments and atupdate_all_circuit_paths pass false.
                        LayoutCache.ValidateEntities(validationTables, progressDialog, true);

                        completedStep = initializeTimer.ElapsedMilliseconds;
                        progressDialog.Value += 1;
                        cancelled = progressDialog.HasUserCancelled;
                        if (!cancelled)
                        {
                            //Labels
                            progressDialog.Line1 = "Populate label cache";
                            initializeTimer.Restart();
                            // Last stage inside the dialog, so no cancel check follows it.
                            RevisionQueries.PopulateLabelCacheFromWorkingDb();

                            completedStep = initializeTimer.ElapsedMilliseconds;
                            progressDialog.Value += 1;
                        }
                    }
                }
            }

            // Cancelled runs still notify UI listeners but never load the palette.
            if (cancelled)
            {
                EventsHelper.RaiseControlUpdateRequiredEvent();
                return;
            }

            //Load palette
            var loadTimer = System.Diagnostics.Stopwatch.StartNew();
            // A false result returns before Stop, so the Start and Stop bracketing is closed only
            // on a successful load.
            var loaded = LoadOrActivateMainPalette();
            var loadPaletteMilliseconds = loadTimer.ElapsedMilliseconds;
            if (!loaded) return;

            CaseInsensitiveFlags.Stop(nameof(atassistant_refresh));
        }

        /// <summary>
        /// Repeats only the cache invalidation of atassistant_refresh, with no progress dialog,
        /// entity validation or palette load, then raises the control update event so listeners
        /// refresh.
        /// </summary>
        [CommandMethod("atassistant_refresh_palette"), LogCommand]
        public void atassistant_refresh_palette()
        {
            CaseInsensitiveFlags.Start(nameof(atassistant_refresh_palette));

            if (!EnsureLicensed())
                return;
            if (Project.ProjectHelper.LocalProjectFilePath == null)
                return;

            var initializationTimer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using (var db = new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                    jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(db, jalnenex.Data.TimeoutType.Initialize);
                    Data.CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(db);
                }
            }
            catch (Exception ex)
            {
                // Failure is only logged here: unlike atassistant_refresh, no message box is shown
                // and the update event is not raised.
                Serilog.Log.Error(ex, "Error initializing working db in atassistant_refresh_palette");
                return;
            }
            var completedStep = initializationTimer.ElapsedMilliseconds;
            EventsHelper.RaiseControlUpdateRequiredEvent();

            CaseInsensitiveFlags.Stop(nameof(atassistant_refresh_palette));
        }

        /// <summary>
        /// Shows the purge confirmation for the preview groups while the scope returned by
        /// SuspendForPrompt is held. That scope is disposed once Confirm returns, and also if it
        /// throws. atdelete_orphans treats a null decision as cancellation.
        /// </summary>
        private static PurgeDecision ConfirmPurge(JalnenexProgressDialog progressDialog, List<PurgeCandidateGroup> groups)
        {
            using (progressDialog.SuspendForPrompt())
                return zalrora.UI.PurgeConfirmationDialog.Confirm(groups);
        }

        /// <summary>
        /// Validates entities, previews archived trash for the current layout and asks which groups
        /// to restore, keep or purge. Restore targets are recreated through CreateLayers before the
        /// kept entries go to SaveGeneralMtoMapAndCadTables. The working model save runs whatever
        /// the prompt result; only the final CAD database save is gated on the dialog's cancel
        /// flag.
        /// </summary>
        [CommandMethod("atdelete_orphans"), LogCommand]
        public void atdelete_orphans()
        {
            if (!EnsureLicensed()) return;
            if (Project.ProjectHelper.LocalProjectFilePath == null) return;

            using (var progressDialog = new JalnenexProgressDialog())
            {
                progressDialog.Show();
                // Six increments follow; the "Save project model" label only advances the bar,
                // with no save behind it in this command.
                progressDialog.Maximum = 6;

                progressDialog.Line1 = "Build maps";
                var validationTables = LayoutCache.LoadValidationTables(progressDialog);
                progressDialog.Value += 1;

                progressDialog.Line1 = "Update labels";
                LayoutCache.ValidateEntities(validationTables, progressDialog, false);
                progressDialog.Value += 1;

                progressDialog.Line1 = "Detect orphans";
                PurgeDecision? archivedTrashDecision = null;
                var purgeArchivedTrash = false;
                // Opened with the FullRebuild timeout class and disposed right after the preview
                // and prompt, before any restore or save.
                using (var db = new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                    jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(db, jalnenex.Data.TimeoutType.FullRebuild);
                    // An empty preview skips the prompt, leaving the decision null and the flag
                    // false, so the else branch runs with empty restore and keep lists.
                    var archivedTrashGroups = Data.PurgePreviewHelper.BuildPreview(db, LayoutCache.CurrentId);
                    if (archivedTrashGroups.Count > 0)
                    {
                        archivedTrashDecision = ConfirmPurge(progressDialog, archivedTrashGroups);
                        // A null decision from the dialog means the user backed out; a returned
                        // decision carries the Restore and Keep selections.
                        purgeArchivedTrash = archivedTrashDecision is null;
                    }
                }
                // Only the prompt result decides this branch; the save steps after it run either
                // way.
                if (purgeArchivedTrash)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("Operation cancelled by user");
                }
                else
                {
                    // Only Restore entries whose TableName equals the PIDEntityModel class name
                    // are parsed into keys. For example, two Restore entries, one for that table
                    // and one for another, yield a one-item list. With no decision the list is
                    // empty and the restore step is skipped.
                    var restoreIds = archivedTrashDecision?.Restore.Where(x => x.TableName == nameof(JalnenexDatabase.Models.PIDEntityModel)).Select(TrashPurgeHelpers.ParseKey).ToList() ?? new List<string>();
                    // The cast lets a null decision fall through to an empty array, so
                    // SaveGeneralMtoMapAndCadTables always receives a non-null collection of
                    // layout instance id and table name pairs.
                    var keepIds = (IReadOnlyCollection<(Guid LayoutInstanceId, string TableName)>?)archivedTrashDecision?.Keep ?? Array.Empty<(Guid LayoutInstanceId, string TableName)>();
                    var purgeApproved = true;
                    if (restoreIds.Count > 0)
                    {
                        progressDialog.Line1 = "Restore kept trash";
                        // A false result from CreateLayers blocks the keep step below.
                        purgeApproved = CreateLayers(restoreIds, progressDialog, false);
                        // Sets the label back so the dialog shows the detection stage again for
                        // the remaining work.
                        progressDialog.Line1 = "Detect orphans";
                    }
                    if (!purgeApproved)
                    {
                        // The warning box reports the archiving failure; the editor line then
                        // reuses the cancellation text.
                        WindowHelper.ShowMessageBox("Operation cancelled because some trash restore targets could not be archived.", "Purge", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("Operation cancelled by user");
                    }
                    else
                    {
                        // Reached only when the prompt was not cancelled and any restore
                        // succeeded.
                        LayoutCache.SaveGeneralMtoMapAndCadTables(keepIds);
                    }
                }

                progressDialog.Value += 1;
                progressDialog.Line1 = "Save working model";
                // Runs after every branch above, including the cancelled ones.
                LayoutCache.SaveWorkingdbModifiedCADObjects(true, progressDialog, true, false);

                progressDialog.Value += 1;
                progressDialog.Line1 = "Save project model";

                progressDialog.Value += 1;
                // The only cancel check in this command, so every earlier step runs to completion
                // once started.
                if (!progressDialog.HasUserCancelled)
                {
                    progressDialog.Line1 = "Save project cad database";
                    LayoutCache.SystemDataToCurrentDatabaseWithTransaction(true, null, false, progressDialog, null);
                    progressDialog.Value += 1;
                }
            }

            EventsHelper.RaiseControlUpdateRequiredEvent();
        }

        /// <summary>
        /// UsePickSet lets the command act on objects selected before it is invoked.
        /// </summary>
        [CommandMethod("atvalidate_selection", CommandFlags.UsePickSet | CommandFlags.Redraw), LogCommand]
        public void atvalidate_selection()
        {
            if (!EnsureLicensed()) return;
            if (Project.ProjectHelper.LocalProjectFilePath == null) return;

            // Fills objTableCachedSelected with cached entries for the current selection; the last
            // two arguments are false and true here.
            ProjectScopes.GetObjectCachedSelected(out var objTableCachedSelected, null, false, true);
            if (objTableCachedSelected.Any())
            {
                // Each entry's Id becomes its string form and the list is passed as the layout
                // instance id argument. With nothing selected, validation is skipped but the
                // update event is still raised.
                var guids = objTableCachedSelected.Select(x => x.Id.ToString()).ToList();
                LayoutCache.ValidateWorkFlowEntityByLayoutInstanceId(null, guids, null, false, false);
            }

            EventsHelper.RaiseControlUpdateRequiredEvent();
        }

        /// <summary>
        /// Same four-step shape as atassistant_refresh but without the working database
        /// invalidation: build maps, validate entities, a detect-orphans step that only advances
        /// the bar, and label cache population. On success it continues into atrefresh_labels
        /// instead of loading the palette.
        /// </summary>
        [CommandMethod("atvalidate"), LogCommand]
        public void atvalidate()
        {
            var initializationTimer = System.Diagnostics.Stopwatch.StartNew();
            var setCad = EnsureLicensed();
            var setCadMilliseconds = initializationTimer.ElapsedMilliseconds;
            if (!setCad) return;
            if (Project.ProjectHelper.LocalProjectFilePath == null) return;

            var cancelled = false;
            var workFlowTimer = System.Diagnostics.Stopwatch.StartNew();
            using (var progressDialog = new JalnenexProgressDialog())
            {
                var dialogCreateMilliseconds = workFlowTimer.ElapsedMilliseconds;
                var dialogShowTimer = System.Diagnostics.Stopwatch.StartNew();
                progressDialog.Show();
                var dialogShowMilliseconds = dialogShowTimer.ElapsedMilliseconds;
                // Four increments follow, matching the four labelled steps.
                progressDialog.Maximum = 4;

                progressDialog.Line1 = "Build maps";
                var buildMapsTimer = System.Diagnostics.Stopwatch.StartNew();
                var validationTables = LayoutCache.LoadValidationTables(progressDialog);
                var buildMapsMilliseconds = buildMapsTimer.ElapsedMilliseconds;
                progressDialog.Value += 1;
                cancelled = progressDialog.HasUserCancelled;
                if (!cancelled)
                {
                    progressDialog.Line1 = "Update labels";
                    var updateLabelsTimer = System.Diagnostics.Stopwatch.StartNew();
                    LayoutCache.ValidateEntities(validationTables, progressDialog, true);
                    var updateLabelsMilliseconds = updateLabelsTimer.ElapsedMilliseconds;
                    progressDialog.Value += 1;
                    cancelled = progressDialog.HasUserCancelled;
                    if (!cancelled)
                    {
                        progressDialog.Line1 = "Detect orphans";
                        // No work runs under this label here; the orphan purge with its prompt is
                        // in atdelete_orphans.
                        progressDialog.Value += 1;
                        cancelled = progressDialog.HasUserCancelled;
                        if (!cancelled)
                        {
                            progressDialog.Line1 = "Populate label cache";
                            var labelCacheTimer = System.Diagnostics.Stopwatch.StartNew();
                            RevisionQueries.PopulateLabelCacheFromWorkingDb();
                            var labelCacheMilliseconds = labelCacheTimer.ElapsedMilliseconds;
                            progressDialog.Value += 1;
                        }
                    }
                }
            }

            if (cancelled)
            {
                EventsHelper.RaiseControlUpdateRequiredEvent();
                return;
            }

            var assistantTimer = System.Diagnostics.Stopwatch.StartNew();
            // Runs only on the uncancelled path, after the progress dialog has been disposed.
            atrefresh_labels();
            var assistantMilliseconds = assistantTimer.ElapsedMilliseconds;
        }

        /// <summary>
        /// Redraws one picked lightweight polyline as separate Line and Arc entities in the current
        /// space and leaves the polyline itself unchanged.
        /// </summary>
        public void atpline_to_lines()
        {
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Select polyline entity
            PromptEntityOptions peo = new PromptEntityOptions("Sel nopoly");
            // AutoCAD requires the reject message to be set before AddAllowedClass. Exact match
            // true admits only the Polyline class itself, not Polyline2d or Polyline3d.
            peo.SetRejectMessage("Nopoly sel RError!");
            peo.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult per = ed.GetEntity(peo);

            // Escape or a rejected pick ends the method before any transaction starts.
            if (per.Status != PromptStatus.OK)
                return;

            ObjectId plineId = per.ObjectId;
            // Start transaction
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Get BlockTableRecord for entity
                BlockTableRecord currentSpaceBtr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                // Opened for read with erased objects refused; only the current space record is
                // opened for write, to receive the new entities.
                Polyline? polyline = tr.GetObject(plineId, OpenMode.ForRead, false) as Polyline;
                if (polyline != null)
                {
                    // Segment i runs from vertex i to vertex i+1, so an open polyline with 4
                    // vertices gives 3 segments. A closed one adds the segment back to vertex 0.
                    int vn = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
                    // For each segment
                    for (int i = 0; i < vn; i++)
                    {
                        Point3d pt = polyline.GetPoint3dAt(i);
                        // Segment types other than line and arc, such as coincident or point
                        // segments, fall to the default case and produce nothing, so fewer than vn
                        // entities can be created.
                        var segType = polyline.GetSegmentType(i);
                        switch (segType)
                        {
                            case SegmentType.Line:
                                // The 2D segment lies in the polyline's own coordinate system, so
                                // its points are lifted with the elevation as Z before any
                                // transform.
                                var lineSeg = polyline.GetLineSegment2dAt(i);
                                var interval = lineSeg.GetInterval();
                                var tLine1 = interval.LowerBound;
                                var tLine2 = interval.UpperBound;
                                var pt1 = lineSeg.EvaluatePoint(tLine1);
                                var pt2 = lineSeg.EvaluatePoint(tLine2);
                                Point3d startPoint1 = new Point3d(pt1.X, pt1.Y, polyline.Elevation);
                                Point3d endPoint1 = new Point3d(pt2.X, pt2.Y, polyline.Elevation);
                                // When the normal is the world Z axis, plane coordinates plus
                                // elevation are already world coordinates, so the Ecs transform is
                                // applied only in the other cases.
                                if (polyline.Normal != Vector3d.ZAxis)
                                {
                                    var ecstToWcsMatrix = polyline.Ecs;
                                    startPoint1 = startPoint1.TransformBy(ecstToWcsMatrix);
                                    endPoint1 = endPoint1.TransformBy(ecstToWcsMatrix);
                                }
                                Line segment = new Line(startPoint1, endPoint1);
                                // ACI colour 2 is yellow; every generated line and arc gets the
                                // same colour.
                                segment.ColorIndex = 2;
                                // Add line entity to current space
                                currentSpaceBtr.AppendEntity(segment);
                                tr.AddNewlyCreatedDBObject(segment, true);
                                break;

                            case SegmentType.Arc:
                                var arcSeg = polyline.GetArcSegment2dAt(i);
                                var arcInterval = arcSeg.GetInterval();
                                var tArc1 = arcInterval.LowerBound;
                                var tArc2 = arcInterval.UpperBound;
                                var pt11 = arcSeg.EvaluatePoint(tArc1);
                                var pt21 = arcSeg.EvaluatePoint(tArc2);
                                Point2d centerPt = arcSeg.Center;
                                // Get math angle
                                double startAngle = new Line2d(centerPt, pt11).Direction.Angle;
                                double endAngle = new Line2d(centerPt, pt21).Direction.Angle;
                                // Create arc entitiy
                                Point3d centerPt3d = new Point3d(centerPt.X, centerPt.Y, polyline.Elevation);
                                // Only the centre is transformed. The radius and angles stay valid
                                // because the Arc is built with the same normal, and so the same
                                // plane, as the polyline.
                                if (polyline.Normal != Vector3d.ZAxis)
                                {
                                    var ecstToWcsMatrix = polyline.Ecs;
                                    centerPt3d = centerPt3d.TransformBy(ecstToWcsMatrix);
                                }
                                // An Arc always sweeps counterclockwise about its normal from
                                // start angle to end angle, so a clockwise segment swaps them. A
                                // clockwise segment running from 90° to 0° becomes an arc from 0°
                                // to 90°, covering the same quarter.
                                if (arcSeg.IsClockWise)
                                {
                                    Arc arcSeg1 = new Arc(centerPt3d, polyline.Normal, arcSeg.Radius, endAngle, startAngle);
                                    arcSeg1.ColorIndex = 2;
                                    // Add arc entity
                                    currentSpaceBtr.AppendEntity(arcSeg1);
                                    tr.AddNewlyCreatedDBObject(arcSeg1, true);
                                }
                                else
                                {
                                    Arc arcSeg1 = new Arc(centerPt3d, polyline.Normal, arcSeg.Radius, startAngle, endAngle);
                                    arcSeg1.ColorIndex = 2;
                                    // Add arc entity
                                    currentSpaceBtr.AppendEntity(arcSeg1);
                                    tr.AddNewlyCreatedDBObject(arcSeg1, true);
                                }
                                break;
                            default:
                                break;
                        }

                    }
                }
                // Save the new objects to the database
                tr.Commit();
            }
        }

        /// <summary>
        /// Uses the same six-step bar as atdelete_orphans, but only the map build, entity
        /// validation and final CAD database save do work; the detect, working model and project
        /// model labels just advance the bar.
        /// </summary>
        [CommandMethod("atvalidate_segments"), LogCommand]
        public void atvalidate_segments()
        {
            if (!EnsureLicensed()) return;
            if (Project.ProjectHelper.LocalProjectFilePath == null) return;

            using (var progressDialog = new JalnenexProgressDialog())
            {
                progressDialog.Show();
                progressDialog.Maximum = 6;

                progressDialog.Line1 = "Build maps";
                var validationTables = LayoutCache.LoadValidationTables(progressDialog);
                progressDialog.Value += 1;

                progressDialog.Line1 = "Update labels";
                LayoutCache.ValidateEntities(validationTables, progressDialog, false);
                progressDialog.Value += 1;

                progressDialog.Line1 = "Detect orphans";
                progressDialog.Value += 1;

                progressDialog.Line1 = "Save working model";
                progressDialog.Value += 1;

                progressDialog.Line1 = "Save project model";
                progressDialog.Value += 1;

                // Checked once, just before the only save, so cancelling earlier still lets
                // validation finish.
                if (!progressDialog.HasUserCancelled)
                {
                    progressDialog.Line1 = "Save project cad database";
                    LayoutCache.SystemDataToCurrentDatabaseWithTransaction(true, null, false, progressDialog, null);
                    progressDialog.Value += 1;
                }
            }

            EventsHelper.RaiseControlUpdateRequiredEvent();
        }

        /// <summary>
        /// Validates entities, rebuilds circuit paths from the entity lines, then saves the working
        /// model, the project model and the CAD database in that order, checking for cancellation
        /// after each of the first two saves.
        /// </summary>
        [CommandMethod("atupdate_all_circuit_paths"), LogCommand]
        public void atupdate_all_circuit_paths()
        {
            if (!EnsureLicensed()) return;
            if (Project.ProjectHelper.LocalProjectFilePath == null) return;

            using (var progressDialog = new JalnenexProgressDialog())
            {
                progressDialog.Show();
                progressDialog.Maximum = 6;

                progressDialog.Line1 = "Build maps";
                var validationTables = LayoutCache.LoadValidationTables(progressDialog);
                progressDialog.Value += 1;

                progressDialog.Line1 = "Update labels";
                LayoutCache.ValidateEntities(validationTables, progressDialog, false);
                progressDialog.Value += 1;

                progressDialog.Line1 = "Update trades with circuit paths";
                // Takes no dialog, so its progress shows only as this one increment.
                LayoutCache.UpdateAllCircuitPathsFromEntityLines();
                progressDialog.Value += 1;

                progressDialog.Line1 = "Save working model";
                LayoutCache.SaveWorkingdbModifiedCADObjects(true, progressDialog, true, false);
                progressDialog.Value += 1;
                // A cancel here returns from inside the using block: the dialog is disposed and
                // the remaining saves are skipped. This command raises no control update event on
                // any path.
                if (progressDialog.HasUserCancelled) return;

                progressDialog.Line1 = "Save project model";
                LayoutCache.SaveProjectModel(progressDialog);
                progressDialog.Value += 1;
                // Same early exit; only the CAD database save is skipped at this point.
                if (progressDialog.HasUserCancelled) return;

                progressDialog.Line1 = "Save project cad database";
                LayoutCache.SystemDataToCurrentDatabaseWithTransaction(true, null, false, progressDialog, null);
                progressDialog.Value += 1;
            }
        }
    }
}
