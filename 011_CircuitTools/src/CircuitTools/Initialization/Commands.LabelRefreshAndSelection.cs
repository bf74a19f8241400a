/*
 * AutoCAD commands that refresh device and segment labels, select drawing entities by keyword,
 * move selected circuits' entities onto a layer, build a riser from a selection, and reset layout
 * line-type and annotation scale variables. Most commands first check the license and a local
 * project path and return quietly if either fails. The label commands run fixed stages under a
 * progress dialog, check HasUserCancelled between stages so a cancel skips the later ones, and
 * then raise the control-update event. RefreshLabels holds the shared refresh logic and reports to
 * internal callers whether the user finished it.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using CircuitTools.Logging;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using jalnenex.projectdb;
using jalnenex.SQL;
using zalrora.UI.Events;
using Dialogs = jalnenex.Dialogs;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using DocumentLock = Autodesk.AutoCAD.ApplicationServices.DocumentLock;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Opens the Manage Addresses dialog to manually assign custom addresses
        /// to devices in the current circuit.  After the dialog closes, refreshes
        /// the device labels so the chosen addresses take effect immediately.
        /// </summary>
        [CommandMethod("atmanage_locked_circuit_addresses", CommandFlags.Session)]
        [LogCommand]
        public void atmanage_locked_circuit_addresses()
        {
            // An empty Guid means no circuit is current, so the command ends without opening the
            // dialog.
            var circuitId = zalrora.Runtime.StaticRuntimeVars.CurrentCircuitId;
            if (circuitId == Guid.Empty) return;

            // If the dialog returns false, no labels are refreshed and no update event is raised.
            if (!zalrora.UI.ManageAddressesDialog.ShowFor(circuitId))
                return;

            using (var progressDialog = new Dialogs.JalnenexProgressDialog())
            {
                progressDialog.Show();
                // One step in total, matching the single Value increment below.
                progressDialog.Maximum = 1;

                progressDialog.Line1 = "Refreshing Device Labels";
                // Only the current circuit is refreshed, passed as a one-element list.
                LayoutCache.RefreshLabelCommandsShared(new List<Guid> { circuitId }, null, progressDialog);
                progressDialog.Value += 1; // 1 of 1
            }

            // Raised after the progress dialog is disposed, so listening panels reload with the
            // new addresses.
            EventsHelper.RaiseControlUpdateRequiredEvent();
        }

        [CommandMethod("atrefresh_block_images", CommandFlags.Session)]
        [LogCommand]
        public void atrefresh_block_images()
        {
            // Same gate as the other commands: no license or no local project file means nothing
            // happens.
            if (EnsureLicensed() == false) return;
            if (Project.ProjectHelper.LocalProjectFilePath == null)
                return;

            DeviceDataService.RefreshBlockImages();
        }

        /// <summary>
        /// Prompts for keywords and selects the drawing entities of every device
        /// in the current drawing that matches one of them.
        /// </summary>
        [CommandMethod("atselect_by_keyword", CommandFlags.Session | CommandFlags.Redraw)]
        [LogCommand]
        public void atselect_by_keyword()
        {
            if (EnsureLicensed() == false) return;
            if (Project.ProjectHelper.LocalProjectFilePath == null)
                return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor editor = doc.Editor;
            // The drawing id limits the entity rows loaded below to the current drawing.
            Guid drawingId = LayoutCache.CurrentId;

            try
            {
                // Each run opens its own working-database context, disposed when the using block
                // ends.
                using (var ctx = new jalnenex.workingdb.WorkingDbModel(
                    jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                    var codeInfo = new CodeInfo();
                    // Uses the large-transaction timeout because whole tables are loaded in one
                    // go.
                    jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(ctx, jalnenex.Data.TimeoutType.LargeTransaction);

                    // Loads only this drawing's entity rows whose erased and missing flags are
                    // false or null; with these rows tracked, each device's EntitiesTables
                    // navigation can be filled from them.
                    ctx.EntitiesTables
                        .Where(e => e.DrawingId == drawingId
                            && (e.IsErased == false || e.IsErased == null)
                            && (e.IsMissing == false || e.IsMissing == null))
                        .Load();
                    // All devices and custom properties are loaded, not only this drawing's, so
                    // keywords are tested against every device in the working database.
                    ctx.DeviceTables.Load();
                    ctx.CustomPropertiesTables.Load();

                    // If the registered provider is not a ProjectCache, the as-cast yields null
                    // and PropertiesGenerator stays null.
                    var cache = SytaRa.DependencyInjection.ServiceLocator.GetService<
                        AlriMex.EntityCache.Core.ICacheProvider>() as AlriMex.EntityCache.Core.ProjectCache;
                    codeInfo.PropertiesGenerator = cache != null
                        ? new AlriMex.EntityCache.LabelGenerators.CustomPropertiesGenerator(cache, null)
                        : null;
                    // Each device's label is computed once here and keyed by DeviceId; a duplicate
                    // DeviceId would make ToDictionary throw, which the outer catch writes to the
                    // command line.
                    codeInfo.LabelCache = ctx.DeviceTables.Local.ToDictionary(d => d.DeviceId, d => codeInfo.GetLabel(d));

                    var devices = ctx.DeviceTables.Local.ToObservableCollection();
                    ctx.EntitiesTables.Local.ToObservableCollection();

                    // AllowSpaces lets a keyword contain spaces; without it the space bar would
                    // end the prompt.
                    var options = new PromptStringOptions("\nEnter keywords: ") { AllowSpaces = true };
                    PromptResult result = editor.GetString(options);
                    // On cancel or any other status the command ends with the selection unchanged.
                    if (result.Status == PromptStatus.OK)
                    {
                        string keywords = result.StringResult;
                        // The transaction is not in a using block, so each path below must commit
                        // or abort it.
                        Transaction transaction = doc.TransactionManager.StartTransaction();
                        try
                        {
                            var matchedDevices = new List<jalnenex.workingdb.DeviceTable>();
                            var objectIds = new List<ObjectId>();

                            // Keywords are split on commas with empty entries kept and no
                            // trimming, so "pump, valve" yields "pump" and " valve" with its
                            // leading space.
                            foreach (string keyword in keywords.Split(Convert.ToChar(","), StringSplitOptions.None))
                            {
                                var scope = new CodeScope();
                                scope.Code = codeInfo;
                                // Lower-cased with the current culture before the match predicates
                                // use it.
                                scope.Text = keyword.ToLower();

                                // A device matches the keyword if any of these four predicates
                                // accepts it; the results of all four are merged.
                                var predicates = new Func<jalnenex.workingdb.DeviceTable, bool>[]
                                {
                                    scope.MatchesFirst,
                                    scope.MatchesSecond,
                                    scope.MatchesThird,
                                    scope.MatchesFourth
                                };

                                foreach (var predicate in predicates)
                                {
                                    foreach (var device in devices.Where(predicate))
                                    {
                                        // The Contains check keeps each device once, in the order
                                        // it first matched, even when several keywords or
                                        // predicates match it.
                                        if (!matchedDevices.Contains(device))
                                            matchedDevices.Add(device);
                                    }
                                }
                            }

                            // Walks the entity rows of the matched devices only.
                            foreach (var entity in matchedDevices.SelectMany(d => d.EntitiesTables))
                            {
                                // Handles are stored as hex text, so "2A3" parses to 675; a
                                // malformed handle throws, and the catch below aborts and selects
                                // nothing.
                                var handle = new Handle(long.Parse(entity.EntityHandle, NumberStyles.HexNumber));
                                // Handles that no longer resolve in this database are skipped, and
                                // duplicate ObjectIds are added once.
                                if (db.TryGetObjectId(handle, out ObjectId objectId) && !objectIds.Contains(objectId))
                                    objectIds.Add(objectId);
                            }

                            // Clears the current pickfirst set before applying the new one.
                            doc.Editor.SetImpliedSelection(new ObjectId[0]);
                            doc.Editor.SetImpliedSelection(objectIds.ToArray());
                            // No objects were opened, so the commit only closes the transaction.
                            transaction.Commit();
                        }
                        catch (System.Exception ex)
                        {
                            // The exception message goes to the command line and the transaction
                            // is aborted.
                            editor.WriteMessage(ex.Message);
                            transaction.Abort();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Catches failures in creating the context, loading rows or building labels.
                editor.WriteMessage(ex.Message);
            }
        }

        /// <summary>
        /// Assigns all entities of the circuits picked in the drawing to a layer inside one
        /// transaction.
        /// </summary>
        public void athatch_selection()
        {
            if (EnsureLicensed() == false) return;
            if (Project.ProjectHelper.LocalProjectFilePath == null)
                return;

            List<LayoutCache.BlockInfo> selectedCircuits = new List<LayoutCache.BlockInfo>();
            // Fills selectedCircuits from the current selection; with none selected, the drawing
            // is left untouched.
            ProjectScopes.GetSelectedCircuitsRefreshLabels(out selectedCircuits, null, true, true, true);
            if (selectedCircuits.Count > 0)
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;

                // The document is locked because the layer assignment writes to the drawing
                // database.
                using (var docLock = doc.LockDocument())
                {
                    Database db = doc.Database;
                    using (Transaction transaction = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            // The circuits are passed by their DbCircuitObjectId values, and db is
                            // passed by reference.
                            LayoutDefaults.AssignCircuitEntitiesToLayer(transaction, ref db, selectedCircuits.Select(c => c.DbCircuitObjectId).ToList());

                            transaction.Commit();
                        }
                        catch (System.Exception)
                        {
                            // Any failure aborts all layer changes without a message to the user.
                            transaction.Abort();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Cleans up orphaned DB_* database engines that are no longer referenced
        /// by any project.
        /// </summary>
        [CommandMethod("atcleanup_repositories", CommandFlags.Session)]
        [LogCommand]
        public void atcleanup_repositories()
        {
            // The current data-recovery mode is passed on to the cleanup.
            DataSourceHelper.CleanupOrphanedDbEngines(Initialization.GetDataRecoveryMode());
        }

        [CommandMethod("atriser_selection", CommandFlags.Session | CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [LogCommand]
        public void atriser_selection()
        {
            if (EnsureLicensed() == false) return;
            if (Project.ProjectHelper.LocalProjectFilePath == null)
                return;

            try
            {
                // Throws when the needed database engines are missing; the catch below shows that
                // in a message box.
                RiserReportHelpers.ThrowIfDbEnginesAreMissing();

                var radWindow = zalrora.UI.RadWindowHelper.CreateRiserBySelectionOptionsWindow();

                radWindow.ShowDialog();

                // DialogResult is a nullable bool, so closing the window or cancelling it both
                // skip the riser.
                if (radWindow.DialogResult == true)
                {
                    List<LayoutCache.BlockInfo> selectedCircuits = new List<LayoutCache.BlockInfo>();
                    // The circuits are collected only after the options window is confirmed.
                    ProjectScopes.GetSelectedCircuitsRefreshLabels(out selectedCircuits, null, true, true, true);

                    var option = radWindow.Content as zalrora.UI.RiserOptions;

                    if (selectedCircuits.Count > 0)
                    {
                        // Grouping by DbCircuitObjectId merges blocks that belong to one circuit,
                        // so two blocks of the same circuit give one entry keyed by the id's
                        // string form, compared ignoring case.
                        var proforma_circuits = selectedCircuits
                            .GroupBy(c => c.DbCircuitObjectId)
                            .ToDictionary(
                                g => g.Key.ToString(),
                                g => g.Key,
                                StringComparer.OrdinalIgnoreCase
                            );
                        ProjectCacheLookups.CreateRiser(proforma_circuits, option.SelectedCircuits);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The full exception text, stack trace included, is shown to the user.
                zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
            }
        }

        [CommandMethod("atset_psltscale")]
        [LogCommand]
        public void atset_psltscale()
        {
            if (EnsureLicensed() == false) return;
            // Unlike the other commands, this one needs no local project file, only a license.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (DocumentLock docLock = doc.LockDocument())
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                try
                {
                    DBDictionary layoutDict = (DBDictionary)transaction.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    // The current layout is recorded so it can be made current again after the
                    // loop.
                    ObjectId currentLayoutId = LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout);
                    // Each entry of the layout dictionary is visited once, model space included.
                    foreach (DBDictionaryEntry entry in layoutDict)
                    {
                        // Each paper-space layout is made current before PSLTSCALE is set, so the
                        // value applies while that layout is active.
                        if (entry.Key != "Model") //don't change model space, just paper spaces
                        {
                            Layout layout = (Layout)transaction.GetObject(entry.Value, OpenMode.ForRead);
                            //switch the current layout to the found one
                            LayoutManager.Current.SetCurrentLayoutId(layout.Id);
                            //set the PSLTSCALE
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("PSLTSCALE", 0);
                            // Regenerates the display so the line-type scaling is redrawn for the
                            // layout just changed.
                            doc.Editor.Regen();
                        }
                        else
                        {
                            // The model layout is made current before the annotation scale is
                            // attempted.
                            Layout layout = (Layout)transaction.GetObject(entry.Value, OpenMode.ForRead);
                            //switch the current layout to the found one
                            LayoutManager.Current.SetCurrentLayoutId(layout.Id);
                            //set the annotation scale value
                            try
                            {
                                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CANNOSCALEVALUE", 0);
                            }
                            catch (System.Exception)
                            {
                                // CANNOSCALEVALUE is read-only; the remaining layouts are still processed.
                            }
                            doc.Editor.Regen();
                        }
                    }
                    //switch the current layout to the originally one
                    LayoutManager.Current.SetCurrentLayoutId(currentLayoutId);
                    transaction.Commit();
                }
                catch (System.Exception ex)
                {
                    // Errors are only logged, and the layout switch back above is skipped, so the
                    // drawing can be left on a different layout.
                    SytaRa.Logging.ErrorLogger.LogException(ex, nameof(CircuitTools));
                }
            }
        }

        /// <summary>
        /// Refreshes device and segment labels.
        /// </summary>
        [CommandMethod("atrefresh_labels")]
        [LogCommand]
        public void atrefresh_labels()
        {
            RefreshLabels();
        }

        /// <summary>
        /// Refreshes device and segment labels.
        /// Returns true if the user completed, false if they cancelled.
        /// Exposed so callers (e.g. save handlers) can check for cancellation.
        /// </summary>
        internal bool RefreshLabels()
        {
            // Stays false unless all three stages run without the user cancelling.
            bool success = false;
            if (EnsureLicensed() == false) return false;
            if (Project.ProjectHelper.LocalProjectFilePath == null)
                return false;

            using (var progressDialog = new Dialogs.JalnenexProgressDialog())
            {
                progressDialog.Show();
                // Three stages: cache roll, device labels, segment labels.
                progressDialog.Maximum = 3;

                // 1. Full cache invalidation -- all entries + all secondary indexes.
                //    Ensures Calculate* functions see fresh data (preSwitchProp, wire connections,
                //    ConnectedToId, etc.) and don't serve stale cached device state
                progressDialog.Line1 = "Rolling Cache";
                // Tells the device-label refresh whether the cache was actually cleared, so it can
                // act on that.
                bool cacheRolled = false;
                try
                {
                    // Only a ProjectCache instance is invalidated; any other provider type skips
                    // this block.
                    if (SytaRa.DependencyInjection.ServiceLocator.GetService<
                            AlriMex.EntityCache.Core.ICacheProvider>() is AlriMex.EntityCache.Core.ProjectCache _rcache)
                    {
                        // Clears every label, calculation and sequencing cache, then the secondary
                        // indexes last, so the next lookups rebuild from the working data.
                        _rcache.DeviceLabels.InvalidateAll();
                        _rcache.DeviceLabels.InvalidatePropertyIndexes();
                        _rcache.DeviceAddressLabels.InvalidateAll();
                        _rcache.DeviceAddressLabels.InvalidateIndex();
                        _rcache.SegmentLabels.InvalidateAll();
                        _rcache.WirePathLabels.InvalidateAll();
                        _rcache.WireFillCalc.InvalidateAll();
                        _rcache.ConduitIdGen.InvalidateAll();
                        _rcache.CircuitDeviceData.InvalidateAll();
                        _rcache.CircuitSummary.InvalidateAll();
                        _rcache.AddressSequencer.InvalidateAllAddresses();
                        _rcache.InvalidateSecondaryIndexes();
                        cacheRolled = true;
                    }
                    else
                    {
                        // The refresh still runs with cacheRolled left false.
                        Serilog.Log.Warning("atrefresh_labels: ICacheProvider is {Type}; cache not rolled. " +
                            "If this is unexpected, check the cache provider registration.");
                    }
                }
                catch (System.Exception ex)
                {
                    // An invalidation failure is logged only; the label stages still run, with
                    // cacheRolled false.
                    Serilog.Log.Warning(ex, "Cache invalidation failed before label refresh");
                }
                // The step counts even if invalidation failed.
                progressDialog.Value += 1; // 1 of 3

                if (!progressDialog.HasUserCancelled)
                {
                    // 2. Device labels
                    progressDialog.Line1 = "Updating Device Labels";
                    // Device labels are refreshed with the cacheRolled result and false as the
                    // last argument, where the full command passes true.
                    LayoutCache.RefreshLabelsTask(true, progressDialog, cacheRolled, false);
                    progressDialog.Value += 1; // 2 of 3

                    if (!progressDialog.HasUserCancelled)
                    {
                        // 3. Segment labels
                        progressDialog.Line1 = "Updating Segment Labels";
                        // The five-argument overload refreshes segment labels and is handed the
                        // same progress dialog.
                        LayoutCache.RefreshLabelsTask(
                            true, null, true, progressDialog, null);
                        progressDialog.Value += 1; // 3 of 3

                        // A cancel during the segment stage still reports false.
                        success = progressDialog.HasUserCancelled == false;
                    }
                }
            }

            // Raised after cancels too, but not after the early license or project returns.
            EventsHelper.RaiseControlUpdateRequiredEvent();
            return success;
        }

        /// <summary>
        /// Debug command: TLB reset then full label refresh.
        /// </summary>
        [CommandMethod("atrefresh_labels_full")]
        [LogCommand]
        public void atrefresh_labels_full()
        {
            // The start is logged before the license and project checks, so a log can show a start
            // with no matching end.
            CaseInsensitiveFlags.LogStart("atrefresh_labels_full started.");

            if (EnsureLicensed() == false) return;
            if (Project.ProjectHelper.LocalProjectFilePath == null) return;

            using (var progressDialog = new Dialogs.JalnenexProgressDialog())
            {
                progressDialog.Show();
                progressDialog.Maximum = 3;

                // 1. TLB reset + cache invalidation -> then full refresh with fresh cache
                progressDialog.Line1 = "Resetting TLB and Cache";
                // Unlike RefreshLabels, a failed reset here stops the command instead of
                // continuing.
                try
                {
                    using (var ctx = new jalnenex.workingdb.WorkingDbModel(
                        jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                    {
                        // The existing comment marks this as maintenance, hence the long timeout.
                        jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(ctx, jalnenex.Data.TimeoutType.LargeTransaction); // maintenance operation
                        // Uses the working-database context to reset cache state before any labels
                        // are rebuilt.
                        CircuitTools.Data.CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(ctx);
                    }
                }
                catch (System.Exception ex)
                {
                    Serilog.Log.Error(ex, "atrefresh_labels_full: TLB/cache reset failed");
                    // The progress dialog is closed first so it does not stay over the error
                    // message box.
                    progressDialog.Close();
                    zalrora.Helpers.WindowHelper.ShowMessageBox(
                        "TLB reset failed — cannot refresh safely. Please back up your working " +
                        "file and contact support via Settings > Support Bundle or " +
                        "support@vendor.example.",
                        "TLB Reset Failed",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    // Returning here skips both the label stages and the control-update event.
                    return;
                }
                progressDialog.Value += 1; // 1 of 3

                if (!progressDialog.HasUserCancelled)
                {
                    // 2. Device labels — full rebuild, cache already reset
                    progressDialog.Line1 = "Updating Device Labels";
                    // Passes true for cache rolled because the reset above succeeded, and true as
                    // the last argument for a full rebuild.
                    LayoutCache.RefreshLabelsTask(true, progressDialog, true, true);
                    progressDialog.Value += 1; // 2 of 3

                    if (!progressDialog.HasUserCancelled)
                    {
                        // 3. Segment labels
                        progressDialog.Line1 = "Updating Segment Labels";
                        LayoutCache.RefreshLabelsTask(
                            true, null, true, progressDialog, null);
                        progressDialog.Value += 1; // 3 of 3

                        // The completion entry is logged only when no stage was cancelled.
                        if (!progressDialog.HasUserCancelled)
                            CaseInsensitiveFlags.LogEnd("atrefresh_labels_full completed successfully.");
                    }
                }
            }

            // Raised whether or not the user cancelled, once the dialog is disposed.
            EventsHelper.RaiseControlUpdateRequiredEvent();
        }
    }
}
