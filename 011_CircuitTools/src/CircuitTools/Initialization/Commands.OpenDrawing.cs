/*
 * Copies the drawing selected in the project tree to a new file that the user picks inside the
 * current project folder, then syncs and registers that copy. When the source has entity rows in
 * the working database, those rows are duplicated under the copy's drawing id. One working
 * database context serves the lookup, duplication and rollback steps, and the finally block
 * disposes it. If duplication or the id check fails after the file copy, the new file is deleted
 * and, where the id step succeeded, the copy's database rows are removed again.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using jalnenex.workingdb;
using zalrora;
using zalrora.Helpers;
using zalrora.PanelUI;
using zalrora.Runtime;
using zalrora.UI;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using jalnenex.Dialogs;
using CircuitTools.Project;
using jalnenex.projectdb;
using Window = System.Windows.Window;
using WorkingDb = jalnenex.workingdb;
using SqlDbType = System.Data.SqlDbType;
using WorkingDbModel = jalnenex.workingdb.WorkingDbModel;


#pragma warning disable IDE0060



namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// The command runs its steps in a fixed order: validate the selection, resolve the source
        /// path, pick a target, copy the file, sync it, duplicate the database rows, and then
        /// refresh caches and UI. Each step relies on the one before it.
        /// </summary>
        [SourceFileTrace.MethodTrace.TraceAspect]
        async private void at_open_drawing(object? param, bool readOnly)
        {
            // The first three guards end the command without any message; only a missing tree
            // selection tells the user.
            if (!EnsureLicensed())
                return;
            if(CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null) return;
            if(zalrora.Runtime.Project.CurrentProjectFolder == null) return;
            if(zalrora.UI.ProjectTree.SelectedProjectTreeDrawing == Guid.Empty)
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox("Please select drawing first", App.AppName);
                return;
            }
            WorkingDbModel? ctx = null;
            ctx = new(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
            try
            {
                jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(ctx, jalnenex.Data.TimeoutType.Standard);
                // Loads every drawing row into the context so that the later Local snapshots have
                // the full list.
                ctx.Drawings.Load();
                var drawing = ctx.Drawings.FirstOrDefault(it => it.DrawingId == zalrora.UI.ProjectTree.SelectedProjectTreeDrawing);
                if (drawing == null)
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox("Please select drawing first", App.AppName);
                    return;
                }
                bool found = false;
                var path = drawing.Path;

                // Stored paths may be relative to the project folder. For example, "Sub\A.dwg"
                // under "C:\Proj" becomes "C:\Proj\Sub\A.dwg", and GetFullPath folds any ".."
                // segments.
                if(!System.IO.Path.IsPathRooted((path)))
                {
                    path = System.IO.Path.Combine(zalrora.Runtime.Project.CurrentProjectFolder, path);
                    path = System.IO.Path.GetFullPath(path);
                }
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox("Drawing wasn't found", App.AppName);
                    return;
                }

                // Names are compared case-insensitively through ToLower. A match activates that
                // document and stops the command, because its entities may not yet be saved to the
                // database.
                foreach (Document adoc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    if (adoc.Name.ToLower() == path.ToLower())
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = adoc;
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox("This drawing is already opened in AutoCAD which wasn't saved the entities in the database yet. Please at first save this drawing by the command ATSAVE", App.AppName);
                    return;
                }

                // The save dialog only chooses the target name. The filter is limited to the
                // source's extension, so ".dwg" gives "<AppName> Files (.dwg)|*.dwg".
                Microsoft.Win32.SaveFileDialog Dialog = new Microsoft.Win32.SaveFileDialog();
                if (zalrora.Helpers.PathValidation.IsUsableDirectory(zalrora.Runtime.Project.CurrentProjectFolder, false))
                    Dialog.InitialDirectory = zalrora.Runtime.Project.CurrentProjectFolder;

                Dialog.DefaultExt = System.IO.Path.GetExtension(path);
                Dialog.Filter = App.AppName + " Files (" + Dialog.DefaultExt + ")|*" + Dialog.DefaultExt;

                var result = Dialog.ShowDialog();
                if (result != true)
                    return;
                // The target must sit directly in the project folder. A subfolder fails this
                // case-insensitive comparison of the parent directory.
                if (System.IO.Path.GetDirectoryName(Dialog.FileName).ToLower() != zalrora.Runtime.Project.CurrentProjectFolder.ToLower())
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox("This drawing must be stored in the current project", App.AppName);
                    return;
                }
                string drawingPath = path;
                try
                {
                    // These checks run before the copy with friendly messages. File.Copy with
                    // overwrite false would otherwise throw, and the outer catch would only show
                    // its raw message.
                    if (drawingPath.ToLower() == Dialog.FileName.ToLower())
                    {
                        zalrora.Helpers.WindowHelper.ShowMessageBox("Cannot copy this drawing to itself", App.AppName);
                        return;
                    }
                    if (System.IO.File.Exists(Dialog.FileName))
                    {
                        zalrora.Helpers.WindowHelper.ShowMessageBox("Specified file name of the new drawing is already used", App.AppName);
                        return;
                    }
                    System.IO.File.Copy(drawingPath, Dialog.FileName, false);
                    bool alreadyOpenedNewPath = false;
                    // If the new path is already open in AutoCAD, that document is synced.
                    // Otherwise the file on disk is synced, so exactly one sync path runs.
                    if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count > 0)
                    {
                        foreach (Document adoc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                        {
                            if (adoc.Name.ToLower() == Dialog.FileName.ToLower())
                            {
                                await CircuitTools.Project.ProjectHelper.SyncDocumentAsync(adoc, false);
                                alreadyOpenedNewPath = true;
                                break;
                            }
                        }
                    }
                    if (!alreadyOpenedNewPath)
                        await CircuitTools.Project.ProjectHelper.SyncDrawingFileAsync(Dialog.FileName, false);

                    // Drawings are reloaded after the sync so that the layout cache receives an id
                    // list that includes the copy.
                    await ctx.Drawings.LoadAsync();
                    LayoutCache.UpdateDrawingIds(ctx.Drawings.Local.Select(it => it.DrawingId).ToList());
                    // The copy's id is read from the new file after the sync. CopyHasOwnId's
                    // result decides whether duplication is tried and whether rollback touches the
                    // database.
                    Guid oldDrawnigId2 = EmptyState.GetDrawingId(Dialog.FileName);
                    bool success1 = BelveTix.AutocadDrawing.Helpers.XRecordDrawingIds.CopyHasOwnId(oldDrawnigId2, drawing.DrawingId);
                    // Only a source with entity rows is duplicated; a source with none goes
                    // straight to the archive reference step.
                    if(ctx.EntitiesTables.Any(it=>it.DrawingId == drawing.DrawingId))
                    {
                        // If CopyHasOwnId failed, no duplication runs. The message then depends on
                        // whether the copy's id came back empty.
                        var result2 = !success1 ? ValidationResult.Fail(oldDrawnigId2 == Guid.Empty ? "The source drawing is missing Xrecord (drawing ids) in the filer, which is necessary to found the related data in the central database" : "The copied drawing is still opened in another application") : ctx.DuplicateDrawing(drawing.DrawingId, oldDrawnigId2);
                        string? errorMessage = null;
                        if (!result2.Success)
                            errorMessage = "Failed to duplicate the drawing: " + result2.ErrorMessage;
                        else
                        {
                            // The copy's id is read again, given the expected id and the source
                            // id. Any value other than the id that the rows were duplicated under
                            // counts as failure.
                            var newId = EmptyState.GetDrawingId(Dialog.FileName, oldDrawnigId2, new[] { drawing.DrawingId });
                            if (newId != oldDrawnigId2)
                                errorMessage = "Unexpected, failed to correctly set the new id";
                        }
                        // Rollback always deletes the new file first. A failed delete is only
                        // logged, so the database cleanup still runs.
                        if (errorMessage != null)
                        {
                            try
                            {
                                System.IO.File.Delete(Dialog.FileName);
                            }
                            catch(Exception ex) 
                            {
                                SytaRa.Logging.ErrorLogger.LogException(ex, "(gsndfgssfgsd)", "Failed to delete file", nameof(at_open_drawing), 1286);
                            }
                            // The database rows and the drawing row for the copy's id are removed
                            // only when the id step succeeded. The cache is invalidated before
                            // SaveChanges.
                            if(success1)
                            {
                                DatabaseOperationsHelper.DeleteAllDrawingData(ctx, oldDrawnigId2);
                                var drawing2 = ctx.Drawings.FirstOrDefault(it => it.DrawingId == oldDrawnigId2);
                                if (drawing2 != null)
                                    ctx.Drawings.Remove(drawing2);
                                CircuitTools.Data.CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(ctx);
                                ctx.SaveChanges();
                            }
                            // Whatever the cleanup did, the drawing list, layout cache and
                            // controls are refreshed before the user is told the copy was removed.
                            await ctx.Drawings.LoadAsync();
                            LayoutCache.UpdateDrawingIds(ctx.Drawings.Local.Select(it => it.DrawingId).ToList());
                            zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
                            zalrora.Helpers.WindowHelper.ShowMessageBox(errorMessage + "\n\nThe copy has been removed.", App.AppName);
                            return;
                        }
                        else
                            errorMessage = null;
                    }
                    // This is reached after a successful duplication or when there was nothing to
                    // duplicate; the reference is added only if the copied file exists.
                    if(!string.IsNullOrEmpty(Dialog.FileName) && File.Exists(Dialog.FileName))
                        DeviceDataService.AddFireCADArchivReferenceToCurrentProsa(Dialog.FileName);

                    // The active document's temporary data is cleared before the full label
                    // refresh, so the labels are rebuilt from current state.
                    await ProjectDocumentHandler.ClearLocalTemporaryData(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
                    this.atrefresh_labels_full();
                }
                catch (Exception ex)
                {
                    // Any exception in the copy, sync or duplication stage is shown as a message,
                    // and the command returns without raising the control update.
                    zalrora.Helpers.WindowHelper.ShowMessageBox(ex.Message, App.AppName);
                    return;
                }

                // The control update event is raised here only on the successful path; the
                // rollback path raises its own.
                zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
            }
            finally
            {
                // The context is disposed on every exit after its creation, including each early
                // return inside the try.
                if(ctx != null)
                    ctx.Dispose();
            }
        }

  
    }
}
