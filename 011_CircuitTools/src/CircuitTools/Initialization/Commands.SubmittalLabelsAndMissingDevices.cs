/*
 * AutoCAD command handlers for the project's drawing tools: building the submittal book, exporting
 * a FireWorks drawing, duplicating a project drawing, assigning device input circuits, formatting
 * device and wirepath labels, and restoring missing devices. Every command except
 * atduplicate_project_drawing first passes EnsureLicensed and then does nothing unless
 * ProjectHelper.LocalProjectFilePath is set. The heavy work is handed to helpers such as
 * SubmittalBuilder, SegmentPatterns and LayoutCache. The labeling commands show a modal window,
 * apply labels only if it returns true, wrap that work in a one-step progress dialog, and raise a
 * control update event afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Runtime;

using CircuitTools.Data;
using jalnenex.Dialogs;
using CircuitTools.Project;
using CircuitTools.Reports;
using jalnenex.workingdb;
using zalrora.Enums;
using zalrora.UI;
using zalrora.UI.Events;
using zalrora.Helpers;
using jalnenex.projectdb;
using AlriMex.Infrastructure.Database;
using SytaRa.Configuration;
using SytaRa.Logging;
using CircuitTools.Logging;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CircuitTools.Initialization
{
	public partial class Commands
	{
        /// <summary>
        /// With no local project path the command ends silently, with no message to the user.
        /// </summary>
        [CommandMethod("atcreate_submittal")][LogCommand()]
        public void atcreate_submittal()
        {
            // A false result from EnsureLicensed ends the command before any project state is
            // read.
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                SubmittalBuilder.CreateSubmittalBook();
            }
        }

		/// <summary>
		/// UsePickSet keeps the objects the user selected before running the command available to
		/// it.
		/// </summary>
		[CommandMethod("atexport_fireworks_dwg", CommandFlags.UsePickSet)] [LogCommand()]
		public void atexport_fireworks_dwg()
		{
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                // Export failures are logged with code 1110 and echoed to the command line, but
                // they are not rethrown, so the command still ends normally.
                try
                {
                    SegmentPatterns.ExportFireWorksDrawing();
                }
                catch (System.Exception ex)
                {
                    ErrorLogger.LogException(ex, "Commands", "atexport_fireworks_dwg", "Support", 1110);
                    // The null-conditional means no message is written when there is no active
                    // document.
                    AcadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nFAILED: {ex.Message}\n");
                }
            }
		}


        /// <summary>
        /// Session context does not lock the document, so the lock below is taken by hand; this
        /// method awaits nothing itself.
        /// </summary>
        [CommandMethod("atduplicate_project_drawing", CommandFlags.Session)] [LogCommand()]
        public async void atduplicate_project_drawing()
        {
            // The duplication (at_open_drawing) runs until its first await while the document is locked.
            using (AcadApp.DocumentManager.MdiActiveDocument.LockDocument())
            {
                at_open_drawing(null, false);
            }
        }


        [CommandMethod("atset_all_device_input_circuits", CommandFlags.UsePickSet)] [LogCommand()]
        public void atset_all_device_input_circuits()
        {
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                // The drawing id is read once, so the query and the window both use the same
                // drawing.
                var drawingId = LayoutCache.CurrentId;

                // Change tracking stays off for the whole context, and the context is disposed
                // when the command ends, including on the early return.
                using (var context = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    // Disable auto-detect for better performance
                    context.ChangeTracker.AutoDetectChangesEnabled = false;

                    // Collects the handle of every EntitiesTables row for this drawing, with no
                    // other filter; an empty list ends the command without showing any window.
                    var missingEntities = context.EntitiesTables
                                                .Where(et => et.DrawingId == drawingId)
                                                .Select(et => et.EntityHandle)
                                                .ToList();
                    if (missingEntities.Any())
                    {
                        var dialog = zalrora.UI.RadWindowHelper.CreateInputCircuitSelectionWindow(missingEntities, drawingId);
                        dialog.ShowDialog();
                        // DialogResult is nullable, so closing or cancelling the window (false or
                        // null) skips all updates.
                        if (dialog.DialogResult == true)
                        {
                            // If the window content is not an InputCircuitSelection, this yields
                            // null and cache invalidation is skipped, but the labels are still
                            // applied.
                            var affectedDevices = (dialog.Content as InputCircuitSelection)?.AffectedDevices;
                            if (affectedDevices != null && affectedDevices.Any())
                            {
                                CacheInvalidationHelper.InvalidateCacheAfterDeviceTypeUpdate(context, affectedDevices);
                            }

                            // Maximum 1 paired with the single increment below gives a one-step
                            // progress bar.
                            using (var progressDialog = new JalnenexProgressDialog())
                            {
                                progressDialog.Show();
                                progressDialog.Maximum = 1;
                                progressDialog.Line1 = LocalizationHelper.GetString("StringAssigningInputCircuits");
                                // Labels are re-applied for every handle from the query, not only
                                // for the affected devices.
                                LayoutCache.ApplyDeviceLabels(null, missingEntities, progressDialog, false);
                                progressDialog.Value = progressDialog.Value + 1;
                            }
                            // The event is raised after the progress dialog has been disposed.
                            EventsHelper.RaiseControlUpdateRequiredEvent();
                        }

                    }
                    else
                    {
                        return; // nothing to do; no UI needed
                    }
                }
            }
        }

        [CommandMethod("atformat_device_labels", CommandFlags.UsePickSet | CommandFlags.Redraw)] [LogCommand()]
        public void atformat_device_labels()
        {
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                // The returned value is discarded.
                doc.GetDrawingId();

                List<LayoutCache.BlockInfo> allDevices = new();
                // SelectObjectsAsync fills the out list and replaces the empty list created above;
                // no selection ends the command.
                ProjectScopes.SelectObjectsAsync(out allDevices, null, promptSelection: true, filterByDwgPanel: true, allowFiltering: false);

                if (!allDevices.Any())
                    return;

                // One entry per distinct ColumnStackId, not per device; for example, three devices
                // with stack ids 5, 5 and 7 give ["5", "7"].
                List<string> handles = allDevices
                          .GroupBy(d => d.ColumnStackId)
                          .Select(g => g.Key.ToString())
                          .ToList();

                if (!allDevices.Any())
                {
                    WindowHelper.ShowMessageBox(LocalizationHelper.GetString("StringSelectedDevicesNotFound"), LocalizationHelper.GetString("StringInformation"), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                }
                else
                {
                    RadWindow window = RadWindowHelper.CreateFormatDeviceLabelsWindow(handles, LayoutCache.CurrentId);
                    window.ShowDialog();
                    bool result = window.DialogResult == true;
                    // Falls back to false when the window content is not a FormatDeviceLabels.
                    bool globalOptionChanged = (window.Content as FormatDeviceLabels)?.GlobalOptionChanged ?? false;

                    if (result)
                    {
                        using (var progressDialog = new JalnenexProgressDialog())
                        {
                            progressDialog.Show();
                            progressDialog.Maximum = 1;
                            progressDialog.Line1 = LocalizationHelper.GetString("StringLabelling");
                            progressDialog.Line2 = string.Empty;
                            // A changed global option calls the overload that takes no handle
                            // list, so the current selection does not limit which labels are
                            // applied.
                            if (globalOptionChanged)
                            {
                                LayoutCache.ApplyDeviceLabels(false, progressDialog, true);
                            }
                            else
                            {
                                LayoutCache.ApplyDeviceLabels(null, handles, progressDialog, true);
                            }
                            // Single step, matching Maximum 1.
                            progressDialog.Value = progressDialog.Value + 1;
                        }

                        // Emit event so the projects control tree can update 
                        EventsHelper.RaiseControlUpdateRequiredEvent();
                    }

                    // restore the selection set
                    if (allDevices.Any())
                    {
                        // Runs whether or not the window was accepted, putting the originally
                        // selected device blocks back into the pickfirst set.
                        AcadApp.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(allDevices.Select(d => d.ObjectId).ToArray());
                    }
                }
            }
        }


        [CommandMethod("atformat_wirepath_labels", CommandFlags.UsePickSet)] [LogCommand()]
		public void atformat_wirepath_labels()
		{
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                // ShowDialog returns a nullable bool, so only an explicit true continues.
                if (RadWindowHelper.CreateFormatWirepathLabelsWindow(LayoutCache.CurrentId).ShowDialog() == true)
                {
                    using (var progressDialog = new JalnenexProgressDialog())
                    {
                        progressDialog.Show();
                        progressDialog.Maximum = 1;
                        // Returning here still disposes the progress dialog through the using
                        // block.
                        if (progressDialog.HasUserCancelled)
                            return;

                        progressDialog.Line1 = progressDialog.Line1  = LocalizationHelper.GetString("StringProcessing");
                        // Wirepath labels are applied before the cable-length step below, which
                        // depends on the labels as they are displayed.
                        LayoutCache.ApplyWirepathLabels(true, null, false, progressDialog);
                        progressDialog.Value = progressDialog.Value + 1;

                        // Line1 is updated after the label step finishes, just before the round-up
                        // lengths are reset.
                        progressDialog.Line1 = LocalizationHelper.GetString("StringCalculatingCableLengths");

                        ReportPlaceholder.resetRoundUpLengthPaths();  // to sync round-up values with displayed values, must reset the saved round-up values, since some might have been eliminated (assigned to <<PS>> instead of a label).

                    }
                }
            }
		}

        /// <summary>
        /// Session context lets the import run outside a single document's command context.
        /// </summary>
        [CommandMethod("atrestore_missing_devices", CommandFlags.Session | CommandFlags.UsePickSet)] [LogCommand()]
        public void atrestore_missing_devices()
        {
            if (!EnsureLicensed())
                return;

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                // Passes null to ImportDeviceBlocks; the license and project-path checks above
                // have already passed at this point.
                ImportDeviceBlocks(null);
            }
        }
	}
}
