/*
 * Handles a drawing being opened or created. It syncs the document with its project, attaches
 * command-end and save handlers, runs a one-time data migration behind a progress dialog, and
 * redraws when a different file has been opened. A thread-pool timer separately rescans the
 * watched folder when the watcher flags it as expired. Shared static state remembers the last
 * opened file name and several icon block ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using zalrora.UI.Events;
using Serilog;
using BelveTix.AutocadDrawing.Helpers;
using SytaRa.Logging;
using SytaRa.AsyncTasks.DTOs;
using BelveTix.IxtaTo;
using BelveTix.DependencyInjection;
using jalnenex.Dialogs;

internal static partial class ProjectDocumentHandler
{
    /// <summary>
    /// Compared with the database's OriginalFileName so that a regen happens only when the opened
    /// file differs from the previous one.
    /// </summary>
    private static string lastOpenedFileName;
    private static bool isInitialized;
    /// <summary>
    /// With only a callback, this timer does not fire until Change is called on it. Its callback
    /// runs on a pool thread and swallows every exception.
    /// </summary>
    private static readonly Timer refreshTimer = new Timer(_ =>
    {
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is not null && IsoFileFolderWatcher.expired == true)
            {
                // The flag is cleared before scanning, so an expiry raised during the scan causes
                // another scan on a later tick.
                IsoFileFolderWatcher.expired = false;

                ScanAndAddLoadRiseFilesOnce(doc, force: true);
            }
        }
        catch { /* don’t let a timer crash the process */ }
    });
    private static ObjectId connectedIconId = ObjectId.Null;
    private static ObjectId unconnectedIconId = ObjectId.Null;
    private static ObjectId otherIconId = ObjectId.Null;
    private static ObjectId markerIconId = ObjectId.Null;

    /// <summary>
    /// As an async void handler it cannot report failures to a caller, so both stages catch and log
    /// everything.
    /// </summary>
    private static async void OnFileOpenOrCreate()
    {
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Log.Debug("OnFileOpenOrCreate: {0}", doc.Name);

                var db = doc.Database;

                await SetupProjectDocumentAsync(doc);

                Execute("LogJalnenexOpenFile", () => DebugLogHelper.LogJalnenexOpenFile(doc.Database.OriginalFileName));

                // The migration and regen apply only when the current drawing id is one of the
                // cached drawing ids.
                if (LayoutCache.GetDrawingIds().Any(id => id == LayoutCache.CurrentId))
                {
                    // It stays 0 if the read throws, and 0 means the migration below will run. The
                    // byte setting is widened to double.
                    double migrationNo = 0;
                    using (var transaction = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            migrationNo = XRecordHelper.GetXRecordSetting<byte>(db, transaction, "ProjectMigrationNo");

                            transaction.Commit();
                        }
                        catch
                        {
                            transaction.Abort();
                        }
                    }

                    // Any stored value of 1 or more skips the migration; for example, 0 runs it.
                    if (migrationNo < 1)
                    {
                        using (JalnenexProgressDialog progressForm = new JalnenexProgressDialog())
                        {
                            progressForm.Show();
                            // The four steps each add 1. The last step is skipped if the user
                            // cancels, so the bar can stop at 3.
                            progressForm.Maximum = 4;
                            string cl;
                            progressForm.Line1 = cl = "MigrateEntityTag";
                            var validationTables = LayoutCache.LoadValidationTables(progressForm); progressForm.Value += 1;
                            progressForm.Line1 = cl = "SAB.GenerateSheetViewportBlocks";
                            LayoutCache.ValidateEntities(validationTables, progressForm, false); progressForm.Value += 1;
                            progressForm.Line1 = cl = "HistoryHelper.MigrateHistoryLayerName()";

                            LayoutCache.RefreshLabelsTask(true, progressForm, false, false);

                            progressForm.Value += 1;
                            // Cancellation is checked only here, after the first three steps have
                            // already run.
                            if (!progressForm.HasUserCancelled)
                            {
                                progressForm.Line1 = cl = "MigrateReferences()";
                                LayoutCache.RefreshLabelsTask(true, null, false, progressForm, null);

                                progressForm.Value += 1;
                            }
                        }

                        EventsHelper.RaiseControlUpdateRequiredEvent();
                    }

                    if (lastOpenedFileName != doc.Database.OriginalFileName)
                    {
                        doc?.Editor?.Regen();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex);
        }

        try
        {
            // This is kept in its own try so the name is still recorded when opening failed above.
            lastOpenedFileName = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database.OriginalFileName;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex);
        }
    }

    private static async Task UploadAnalyticsAsync(string analyticsEvent, Guid sessionId, LicenseDto license)
    {
        try
        {
            await ServiceLocator.GetRequiredService<IAnalyticsService>().UploadAnalyticsAsync(analyticsEvent, sessionId.ToString(), license);
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex);
        }
    }

    /// <summary>
    /// A failed sync is logged, and setup continues. Setup stops if no local project file path is
    /// set afterwards.
    /// </summary>
    internal static async Task SetupProjectDocumentAsync(Document doc)
    {
        if (doc == null)
            return;
        try
        {
            await CircuitTools.Project.ProjectHelper.SyncDocumentAsync(doc, true);
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex);
        }

        if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
            return;

        if (LayoutCache.GetDrawingIds().Any(id => id == LayoutCache.CurrentId))
        {
            try
            {
                EnsureIconBlocks(doc);
                RevisionQueries.SyncCoverSheets();
                // Removing the handler before adding it keeps repeated setup of the same document
                // from attaching it twice; the same applies to BeginSave below.
                doc.CommandEnded -= OnCommandEnded;
                doc.CommandEnded += OnCommandEnded;
                RefreshIconIds(doc);

                doc.Database.BeginSave -= OnBeginSave;
                doc.Database.BeginSave += OnBeginSave;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex);
            }
        }
    }
}
