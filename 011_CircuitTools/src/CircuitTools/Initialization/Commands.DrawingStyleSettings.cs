/*
 * AutoCAD commands on the partial Commands class for assigning and relocating input circuits,
 * restyling device attributes and line weights, and clearing wirefill data. Every command returns
 * early unless EnsureLicensed succeeds. The circuit and wirefill commands also stop when
 * ProjectHelper has no local project file path. The circuit and wirefill commands gather input
 * through a dialog, push changes through LayoutCache.UpdateBlockAttributes inside a
 * JalnenexProgressDialog, and the circuit commands then raise the control-update event. The
 * attribute and lineweight commands hand the work straight to DeviceDataService.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using zalrora.UI;
using zalrora.UI.Events;
using jalnenex.Dialogs;
using CircuitTools.Project;
using CircuitTools.Logging;
using System.Collections.Generic;
using System.Linq;
using CircuitTools.WPF_Controls;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        #region Circuits

        /// <summary>
        /// Runs with the pick set (UsePickSet), lets the user confirm the input circuits of the
        /// selected PS blocks, and then leaves those same blocks selected.
        /// </summary>
        [LogCommand]
        [CommandMethod("atset_device_input_circuits", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void atset_device_input_circuits()
        {
            if (!EnsureLicensed()) return;

            if (ProjectHelper.LocalProjectFilePath == null) return;

            var devices = new List<LayoutCache.BlockInfo>();
            // The list created above is replaced through the out parameter; the flags passed here
            // are not interpreted in this file.
            ProjectScopes.SelectPsBlocks(out devices, null, true, true, false);

            if (!devices.Any())
                return;

            // Keeps one label per distinct block Id, taken from the first entry with that Id. For
            // example, three entries where two share an Id give two labels; different Ids with
            // equal labels still give repeated labels.
            var uniqueInputCircuits = devices
                .GroupBy(item => item.Id)
                .Select(group => group.First().Label)
                .ToList();

            var inputCircuitSelectionWindow = zalrora.UI.RadWindowHelper.CreateInputCircuitSelectionWindow(uniqueInputCircuits, LayoutCache.CurrentId);

            inputCircuitSelectionWindow.ShowDialog();

            // DialogResult is a nullable bool, so a closed or cancelled window (false or null)
            // skips the update and the event.
            if (inputCircuitSelectionWindow.DialogResult == true)
            {
                // Show progress dialog
                using (JalnenexProgressDialog dlg = new JalnenexProgressDialog())
                {
                    dlg.Show();
                    // One progress step, for the single attribute update below.
                    dlg.Maximum = 1;

                    dlg.Line1 = dlg.Line1 = "Updating PS Receiver Blocks.";
                    LayoutCache.UpdateBlockAttributes(null, uniqueInputCircuits, dlg, false, false);
                    dlg.Value += 1;
                }

                EventsHelper.RaiseControlUpdateRequiredEvent();
            }

            // Runs whether or not the dialog was confirmed, so the chosen devices stay as the
            // implied selection for the next command.
            if (devices.Any())
            {
                Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(devices.Select(u => u.Id).ToArray());
            }
        }

        /// <summary>
        /// Shows the relocate window and, on confirmation, updates PS receiver blocks for the
        /// chosen handles and then strobe blocks.
        /// </summary>
        [LogCommand]
        [CommandMethod("atrelocate_circuit", CommandFlags.UsePickSet)]
        public void atrelocate_circuit()
        {
            if (!EnsureLicensed()) return;

            if (ProjectHelper.LocalProjectFilePath == null) return;

            // The value is discarded; only the getter is evaluated, before the relocate window is
            // created.
            _ = LayoutCache.CurrentId;
            var inputCircuitSelectionWindow = zalrora.UI.RadWindowHelper.CreateRelocateCircuitWindow();

            inputCircuitSelectionWindow.ShowDialog();

            if (inputCircuitSelectionWindow.DialogResult == true)
            {
                // If the window content is not a MoveCircuits control, the cast yields null and
                // nothing is updated or raised.
                var circuitSelection = inputCircuitSelectionWindow.Content as MoveCircuits;

                if (circuitSelection != null)
                {
                    using (JalnenexProgressDialog dlg = new JalnenexProgressDialog())
                    {
                        dlg.Show();
                        // Two progress steps: receiver blocks, then strobe blocks.
                        dlg.Maximum = 2;
                        dlg.Line1 = dlg.Line1 = "Updating PS Receiver Blocks.";
                        // Distinct removes repeated handles, so each block is passed once.
                        LayoutCache.UpdateBlockAttributes(null, circuitSelection.HandleList.Distinct().ToList(), dlg, false, false);
                        dlg.Value += 1;

                        // A cancel during the first update skips the strobe pass, but the
                        // control-update event below is still raised.
                        if (!dlg.HasUserCancelled)
                        {
                            dlg.Line1 = dlg.Line1 = "Updating Strobe Blocks.";
                            LayoutCache.UpdateBlockAttributes(false, null, false, dlg, null);
                            dlg.Value += 1;
                        }
                    }

                    EventsHelper.RaiseControlUpdateRequiredEvent();
                }
            }
        }

        #endregion

        #region Attributes
        /// <summary>
        /// Session flag runs the command in the application context rather than a single
        /// document's, as palette display needs no document lock.
        /// </summary>
        [LogCommand]
        [CommandMethod("atshow", CommandFlags.Session)]
        public static void atshow()
        {
            if (!EnsureLicensed()) return;

            // Opens the palette at index 0, or brings it forward if it already exists.
            PalleteHelper.CreateOrShowPalette(0);

        }

        /// <summary>
        /// The attribute and lineweight commands below only check the license, not the project
        /// path, before delegating to DeviceDataService.
        /// </summary>
        [LogCommand]
        [CommandMethod("atset_all_byblock")]
        public static void atset_all_byblock()
        {
            if (!EnsureLicensed()) return;

            DeviceDataService.SetAttToByBlock();

        }

        [LogCommand]
        [CommandMethod("atset_all_bylayer")]
        public static void atset_all_bylayer()
        {
            if (!EnsureLicensed()) return;

            DeviceDataService.SetAttToByLayer();

        }

        [LogCommand]
        [CommandMethod("atset_all_lineweights_byblock")]
        public static void atset_all_lineweights_byblock()
        {
            if (!EnsureLicensed()) return;

            // ByBlock and ByLayer are AutoCAD LineWeight enum values passed through unchanged.
            DeviceDataService.SetLineWeight(LineWeight.ByBlock);

        }

        [LogCommand]
        [CommandMethod("atset_all_lineweights_bylayer")]
        public static void atset_all_lineweights_bylayer()
        {
            if (!EnsureLicensed()) return;

            DeviceDataService.SetLineWeight(LineWeight.ByLayer);

        }

        [LogCommand]
        [CommandMethod("atset_device_attributes_color_white")]
        public static void atset_device_attributes_color_white()
        {
            if (!EnsureLicensed()) return;

            DeviceDataService.SetAllAttsToWhite();

        }

        [LogCommand]
        [CommandMethod("atset_device_attributes_color_bylayer")]
        public static void atset_device_attributes_color_bylayer()
        {
            if (!EnsureLicensed()) return;

            DeviceDataService.SetAttColorToByLayer();

        }

        #endregion

        #region Wirefills
        [LogCommand]
        [CommandMethod("atremove_all_global_widths")]
        public static void atremove_all_global_widths()
        {
            if (!EnsureLicensed()) return;

            DeviceDataService.RemoveGlobalWidths();

        }


        /// <summary>
        /// After confirmation, deletes non-virtual previous-segment rows from the working database,
        /// reports how many segment ids were removed, then refreshes strobe blocks.
        /// </summary>
        [LogCommand]
        [CommandMethod("atdelete_all_wirefill")]
        public static void atdelete_all_wirefill()
        {

            if (!EnsureLicensed()) return;
            if (ProjectHelper.LocalProjectFilePath == null) return;

            // The last argument sets Cancel as the default result, so only an explicit OK deletes
            // anything.
            var result = zalrora.Helpers.WindowHelper.ShowMessageBox(
                TranslationHelper.GetTerm("messageAUCDeleteAllWirefillItems"),
                TranslationHelper.GetTerm("messageAUCAutoCAD"),
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel);

            if (result == MessageBoxResult.OK)
            {
                // Delete non-virtual previous segments
                int deletedCount = 0;
                using (var context = new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                    // Configure timeouts for this operation
                    jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(context, jalnenex.Data.TimeoutType.CircuitOperations);
                    
                    var nonVirtual = SelectionHelpers.SelectAllNonVirtualCircuits(context, null);

                    // With no non-virtual circuits, deletion goes through DatabaseOperationsHelper
                    // and deletedCount stays 0, so no count is printed.
                    if (nonVirtual.Count == 0)
                    {
                        jalnenex.workingdb.DatabaseOperationsHelper.DeleteNonVirtualPreviousSegments(context);
                    }
                    else
                    {
                        // Convert ALL non-virtual circuits to lists for EF Core parameterization
                        var nonVirtualCircuitIdsList = nonVirtual.ToList();
                        // Get device IDs for non-virtual circuits
                        var deviceIds = context.CircuitDevices
                            .AsNoTracking()
                            .Where(cd => nonVirtualCircuitIdsList.Contains(cd.CircuitId))
                            .Select(cd => cd.CircuitDeviceId)
                            .ToHashSet();

                        // Loads every row whose IsVirtual is false or null into memory, projected
                        // to the four columns needed, so the two filters below run client-side.
                        var candidateSegments = context.PreviousSegmentsTables
                            .AsNoTracking()
                            .Where(s => s.IsVirtual == false || s.IsVirtual == null)
                            .Select(s => new { s.Id, s.SegmentId, s.CircuitId, s.CircuitDeviceId })
                            .ToList();

                        // A row is selected when either its CircuitId or its CircuitDeviceId
                        // belongs to the non-virtual set; null ids never match.
                        var deletionGuids = candidateSegments
                            .Where(s =>
                                (s.CircuitId != null && nonVirtualCircuitIdsList.Contains(s.CircuitId.Value)) ||
                                (s.CircuitDeviceId != null && deviceIds.Contains(s.CircuitDeviceId.Value)))
                            .Select(s => s.Id)
                            .ToList();

                        // Count devices with unique SegmentId
                        deletedCount = candidateSegments
                            .Where(s =>
                                (s.CircuitId != null && nonVirtualCircuitIdsList.Contains(s.CircuitId.Value)) ||
                                (s.CircuitDeviceId != null && deviceIds.Contains(s.CircuitDeviceId.Value)))
                            .Select(s => s.SegmentId)
                            .Distinct()
                            .Count();

                        // Delete in batches
                        if (deletionGuids.Count > 0)
                        {
                            // Chunk splits the ids into arrays of at most 1000. For example, 2500
                            // ids give batches of 1000, 1000 and 500, each sent as its own
                            // parameterized delete.
                            var batches = deletionGuids.Chunk(1000);
                            foreach (var batch in batches)
                            {
                                var batchList = batch.ToList();
                                // ExecuteDelete issues the DELETE directly against the database
                                // without loading or tracking entities, so no SaveChanges call
                                // follows.
                                context.PreviousSegmentsTables
                                    .Where(s => batchList.Contains(s.Id))
                                    .ExecuteDelete();
                            }
                        }
                    }
                }

                // The message is written only when at least one segment id was counted and a
                // document is active.
                if (deletedCount > 0)
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                        doc.Editor.WriteMessage($"Deleted {deletedCount} devices.");
                }


                using (JalnenexProgressDialog dlg = new JalnenexProgressDialog())
                {
                    dlg.Show();
                    dlg.Maximum = 1;

                    // A cancel already registered right after Show returns before the strobe
                    // update; no control-update event is raised here in any case.
                    if (dlg.HasUserCancelled) return;

                    dlg.Line1 = dlg.Line1 = "Updating Strobe Blocks.";
                    // The strobe pass receives true as its first argument here, whereas the
                    // relocate command passes false.
                    LayoutCache.UpdateBlockAttributes(true, null, false, dlg, null);
                    dlg.Value += 1;
                }
            }
        }
        #endregion
    }
}
