/*
 * Provides two AutoCAD commands that act on the circuit path segments of the current drawing, and
 * each runs only after a licence check and with a local project loaded. The delete command builds
 * a set of segment ids from the group index and the consumed-segment lookup. It erases this
 * drawing's segment and label entities whose segment ids fall outside that set in one transaction,
 * then removes table rows for the set through a second working-database context and invalidates
 * caches. The filter command maps selected entities to segment rows and opens a modal filter
 * window for them. If that window is accepted, it refreshes all circuit paths and raises a control
 * update event.
 */
using CircuitTools.Data;
using CircuitTools.Logging;
using CircuitTools.Project;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.UI.Events;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SytaRa.Logging;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using _ProjectConsts = BelveTix.Consts.ProjectConsts;
using acor = Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ApartmentState = System.Threading.ApartmentState;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using Exception = System.Exception;
using Math = System.Math;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using jalnenex.Data;


namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Command: Remove all segments
        /// </summary>
        [CommandMethod("atdelete_all_segments", CommandFlags.Session)]
        [LogCommand]
        public static void atdelete_all_segments()
        {
            // If the licence check fails or no local project path is set, the command ends
            // silently.
            if (EnsureLicensed() && ProjectHelper.LocalProjectFilePath != null)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null)
                {
                    // Cancel is passed as the default result, so only an explicit OK continues.
                    MessageBoxResult result = WindowHelper.ShowMessageBox(BelveTix.Consts.ProjectConsts.MsgBoxCaptionWarning, BelveTix.Consts.ProjectConsts.MessageRemoveAllSegments, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, MessageBoxResult.Cancel);
                    if (result == MessageBoxResult.OK)
                    {
                        // This id scopes every query and the final table deletion to the current
                        // layout.
                        Guid drawingId = LayoutCache.CurrentId;
                        int deletedCount = 0;
                        int deletedLabelCount = 0;
                        HashSet<Guid> consumedSegmentIds = new HashSet<Guid>();
                        HashSet<Guid> groupSegmentIds = EntityIndex.GetGroupElementIds(drawingId);
                        // A null group index ends the command with no message, before the document
                        // is locked.
                        if (groupSegmentIds == null)
                            return;
                        HashSet<Guid> segmentIdsToProcess = new HashSet<Guid>(groupSegmentIds);

                        // The command is registered with CommandFlags.Session, so it runs in
                        // application context and must lock the document itself before it writes
                        // entities.
                        using (DocumentLock docLock = document.LockDocument())
                        {
                            Database db = document.Database;
                            using (var dbHelper = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                            {
                                DatabaseTimeoutConfig.SetContextTimeout(dbHelper, TimeoutType.BulkOperation);
                                // Only Item1 of the returned tuple, the consumed segment ids, is
                                // kept. It is merged into the process set so that the later table
                                // deletion covers group and consumed ids alike.
                                consumedSegmentIds = SelectionHelpers.FindConsumedSegmentsAndItsCount(dbHelper, drawingId, SelectionHelpers.GetSegmentIds(dbHelper, null)).Item1;
                                segmentIdsToProcess.UnionWith(consumedSegmentIds);
                                List<Guid> segmentIdsList = segmentIdsToProcess.ToList();
                                // Picks handles of this drawing's segment rows whose SegmentId is
                                // not in the process set. The label query below follows the same
                                // rule and also skips rows with no SegmentId.
                                var segmentEntityHandles = dbHelper.SegmentTables.Where(s => s.DrawingId == drawingId && !segmentIdsList.Contains(s.SegmentId)).Select(s => s.EntityHandle).ToList();
                                var labelEntityHandles = dbHelper.LabelTables.Where(l => l.DrawingId == drawingId && l.SegmentId != null && !segmentIdsList.Contains(l.SegmentId.Value)).Select(l => l.EntityHandle).ToList();
                                // A transaction is started only when at least one handle was
                                // found.
                                if (segmentEntityHandles.Any() || labelEntityHandles.Any())
                                {
                                    using (Transaction transaction = db.TransactionManager.StartTransaction())
                                    {
                                        try
                                        {
                                            foreach (string handleString in segmentEntityHandles)
                                            {
                                                try
                                                {
                                                    // Handles are stored as hexadecimal strings, for
                                                    // example "1A3F" becomes 6719. A malformed string
                                                    // throws, the inner catch logs it, and the loop
                                                    // moves on to the next handle.
                                                    Handle handle = new Handle(Convert.ToInt64(handleString, 16));
                                                    ObjectId objectId;
                                                    if (db.TryGetObjectId(handle, out objectId) && !objectId.IsNull)
                                                    {
                                                        // The two true arguments also open erased entities
                                                        // and entities on locked layers, so the IsErased
                                                        // check below is what keeps an entity from being
                                                        // erased and counted twice.
                                                        Entity entity = transaction.GetObject(objectId, OpenMode.ForWrite, true, true) as Entity;
                                                        if (entity != null && !entity.IsErased)
                                                        {
                                                            entity.Erase(true);
                                                            // The counter counts only entities actually erased,
                                                            // not handles read from the table.
                                                            deletedCount++;
                                                        }
                                                    }
                                                }
                                                catch (Exception exception)
                                                {
                                                    ErrorLogger.LogException(exception);
                                                }
                                            }
                                            // Label entities get the same per-handle handling,
                                            // counted separately for the final message.
                                            foreach (string handleString in labelEntityHandles)
                                            {
                                                try
                                                {
                                                    Handle handle = new Handle(Convert.ToInt64(handleString, 16));
                                                    ObjectId objectId;
                                                    if (db.TryGetObjectId(handle, out objectId) && !objectId.IsNull)
                                                    {
                                                        Entity entity = transaction.GetObject(objectId, OpenMode.ForWrite, true, true) as Entity;
                                                        if (entity != null && !entity.IsErased)
                                                        {
                                                            entity.Erase(true);
                                                            deletedLabelCount++;
                                                        }
                                                    }
                                                }
                                                catch (Exception exception)
                                                {
                                                    ErrorLogger.LogException(exception);
                                                }
                                            }
                                            // Commit happens only after both loops. An exception
                                            // that escapes the per-item handling aborts every
                                            // erase in this transaction, but the counters keep
                                            // their values.
                                            transaction.Commit();
                                        }
                                        catch (Exception exception)
                                        {
                                            ErrorLogger.LogException(exception);
                                            transaction.Abort();
                                        }
                                    }
                                }
                            }
                            // A fresh context is opened after the first one is disposed, still
                            // under the document lock. Rows for every id in the process set are
                            // deleted there, and caches are then invalidated so later reads see
                            // the change.
                            using (var dbHelper = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                            {
                                DatabaseTimeoutConfig.SetContextTimeout(dbHelper, TimeoutType.BulkOperation);
                                SelectionHelpers.DeleteSegmentsFromTableAddConsumedToList(dbHelper, drawingId, segmentIdsToProcess);
                                CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(dbHelper);
                            }
                        }
                        Editor editor = document.Editor;
                        // The messages are written after the lock is released, and they report the
                        // counters even if the transaction was aborted.
                        editor.WriteMessage($"Successfully deleted {deletedCount} segments and {deletedLabelCount} labels from the drawing.");
                        if (consumedSegmentIds.Count > 0)
                        {
                            editor.WriteMessage($"Also processed {consumedSegmentIds.Count} consumed segments.");
                        }
                        // Counts group ids that are not among the consumed ids. For example, group
                        // ids {A,B,C} with consumed {B} give 2.
                        int deletedFromDb = groupSegmentIds.Count(id => !consumedSegmentIds.Contains(id));
                        if (deletedFromDb > 0)
                        {
                            editor.WriteMessage($"Additionally deleted {deletedFromDb} segment(s) that were not found in the drawing.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Command: Set button filters
        /// </summary>
        [CommandMethod("atset_circuit_type_filters", CommandFlags.Session | CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [LogCommand]
        public void atset_circuit_type_filters()
        {
            if (EnsureLicensed() && ProjectHelper.LocalProjectFilePath != null)
            {
                // Keys of the output dictionary are compared with EntityHandle below, and its
                // values are passed to SetImpliedSelection. So the keys act as handle strings and
                // the values as object ids, whatever the variable name says.
                ProjectScopes.GetSelectedSegmentIdsFromAutocadDrawing(false, out var segmentIdToEntityIdDict, null, true, false, false);
                if (!segmentIdToEntityIdDict.Any())
                {
                    WindowHelper.ShowMessageBox("Please select at least one element.", "Set button filters", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                    return;
                }
                List<SegmentTable> segments = new List<SegmentTable>();
                using (var dbHelper = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(dbHelper, TimeoutType.BulkOperation);
                    List<string> entityHandlesList = segmentIdToEntityIdDict.Keys.ToList();
                    // Keeps only rows of the current layout whose handle is among the selected
                    // keys, so selected entities that are not segments drop out here.
                    segments = dbHelper.SegmentTables.Where(s => s.DrawingId == LayoutCache.CurrentId && entityHandlesList.Contains(s.EntityHandle)).ToList();
                }
                if (!segments.Any())
                {
                    // This point is reached when something was selected but none of it is a
                    // segment row of this drawing.
                    WindowHelper.ShowMessageBox("Specify the path(s).", "Set button filters", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                    return;
                }
                // The window works on segment ids, not on entity handles, together with the
                // current layout id.
                var segmentIds = segments.Select(s => s.SegmentId).ToList();
                Telerik.Windows.Controls.RadWindow wirePathFilterWindow = zalrora.UI.RadWindowHelper.CreateWirepathFilterWindow(segmentIds, LayoutCache.CurrentId);
                // ShowDialog blocks until the window closes. DialogResult is a nullable bool, so
                // closing the window any way other than an explicit accept skips both the path
                // update and the event.
                wirePathFilterWindow.ShowDialog();
                if (wirePathFilterWindow.DialogResult == true)
                {
                    atupdate_all_circuit_paths();
                    EventsHelper.RaiseControlUpdateRequiredEvent();
                }
                if (segmentIdToEntityIdDict.Any())
                {
                    // Reapplies the original selection so the picked entities stay selected when
                    // the command ends. The null-conditional chain makes this a no-op when there
                    // is no active document.
                    Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(segmentIdToEntityIdDict.Values.ToArray());
                }
            }
        }
    }
}
