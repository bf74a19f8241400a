/*
 * Registers AutoCAD commands that move entity-catalog and panel-layout data between Excel
 * workbooks, the project and the drawing. It also draws polylines that link the end blocks of
 * stored segments. Every command except atimport_entity_properties first calls EnsureLicensed, and
 * four of them do nothing unless ProjectHelper.LocalProjectFilePath is set. The import and
 * circuits-editor commands share one sequence: a file or editor dialog, two SyncFromSource passes
 * inside a two-step progress dialog, then RaiseControlUpdateRequiredEvent.
 * ConnectSegmentsWithPolylines reads the active drawing's segment rows, adds polylines in one
 * transaction, and writes the old and new handle pairs back to the working database.
 */
using jalnenex.workingdb;
using Autodesk.AutoCAD.ApplicationServices.Core;
using CircuitTools.Data;
using jalnenex.Dialogs;
using CircuitTools.Logging;
using CircuitTools.Project;
using jalnenex.projectdb;
using zalrora.Settings;
using zalrora.UI;
using zalrora.UI.Events;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AlriMex.Infrastructure.Database;
using SytaRa.Logging;
using BelveTix.Reports.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using jalnenex.Data;

namespace CircuitTools.Initialization;

public partial class Commands
{
    /// <summary>
    /// Session makes the command run in application context rather than a document context, and
    /// UsePickSet lets it see the pickfirst selection.
    /// </summary>
    [CommandMethod("atimport_entity_properties", CommandFlags.Session | CommandFlags.UsePickSet)]
    [LogCommand]
    public void atimport_entity_properties()
    {
        var dlgFileName = new OpenFileDialog
        {
            Title = Galleries.JalnenexCatalogUpdate,
            Filter = $"{SytaRa.Resources.Strings.XLSX} (*.{SytaRa.Resources.Strings.Xlsx})|*.{SytaRa.Resources.Strings.Xlsx}",
            Multiselect = false,
            ValidateNames = false
        };
        // ShowDialog returns a nullable bool, so both Cancel and a null result return before
        // anything is read.
        if (dlgFileName.ShowDialog() != true)
            return;
        // The chosen workbook path is handed over before either sync pass runs.
        CircuitReportBuilder.GetFileSource(dlgFileName.FileName);
        using (var pw = new JalnenexProgressDialog())
        {
            pw.Show();
            // Maximum of 2 matches the two ++Value steps below, so the bar only fills when both
            // passes run.
            pw.Maximum = 2;
            pw.Line1 = Resources.DownloadSourcefiles;
            LayoutCache.SyncFromSource(false, pw, false, false);
            ++pw.Value;
            // If the user cancelled during the first pass, the second pass is skipped and the
            // dialog is disposed at step 1 of 2.
            if (!pw.HasUserCancelled)
            {
                pw.Line1 = Resources.ImportWorksheet;
                LayoutCache.SyncFromSource(true, null, false, pw, null);
                ++pw.Value;
            }
        }
        // Raised after the progress dialog is disposed, and also when the user cancelled.
        EventsHelper.RaiseControlUpdateRequiredEvent();
    }
    
    [CommandMethod("atexport_entity_properties_to_excel", CommandFlags.Session | CommandFlags.UsePickSet)]
    [LogCommand]
    public void atexport_entity_properties_to_excel()
    {
        if (EnsureLicensed() == false) return;
        SaveFileDialog dlgFileName = new SaveFileDialog
        {
            Title = Resources.ExportEntityCatalog,
            DefaultExt = SytaRa.Resources.Strings.Xlsx,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = "Entity_Catalog_Backup",
            Filter = $"{SytaRa.Resources.Strings.XLSX} (*.{SytaRa.Resources.Strings.Xlsx})|*.{SytaRa.Resources.Strings.Xlsx}"
        };
        // GetValueOrDefault turns a null dialog result into false, so only an explicit OK exports.
        if (dlgFileName.ShowDialog().GetValueOrDefault() == true)
        {
            CircuitReportBuilder.ExportToSource(dlgFileName.FileName, null, null);
        }
    }

    [CommandMethod("atpanel_layout_excel", CommandFlags.Session)]
    [LogCommand]
    public void atpanel_layout_excel()
    {
        if (EnsureLicensed() == false) return;
        var dlgFileName = new OpenFileDialog
        {
            Title = Resources.ImportPanelLayoutExcel,
            Filter = $"{SytaRa.Resources.Strings.XLSX} (*.{SytaRa.Resources.Strings.Xlsx})|*.{SytaRa.Resources.Strings.Xlsx}",
            Multiselect = false,
            ValidateNames = false
        };
        // Import runs only on an explicit true result; Cancel or null does nothing.
        if (dlgFileName.ShowDialog() == true)
        {
            CircuitReportBuilder.ImportFromExcel(dlgFileName.FileName);
        }
    }

    [CommandMethod("atpanel_layout_properties", CommandFlags.Session)]
    [LogCommand]
    public void atpanel_layout_properties()
    {
        if (EnsureLicensed() == false) return;
        // Without a local project file the command returns silently with no message.
        if (ProjectHelper.LocalProjectFilePath != null)
            CacheFactories.EditPanelLayoutProperties();
    }

    [CommandMethod("atpanel_layout", CommandFlags.Session)]
    [LogCommand]
    public void atpanel_layout()
    {
        if (EnsureLicensed() == false) return;
        if (ProjectHelper.LocalProjectFilePath != null)
            CacheFactories.EditPanelLayout();
    }

    [CommandMethod("atproject_circuits_editor", CommandFlags.Session)]
    [LogCommand]
    public void atproject_circuits_editor()
    {
        if (EnsureLicensed() == false) return;
        if (ProjectHelper.LocalProjectFilePath != null)
        {
            var window = RadWindowHelper.CreateProjectCircuitsEditorWindow();
            window.ShowDialog();
            // The two sync passes run only when the editor closed with a true DialogResult; any
            // other close leaves the data unsynced.
            if (window.DialogResult.GetValueOrDefault())
            {
                using (var pw = new JalnenexProgressDialog())
                {
                    pw.Show();
                    pw.Maximum = 2;
                    pw.Line1 = Resources.DownloadSourcefiles;
                    LayoutCache.SyncFromSource(false, pw, false, false);
                    ++pw.Value;
                    if (!pw.HasUserCancelled)
                    {
                        pw.Line1 = Resources.UpdateDatabase;
                        LayoutCache.SyncFromSource(true, null, false, pw, null);
                        ++pw.Value;
                    }
                }
                EventsHelper.RaiseControlUpdateRequiredEvent();
            }
        }
    }
    
    [CommandMethod("atreport_panel_summary", CommandFlags.Session)]
    [LogCommand]
    public void atreport_panel_summary()
    {
        if (EnsureLicensed() == false) return;
        if (ProjectHelper.LocalProjectFilePath != null)
        {
            var window = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.PanelSummary);
            window.ShowDialog();
            // The pattern match checks the window's content type and binds it in one step, so the
            // selected panels are read only from a SelectCircuits view.
            if (window.DialogResult.GetValueOrDefault() && window.Content is SelectCircuits selectCircuits)
            {
                try
                {
                    var worksheets = ReportExport.GeneratePanelReportWorksheets(null, false, selectCircuits.SelectedPanels);
                    // An empty worksheet set produces no report and skips the regen.
                    if (worksheets.Any())
                    {
                        SheetReports.GenerateAndOpenReport(worksheets, true, true);
                        Application.DocumentManager.MdiActiveDocument.Editor.Regen();
                    }
                }
                catch (Exception ex)
                {
                    // Errors from generating or opening the report are logged and swallowed, so
                    // the command ends normally.
                    ErrorLogger.LogException(ex);
                }
            }
        }
    }

    /// <summary>
    /// Connects the two blocks of each segment in the active drawing with a polyline whose ends are
    /// trimmed at the blocks. The new handles are then recorded against each segment's EntityHandle
    /// through the TmpEntityList table.
    /// </summary>
    private static void ConnectSegmentsWithPolylines()
    {
        Document document = Application.DocumentManager.MdiActiveDocument;
        Guid drawingGuid = EmptyState.GetDrawingId(document);
        // Keys are the new polylines' handle strings; values are the EntityHandle of the segment
        // each polyline was drawn for.
        Dictionary<string, string> handleMap = new Dictionary<string, string>();
        // The document is locked because the drawing database is modified from outside a document
        // command context.
        using (DocumentLock documentLock = document.LockDocument())
        {
            Database database = document.Database;
            // One transaction covers every segment, so polylines only appear in the drawing once
            // the final Commit succeeds.
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                try
                {
                    using (JalnenexProgressDialog jalnenexProgressDialog = new JalnenexProgressDialog())
                    {
                        // Marquee mode shows indeterminate progress, because the loop below never
                        // updates Value.
                        jalnenexProgressDialog.AutoClose = false;
                        jalnenexProgressDialog.CancelButton = true;
                        jalnenexProgressDialog.Marquee = true;
                        jalnenexProgressDialog.Show();
                        jalnenexProgressDialog.Line1 = StringLookup.LookupString(735522497);
                        jalnenexProgressDialog.Title = StringLookup.LookupString(735477379);
                        jalnenexProgressDialog.ShowTimeRemaining = false;
                        List<SegmentTable> segments = new List<SegmentTable>();
                        using (WorkingDbModel context = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                        {
                            // The query is read-only, so change detection is turned off.
                            context.ChangeTracker.AutoDetectChangesEnabled = false;
                            DatabaseTimeoutConfig.SetContextTimeout(context, TimeoutType.Short);
                            // ToList materializes the rows before the context is disposed at the
                            // end of the using block.
                            segments = (from s in context.SegmentTables
                                        where s.DrawingId == drawingGuid
                                        select s).ToList();
                        }
                        // Segments lacking either end handle are skipped.
                        foreach (SegmentTable s in from s in segments
                                                   where s.EntityHandle1 != null && s.EntityHandle2 != null
                                                   select s)
                        {
                            try
                            {
                                ObjectId startId;
                                // Handles are stored as hex strings; for example "1A3" parses to
                                // 419. A malformed string throws and is caught by the per-segment
                                // catch.
                                Handle key = new Handle(long.Parse(s.EntityHandle1, global::System.Globalization.NumberStyles.HexNumber));
                                Handle key2 = new Handle(long.Parse(s.EntityHandle2, global::System.Globalization.NumberStyles.HexNumber));
                                // Both handles must resolve to object ids in this database,
                                // otherwise the segment is skipped without a log entry.
                                if (database.TryGetObjectId(key, out startId) && database.TryGetObjectId(key2, out var endId))
                                {
                                    // Opening with openErased and forceOpenOnLockedLayer set to
                                    // true also reaches erased objects and objects on locked
                                    // layers. The as cast yields null when the object is not a
                                    // block reference.
                                    BlockReference blockReference = transaction.GetObject(startId, OpenMode.ForRead, true, true) as BlockReference;
                                    Extents3d extents3d = new Extents3d();
                                    try
                                    {
                                        // Bounds is nullable, and a missing value gives a default
                                        // Extents3d. GeometryExtentsBestFit then overwrites it
                                        // when it succeeds; if it throws, the earlier value is
                                        // kept and the error is logged.
                                        extents3d = blockReference.Bounds.GetValueOrDefault();
                                        extents3d = blockReference.GeometryExtentsBestFit();
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLogger.LogException(ex);
                                    }
                                    // The start point is the centre of the extents, with Z forced
                                    // to 0. For example, MinPoint (2,4) and MaxPoint (10,8) give
                                    // (6,6,0).
                                    Autodesk.AutoCAD.Geometry.Point3d startPoint = new Autodesk.AutoCAD.Geometry.Point3d(
                                        extents3d.MinPoint.X + (extents3d.MaxPoint.X - extents3d.MinPoint.X) / 2.0,
                                        extents3d.MinPoint.Y + (extents3d.MaxPoint.Y - extents3d.MinPoint.Y) / 2.0,
                                        0.0);
                                    BlockReference blockReference2 = transaction.GetObject(endId, OpenMode.ForRead, true, true) as BlockReference;
                                    Extents3d extents3d2 = new Extents3d();
                                    try
                                    {
                                        extents3d2 = blockReference2.Bounds.GetValueOrDefault();
                                        extents3d2 = blockReference2.GeometryExtentsBestFit();
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLogger.LogException(ex);
                                    }
                                    // The end point uses the same centre calculation on the second
                                    // block's extents.
                                    Autodesk.AutoCAD.Geometry.Point3d endPoint = new Autodesk.AutoCAD.Geometry.Point3d(
                                        extents3d2.MinPoint.X + (extents3d2.MaxPoint.X - extents3d2.MinPoint.X) / 2.0,
                                        extents3d2.MinPoint.Y + (extents3d2.MaxPoint.Y - extents3d2.MinPoint.Y) / 2.0,
                                        0.0);
                                    Polyline pline = FilletPathJig.CreatePath(FilletPathJig.CreatePath(startPoint, endPoint));
                                    // A path with fewer than two vertices is discarded and never
                                    // added to the drawing.
                                    if (pline.NumberOfVertices > 1)
                                    {
                                        BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead, false);
                                        // Model space is opened for write because the polyline is
                                        // appended to it.
                                        BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false, true);
                                        if (ProjectHelper.LocalProjectFilePath != null)
                                        {
                                            // The layer comes from the project settings, so it is
                                            // applied only when a project is open. The colour is
                                            // the index of the database's current colour.
                                            WirePathLayers.SetLayerAndColor(transaction, ref database, ref pline, SettingsHelper.CurrentProjectSettings.PlineComponentLayer, database.Cecolor.ColorIndex);
                                        }
                                        // Trimming at both blocks makes the polyline start and
                                        // stop at the block geometry rather than at their centres.
                                        GeometryHelpers2.TrimAtBlock(transaction, blockReference.ObjectId, ref pline, false);
                                        GeometryHelpers2.TrimAtBlock(transaction, blockReference2.ObjectId, ref pline, false);
                                        modelSpace.AppendEntity(pline);
                                        // The polyline is appended before its handle is read on
                                        // the next line, because an entity has no database handle
                                        // until it is added to the database.
                                        transaction.AddNewlyCreatedDBObject(pline, true);
                                        // Handle.ToString gives the hex form, matching how segment
                                        // handles are stored. A repeated key makes Add throw,
                                        // which the per-segment catch logs.
                                        handleMap.Add(pline.Handle.ToString(), s.EntityHandle);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure in one segment is logged and the loop continues with
                                // the next one.
                                ErrorLogger.LogException(ex);
                            }
                        }
                        using (WorkingDbModel context2 = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                        {
                            context2.ChangeTracker.AutoDetectChangesEnabled = false;
                            DatabaseTimeoutConfig.SetContextTimeout(context2, TimeoutType.Short);
                            List<TmpEntityList> tmpEntities = new List<TmpEntityList>();
                            // The table is cleared before inserting, so it holds only this run's
                            // handle pairs when UpdateSegmentHandle runs.
                            DatabaseOperationsHelper.ClearTmpEntityList(context2);
                            foreach (string handle in handleMap.Keys)
                            {
                                TmpEntityList item = new TmpEntityList
                                {
                                    Id = Guid.NewGuid(),
                                    DrawingId = drawingGuid,
                                    EntityHandle = handle,
                                    PreviousEntityHandle = handleMap[handle]
                                };
                                tmpEntities.Add(item);
                            }
                            context2.TmpEntityLists.AddRange(tmpEntities);
                            // SaveChanges runs before UpdateSegmentHandle, so the staged rows are
                            // stored before that call.
                            context2.SaveChanges();
                            context2.UpdateSegmentHandle();
                        }
                        jalnenexProgressDialog.Close();
                    }
                    // Commit is reached only if the database update did not throw. Any exception
                    // outside the per-segment catch aborts the transaction and discards every
                    // polyline added in this run.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(ex);
                    transaction.Abort();
                }
            }
        }
    }
}
