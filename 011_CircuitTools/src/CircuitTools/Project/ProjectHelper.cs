using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using CircuitTools.Data;
using jalnenex.Dialogs;
using jalnenex.MessagePack;
using jalnenex.MessagePack.Data;
using jalnenex.projectdb;
using jalnenex.SQL;
using jalnenex.workingdb;
using CircuitTools.WPF_Controls;
using zalrora.Settings;
using AlriMex;
using AlriMex.EntityCache.Core;
using AlriMex.Infrastructure.Database;
using SytaRa.DependencyInjection;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers;
using Microsoft.EntityFrameworkCore;
using Serilog;
using jalnenex.Data;

namespace CircuitTools.Project
{
    [System.Runtime.InteropServices.Guid("B66D5123-AADA-4061-B6AB-E5AC615CBE6C")]
    public class ProjectHelper
    {
        #region Declarations

        private static Dictionary<System.Guid, bool> drawingStates = new Dictionary<System.Guid, bool>();
        #endregion

        #region Properties

        /// <summary>
        /// The currently loaded project file path
        /// </summary>
        public static string LocalProjectFilePath { get => zalrora.Runtime.Project.LocalProjectFilePath; set => zalrora.Runtime.Project.LocalProjectFilePath = value; }
        #endregion
        #region Methods

        /// <summary>
        /// Embeds a backup of the currently open project into the active drawing, when the embed backup option
        /// is enabled and the active drawing belongs to the loaded project. No-op otherwise. Never throws - any
        /// failure is logged and the drawing simply saves without the embedded backup.
        /// </summary>
        public static void EmbedBackupBeforeSave()
        {
            // This is checked here as well as in EmbedDrawingBackup so the project is not
            // serialised at all when embedding is turned off.
            if (!SettingsHelper.CurrentProjectSettings.EmbedDrawingBackup)
                return;

            if (ProjectHelper.LocalProjectFilePath == null)
                return;

            // Only embed into drawings that are part of the loaded project
            if (!LayoutCache.GetDrawingIds().Any(t => t == LayoutCache.CurrentId))
                return;

            try
            {
                // A null argument is passed through to the serializer. A null result means there
                // is nothing to embed and is not treated as an error.
                ProjectFile projectFile = MsgPackFileHandler.SerializeActiveProject(null);
                if (projectFile != null)
                    EmbedDrawingBackup(projectFile);
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "Failed to build the embedded drawing backup before save; the drawing will save without it; {msg}", ex.Message);
            }
        }

        /// <summary>
        /// Save all project data to file.
        /// </summary>
        /// <returns>Flag indicating success (false if the save was aborted or reported).</returns>
        public static bool SaveProject()
        {
            // With no project loaded, only the working database is in use. This counts as success
            // so that callers such as CloseProject carry on.
            if (ProjectHelper.LocalProjectFilePath == null)
                return true;	// Don't save to project file if no project loaded (working database only)

            // Wire the overwrite confirmation of the shape-collapse guard (once)
            if (ProjectCollapseGuard.ConfirmOverwrite == null)
            {
                // This is only assigned when nothing else has set it, and it always approves the
                // overwrite, so the guard never prompts from here.
                ProjectCollapseGuard.ConfirmOverwrite = (path, before, after) => true;
            }

            bool saved;
            string rotationWarning;
            ProjectFile projectFile = MsgPackFileHandler.SaveActiveProject(ProjectHelper.LocalProjectFilePath, null, SettingsHelper.CurrentProjectSettings.BackupFileSaveQty, out saved, out rotationWarning);

            if (projectFile == null)
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox("Unable to save project file '" + ProjectHelper.LocalProjectFilePath + "'.", "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }

            // Persist the project settings
            SettingsHelper.SaveProjectSettings(SettingsHelper.CurrentProjectSettings);

            // When saved is false and the guard left a side file, the save was refused by the
            // shrink check. Nothing is embedded and this is reported as an abort.
            if (!saved)
            {
                string sideFile = ProjectCollapseGuard.LastSideFile;
                if (sideFile != null)
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox(
                        "Save aborted: the new project file is much smaller than the existing '"
                        + sideFile + "' companion file but is otherwise unchanged. "
                        + "This usually indicates a failed back-fill of drawing settings.\n\nNo changes written.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                    return false;
                }
            }

            // Any other unsaved outcome still embeds the backup into the drawing. The user is told
            // the result, and false is returned.
            if (!saved)
            {
                bool backedUp = EmbedDrawingBackup(projectFile);

                string rotationNote = !string.IsNullOrEmpty(rotationWarning)
                    ? "\n\nNote: " + rotationWarning + StringLookup.LookupString(735335398)
                    : string.Empty;

                zalrora.Helpers.WindowHelper.ShowMessageBox(backedUp
                    ? "Unable to save to file '" + ProjectHelper.LocalProjectFilePath + "'; a backup was embedded in the drawing." + rotationNote
                    : "Unable to save to file '" + ProjectHelper.LocalProjectFilePath + "' and unable to create backup." + rotationNote,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Close the currently open project (if any) - requesting to save project first
        /// </summary>
        /// <param name="promptForSave">Flag indicating to prompt for save (true) or just close (false)</param>
        /// <param name="showCancel">Flag indicating to show option to cancel (true) or hide it (false)</param>
        /// <returns>Flag indicating successful close (true) or cancelled from further processing (false)</returns>
        public static bool CloseProject(bool promptForSave, bool showCancel)
        {
            if (ProjectHelper.LocalProjectFilePath == null)
                return true;

            if (promptForSave)
            {
                switch (zalrora.Helpers.WindowHelper.ShowMessageBox("Do you want to close project '" + ProjectHelper.LocalProjectFilePath + "'?", "Close Project", showCancel ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes))
                {
                    case MessageBoxResult.No:
                        break;
                    case MessageBoxResult.Yes:
                        // If the save fails, with cancel allowed the user can still close without
                        // saving. Without cancel the close is refused.
                        if (!SaveProject())
                        {
                            if (showCancel)
                            {
                                if (zalrora.Helpers.WindowHelper.ShowMessageBox("Do you want to close without saving?", "Close Project", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                                    return false;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        break;
                    case MessageBoxResult.Cancel:
                        return false;
                    // A closed dialog or any other result is treated like Cancel.
                    default:
                        return false;
                }
            }

            // Dispose of the entity cache of this project
            ProjectHelper.DisposeCacheProvider();

            // Clear all working data for this project
            WorkingDbDataSourceHelper.ClearWorkingDatabase();

            // Save current project settings
            zalrora.Settings.SettingsHelper.SaveProjectSettings(zalrora.Settings.SettingsHelper.CurrentProjectSettings);

            // Clear project file
            ProjectHelper.LocalProjectFilePath = null;

            zalrora.UI.Events.EventsHelper.RaiseProjectStatusChangeEvent(zalrora.Runtime.Project.LocalProjectFilePath);

            return true;
        }

        /// <summary>
        /// Get computed relative path from old path (ie, directory of current project) to new path
        /// </summary>
        /// <param name="inputUri">Old path (based on directory of current project)</param>
        /// <param name="baseUri">New path to calculate relative to</param>
        /// <returns>Relative path string from specified directory to project directory</returns>
        internal static string MakeRelativePath(string inputUri, string baseUri)
        {
            // Create Uri from input
            Uri fileUri = new Uri(inputUri);

            // Create Uri from new path
            Uri baseFolder = new Uri(baseUri);

            // Strip to relative path
            return Uri.UnescapeDataString(fileUri.MakeRelativeUri(baseFolder).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Validate each drawing in a projects working data and try to look for new path if missing - this is path and missing validation only.
        /// </summary>
        /// <param name="progress">Passed progress class (when using progress bar window) else null</param>
        /// <param name="projectFolder">Current projects project path option</param>
        internal static async Task ValidateDrawingsAsync(System.IProgress<ValidationProgress> progress, string projectFolder)
        {
            // An empty project folder makes this a no-op, and no drawing flags are changed.
            if (!string.IsNullOrEmpty(projectFolder))
            {
                // Load existing working drawings
                using (WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.ValidationScan);
                    await workingDbModel.Drawings.LoadAsync();

                    // Assume all missing
                    var drawingsLocal = workingDbModel.Drawings.Local;
                    // Every drawing is first marked missing. The two passes below clear the flag
                    // only for drawings found by file name in the folder or found at their stored
                    // path.
                    foreach (var drawing in drawingsLocal)
                    {
                        drawing.IsMissing = true;
                    }

                    // Loop through all DWG's in project folder and update drawings table with current details
                    DirectoryInfo directoryProject = new DirectoryInfo(projectFolder);
                    // Only the top level of the folder is scanned, not subfolders.
                    var infoDrawingFiles = directoryProject.GetFiles("*.dwg");
                    int i = 0;
                    foreach (FileInfo infoDrawingFile in infoDrawingFiles)
                    {
                        if (progress != null)
                            progress.Report(new ValidationProgress() { Maximum = infoDrawingFiles.Count(), Filename = infoDrawingFile.Name, Value = i });

                        // Relative path from Project Directory based on configured project directory
                        string drawingPath = ProjectHelper.MakeRelativePath(directoryProject.FullName + @"\", infoDrawingFile.FullName.ToLower());

                        // Look for matching drawing in working drawings on Filename only (case insensitive)
                        if (drawingsLocal.Any(a => a.Path != null && Path.GetFileName(a.Path).ToLower() == infoDrawingFile.Name.ToLower()))
                        {
                            // If several records share the same file name, only the first one is
                            // updated and the rest stay missing.
                            var drawing = drawingsLocal.First(a => a.Path != null && Path.GetFileName(a.Path).ToLower() == infoDrawingFile.Name.ToLower());
                            drawing.IsMissing = false;
                            drawing.IsRemoved = false;
                            drawing.Path = drawingPath;
                        }
                        i++;
                    }

                    // Verify each drawing and mark state
                    foreach (var drawing in drawingsLocal)
                    {
                        string path = drawing.Path;

                        // Relative stored paths are resolved against the project folder. A null
                        // path would throw here.
                        if (!Path.IsPathRooted(path))
                        {
                            path = Path.Combine(directoryProject.FullName, drawing.Path);
                            path = Path.GetFullPath(path);
                        }

                        if (File.Exists(path))
                        {
                            drawing.IsMissing = false;
                            drawing.IsRemoved = false;
                        }
                    }

                    workingDbModel.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Open an AutoCAD Design project
        /// </summary>
        /// <returns>Flag indicating open project file (true) or cancel open (false)</returns>
        public static bool OpenProject()
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.ValidateNames = false;
                openFileDialog.Filter = "Project Files (*.jalnenex)|*.jalnenex";
                openFileDialog.FilterIndex = 0;
                openFileDialog.Multiselect = false;

                var appSettings = zalrora.Settings.ApplicationSettings.CurrentApplicationSettingsInstance;
                // The first usable folder among the last project folder and the configured project
                // path is used. If neither can be used, the dialog opens at its default location.
                var startDir = zalrora.Helpers.PathValidation.FirstUsableDirectory(new[] { appSettings.LastProjectFolder, appSettings.ProjectPath });
                if (!string.IsNullOrEmpty(startDir))
                    openFileDialog.InitialDirectory = startDir;

                bool? ok;
                // If ShowDialog throws for the chosen initial folder, it is retried once with no
                // initial folder. A second failure reaches the outer catch.
                try { ok = openFileDialog.ShowDialog(); }
                catch (System.Exception ex)
                {
                    Serilog.Log.Warning(ex, "OpenFileDialog failed with initial directory '{dir}'; retrying with no initial directory", openFileDialog.InitialDirectory);
                    openFileDialog.InitialDirectory = null;
                    ok = openFileDialog.ShowDialog();
                }

                // Both cancel and null results fall through to return false.
                if (ok == true)
                {
                    // If a file was selected and path retrieved, then return true with path - else just return false;
                    if (!string.IsNullOrEmpty(openFileDialog.FileName))
                    {
                        var folder = Path.GetDirectoryName(openFileDialog.FileName);
                        if (!string.IsNullOrEmpty(folder))
                        {
                            appSettings.LastProjectFolder = folder;
                            zalrora.Settings.ApplicationSettings.SaveCurrentSettings();
                        }
                        return OpenProject(openFileDialog.FileName, openFileDialog.SafeFileName);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Error(ex, "Unable to return members of open file dialog (open project file or cancel)");
                zalrora.Helpers.WindowHelper.ShowMessageBox("Error occurred while attempting Open File Dialog in OpenProject()");
            }

            return false;
        }

        /// <summary>
        /// Add selected drawings from the project folder to the project - drawings already open are refreshed
        /// through the command system, all others are updated in the working database only
        /// </summary>
        internal static async Task AddDrawingsAsync()
        {
            if (zalrora.Runtime.Project.CurrentProjectFolder == null)
                return;

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Title = "Select AutoCAD Drawing Files to Refresh";
            openFileDialog.Multiselect = true;
            openFileDialog.Filter = "AutoCAD Design Drawing Files (*.dwg)|*.dwg";
            openFileDialog.ValidateNames = false;

            // Create project folder
            DirectoryInfo directoryProject = new DirectoryInfo(zalrora.Runtime.Project.CurrentProjectFolder);
            if (zalrora.Helpers.PathValidation.IsUsableDirectory(zalrora.Runtime.Project.CurrentProjectFolder, false))
                openFileDialog.InitialDirectory = zalrora.Runtime.Project.CurrentProjectFolder;

            bool anyUnknownFiles = false;
            bool? ok;
            try { ok = openFileDialog.ShowDialog(); }
            catch (System.Exception ex)
            {
                Serilog.Log.Warning(ex, StringLookup.LookupString(735333470), openFileDialog.InitialDirectory);
                openFileDialog.InitialDirectory = null;
                ok = openFileDialog.ShowDialog();
            }

            if (ok == true)
            {
                foreach (string filename in openFileDialog.FileNames)
                {
                    // Ensure file is within the project folder
                    if (directoryProject.GetFiles().Any(a => a.FullName.ToLower() == filename.ToLower()))
                    {
                        // Get if this is indeed open already - so we can refresh it - else we change working data to make the changes and skip;
                        bool attemptOpenClose = false;
                        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count > 0)
                        {
                            foreach (Autodesk.AutoCAD.ApplicationServices.Document openDrawing in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                            {
                                // An open document whose name matches is refreshed in place
                                // through the document handler, and the database-only sync is
                                // skipped.
                                if (openDrawing.Name.ToLower() == filename.ToLower())
                                {
                                    // Refresh this document - use command system to trigger all code changes
                                    await ProjectHelper.SyncDocumentAsync(openDrawing, false);
                                    try
                                    {
                                        ProjectDocumentHandler.EnsureIconBlocks(openDrawing);
                                        // The handler is removed before it is added so that
                                        // repeated refreshes do not attach it to CommandEnded more
                                        // than once.
                                        openDrawing.CommandEnded -= ProjectDocumentHandler.OnCommandEnded;
                                        openDrawing.CommandEnded += ProjectDocumentHandler.OnCommandEnded;
                                        ProjectDocumentHandler.RefreshIconIds(openDrawing);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        ErrorLogger.LogException(ex);
                                    }

                                    attemptOpenClose = true;
                                }
                            }
                        }
                        if (!attemptOpenClose)
                        {
                            // Not open already - just update changes in database
                            await ProjectHelper.SyncDrawingFileAsync(filename, false);
                        }

                        // Refresh the tracked project drawings
                        using (WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                        {
                            DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.ValidationScan);
                            // The tracked id set is reloaded after each file so that later files
                            // and the embed check see the drawing that was just added.
                            await workingDbModel.Drawings.LoadAsync();
                            LayoutCache.UpdateDrawingIds(workingDbModel.Drawings.Local.Select(a => a.DrawingId).ToList());
                        }
                    }
                    else
                    {
                        anyUnknownFiles = true;
                    }
                }

                if (anyUnknownFiles)
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox("At least one file selected was not found in this project folder and therefore will be ignored." + "\n", "Refresh Drawings", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            // Inform all listening for control update 
            zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
        }

        /// <summary>
        /// Add selected drawings from the project folder to the project (synchronous)
        /// </summary>
        internal static void AddDrawings()
        {
            if (zalrora.Runtime.Project.CurrentProjectFolder == null)
                return;

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Title = "Select AutoCAD Drawing Files to Refresh";
            openFileDialog.Multiselect = true;
            openFileDialog.Filter = "AutoCAD Design Drawing Files (*.dwg)|*.dwg";
            openFileDialog.ValidateNames = false;

            DirectoryInfo directoryProject = new DirectoryInfo(zalrora.Runtime.Project.CurrentProjectFolder);
            if (zalrora.Helpers.PathValidation.IsUsableDirectory(zalrora.Runtime.Project.CurrentProjectFolder, false))
                openFileDialog.InitialDirectory = zalrora.Runtime.Project.CurrentProjectFolder;

            bool anyUnknownFiles = false;
            bool? ok;
            try { ok = openFileDialog.ShowDialog(); }
            catch (System.Exception ex)
            {
                Serilog.Log.Warning(ex, StringLookup.LookupString(735333470), openFileDialog.InitialDirectory);
                openFileDialog.InitialDirectory = null;
                ok = openFileDialog.ShowDialog();
            }

            if (ok == true)
            {
                foreach (string filename in openFileDialog.FileNames)
                {
                    // Ensure file is within the project folder
                    if (directoryProject.GetFiles().Any(a => a.FullName.ToLower() == filename.ToLower()))
                    {
                        bool attemptOpenClose = false;
                        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count > 0)
                        {
                            foreach (Autodesk.AutoCAD.ApplicationServices.Document openDrawing in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                            {
                                if (openDrawing.Name.ToLower() == filename.ToLower())
                                {
                                    // Refresh this document - use command system to trigger all code changes
                                    ProjectHelper.RegisterDocumentDrawing(openDrawing, false);
                                    try
                                    {
                                        ProjectDocumentHandler.EnsureIconBlocks(openDrawing);
                                        openDrawing.CommandEnded -= ProjectDocumentHandler.OnCommandEnded;
                                        openDrawing.CommandEnded += ProjectDocumentHandler.OnCommandEnded;
                                        ProjectDocumentHandler.RefreshIconIds(openDrawing);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        ErrorLogger.LogException(ex);
                                    }

                                    attemptOpenClose = true;
                                }
                            }
                        }
                        if (!attemptOpenClose)
                        {
                            // Not open already - just update changes in database
                            ProjectHelper.RegisterDrawingFile(filename, false);
                        }

                        // Refresh the tracked project drawings
                        using (WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                        {
                            DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.ValidationScan);
                            workingDbModel.Drawings.Load();
                            LayoutCache.UpdateDrawingIds(workingDbModel.Drawings.Local.Select(a => a.DrawingId).ToList());
                        }
                    }
                    else
                    {
                        anyUnknownFiles = true;
                    }
                }

                if (anyUnknownFiles)
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox("At least one file selected was not found in this project folder and therefore will be ignored." + "\n", "Refresh Drawings", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            // Inform all listening for control update 
            zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
        }

        /// <summary>
        /// Refresh specific drawing in project to reflect changes to drawing (from db perspective)
        /// </summary>
        /// <param name="filelist">File paths to trigger refresh on one (or more) drawing in project</param>
        internal static async Task RegisterDrawingPathsAsync(System.Collections.Generic.List<string> filelist)
        {
            foreach (string filename in filelist)
            {
                // Get if this is indeed open already - so we can refresh it - else we change working data to make the changes and skip;
                bool attemptOpenClose = false;
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count > 0)
                {
                    // Every open document with a matching name is refreshed, not just the first
                    // one.
                    foreach (Autodesk.AutoCAD.ApplicationServices.Document openDrawing in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                    {
                        if (openDrawing.Name.ToLower() == filename.ToLower())
                        {
                            // Refresh this document - use command system to trigger all code changes
                            await ProjectHelper.SyncDocumentAsync(openDrawing, false);
                            try
                            {
                                ProjectDocumentHandler.EnsureIconBlocks(openDrawing);
                                openDrawing.CommandEnded -= ProjectDocumentHandler.OnCommandEnded;
                                openDrawing.CommandEnded += ProjectDocumentHandler.OnCommandEnded;
                                ProjectDocumentHandler.RefreshIconIds(openDrawing);
                            }
                            catch (System.Exception ex)
                            {
                                ErrorLogger.LogException(ex);
                            }

                            attemptOpenClose = true;
                        }
                    }
                }
                if (!attemptOpenClose)
                {
                    // Not open already - just update changes in database
                    await ProjectHelper.SyncDrawingFileAsync(filename, false);
                }

                using (WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.ValidationScan);
                    await workingDbModel.Drawings.LoadAsync();
                    var localDrawings = workingDbModel.Drawings.Local;
                    LayoutCache.UpdateDrawingIds(localDrawings.Select(a => a.DrawingId).ToList());
                }
                // Inform all listening for control update 
                zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
            }
        }

        /// <summary>
        /// Refresh specific drawings in project to reflect changes to drawing (synchronous)
        /// </summary>
        /// <param name="filelist">File paths to trigger refresh on one (or more) drawing in project</param>
        internal static void RegisterDrawingPaths(System.Collections.Generic.List<string> filelist)
        {
            foreach (string filename in filelist)
            {
                bool attemptOpenClose = false;
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count > 0)
                {
                    foreach (Autodesk.AutoCAD.ApplicationServices.Document openDrawing in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                    {
                        if (openDrawing.Name.ToLower() == filename.ToLower())
                        {
                            // Refresh this document - use command system to trigger all code changes
                            ProjectHelper.RegisterDocumentDrawing(openDrawing, false);
                            try
                            {
                                ProjectDocumentHandler.EnsureIconBlocks(openDrawing);
                                openDrawing.CommandEnded -= ProjectDocumentHandler.OnCommandEnded;
                                openDrawing.CommandEnded += ProjectDocumentHandler.OnCommandEnded;
                                ProjectDocumentHandler.RefreshIconIds(openDrawing);
                            }
                            catch (System.Exception ex)
                            {
                                ErrorLogger.LogException(ex);
                            }

                            attemptOpenClose = true;
                        }
                    }
                }
                if (!attemptOpenClose)
                {
                    // Not open already - just update changes in database
                    ProjectHelper.RegisterDrawingFile(filename, false);
                }

                using (WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.ValidationScan);
                    workingDbModel.Drawings.Load();
                    LayoutCache.UpdateDrawingIds(workingDbModel.Drawings.Local.Select(a => a.DrawingId).ToList());
                }
                // Inform all listening for control update 
                zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
            }
        }

        /// <summary>
        /// Add or Update existing drawing and check/add it to project
        /// </summary>
        /// <param name="filepath">Passed file to add to project</param>
        /// <param name="skipInsert">Flag indicating not to add a missing drawing to project (true) or to add it (false)</param>
        internal static void RegisterDrawingFile(string filepath, bool skipInsert)
        {
            try
            {
                // Reset to empty uid as conflicting uids would cause issue - and each instance needs a unique uid
                LayoutCache.CurrentId = System.Guid.Empty;
                System.Guid id = EmptyState.GetDrawingId(filepath);

                // Not part of a project
                if (ProjectHelper.LocalProjectFilePath == null)
                    return;

                ProjectHelper.UpsertDrawingRecord(filepath, id, skipInsert);

                // Update uid from new working database value
                LayoutCache.CurrentId = EmptyState.GetDrawingId(filepath);
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Add or Update existing drawing and check/add it to project
        /// </summary>
        /// <param name="document">Drawing document to add to project</param>
        /// <param name="skipInsert">Flag indicating not to add a missing drawing to project (true) or to add it (false)</param>
        internal static void RegisterDocumentDrawing(Autodesk.AutoCAD.ApplicationServices.Document document, bool skipInsert)
        {
            try
            {
                // Reset to empty uid as conflicting uids would cause issue - and each instance needs a unique uid
                LayoutCache.CurrentId = System.Guid.Empty;
                System.Guid id = EmptyState.GetDrawingId(document);

                // Not part of a project
                if (ProjectHelper.LocalProjectFilePath == null)
                    return;

                ProjectHelper.UpsertDrawingRecord(document.Name, id, skipInsert);

                // Update uid from new working database value
                LayoutCache.CurrentId = EmptyState.GetDrawingId(document);
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Add or Update drawing in project
        /// </summary>
        /// <param name="filepath">path of drawing to add or update</param>
        /// <param name="id">drawing uid</param>
        /// <param name="skipInsert">flag indicating not to add a drawing record missing from the working database (true) or to add it (false)</param>
        private static void UpsertDrawingRecord(string filepath, System.Guid id, bool skipInsert)
        {
            // Only use guid if file path is rooted
            if (id == System.Guid.Empty || !System.IO.Path.IsPathRooted(filepath))
                return;

            try
            {
                // A full folder scan runs before every upsert, so flags are fresh before matching.
                // A failed scan is logged and the upsert continues.
                ProjectHelper.MarkMissingDrawings(new Progress<ProjectHelper.ValidationProgress>(a => { }), zalrora.Runtime.Project.CurrentProjectFolder);
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException(ex);
            }

            FileInfo fileInfo = new FileInfo(filepath);

            DirectoryInfo directoryProject = new DirectoryInfo(zalrora.Runtime.Project.CurrentProjectFolder);
            string drawingPath = ProjectHelper.MakeRelativePath(directoryProject.FullName + @"\", fileInfo.FullName.ToLower());

            // The drawing is handled only if a file with the same name exists at the top level of
            // the project folder. Otherwise no record changes, but SaveChanges still saves nothing
            // new.
            bool drawingExists = directoryProject.GetFiles().Any(a => Path.GetFileName(a.FullName).ToLower() == fileInfo.Name.ToLower());

            // Load existing working drawings
            using (var workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
            {
                DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.ValidationScan);
                workingDbModel.Drawings.Load();
                var gatheredDrawings = workingDbModel.Drawings.Local;

                // Look for matching drawing in working drawings on Filename only (case insensitive)
                if (drawingExists)
                {
                    // Records with a null path would throw inside these lookups and be caught by
                    // the caller's handler.
                    var namedDrawing = gatheredDrawings.FirstOrDefault(a => Path.GetFileName(a.Path).ToLower() == fileInfo.Name.ToLower());
                    var currentDrawing = gatheredDrawings.FirstOrDefault(a => a.Path.ToLower() == drawingPath);

                    if (currentDrawing != null)
                    {
                        // Drawing found by name in db and by path - so can just refresh record
                        if (namedDrawing == currentDrawing && (namedDrawing.IsMissing == false || !currentDrawing.IsMissing == false))
                        {
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).IsMissing = false;
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).IsRemoved = false;
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).Path = drawingPath;
                        }
                        else if (namedDrawing != currentDrawing && currentDrawing.IsMissing == true)
                        {
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).IsMissing = false;
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).IsRemoved = false;
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).Path = drawingPath;
                        }
                        else if (namedDrawing != currentDrawing && currentDrawing.IsMissing == false)
                        {
                            // Named drawing exists already on same path between both drawings - better to get new guid for this drawing - shouldn't happen but good to prevent asap - better to have twice the drawings than broken linkage to plans' etc
                            id = EmptyState.GetDrawingId(fileInfo.FullName, System.Guid.NewGuid(), null);
                            if (id == System.Guid.Empty)
                            {
                                Serilog.Log.Warning("Could not generate valid uid for drawing [{fn}] - uid not set on AutoCAD Drawing", fileInfo.Name);
                            }
                            else
                            {
                                if (!skipInsert)
                                {
                                    // Add drawing in project db
                                    var newDrawing = new Drawing()
                                    {
                                        DrawingId = id,
                                        Elevation = 0.0m,
                                        IsMissing = false,
                                        IsRemoved = false,
                                        Path = drawingPath
                                    };
                                    workingDbModel.Drawings.Add(newDrawing);
                                }
                            }
                        }
                    }
                    else if (namedDrawing != null)
                    {
                        // Named drawing found on another path - better to get correct guid and update record
                        if (EmptyState.GetDrawingId(fileInfo.FullName, namedDrawing.DrawingId, null) == System.Guid.Empty)
                        {
                            Serilog.Log.Warning("Could not generate valid uid for drawing [{fn}] using uid [{uid}] - uid not set on AutoCAD Drawing", fileInfo.Name, namedDrawing.DrawingId);
                        }
                        else
                        {
                            namedDrawing.IsMissing = false;
                            namedDrawing.IsRemoved = false;
                            namedDrawing.Path = drawingPath;
                        }
                    }
                    // drawing not found in db at all - better to get guid and add to db
                    else if (!skipInsert)
                    {
                        // Add drawing in project db
                        var newDrawing = new Drawing()
                        {
                            DrawingId = id,
                            Elevation = 0.0m,
                            IsMissing = false,
                            IsRemoved = false,
                            Path = drawingPath
                        };
                        workingDbModel.Drawings.Add(newDrawing);
                    }
                }

                workingDbModel.SaveChanges();
            }
        }

        /// <summary>
        /// Validate each drawing in a projects working data and try to look for new path if missing - this is path and missing validation only (synchronous).
        /// </summary>
        /// <param name="progress">Passed progress class (when using progress bar window) else null</param>
        /// <param name="projectFolder">Current projects project path option</param>
        internal static void MarkMissingDrawings(System.IProgress<ValidationProgress> progress, string projectFolder)
        {
            if (!string.IsNullOrEmpty(projectFolder))
            {
                // Load existing working drawings
                using (WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.ValidationScan);
                    workingDbModel.Drawings.Load();

                    // Assume all missing
                    var drawingsLocal = workingDbModel.Drawings.Local;
                    foreach (var drawing in drawingsLocal)
                    {
                        drawing.IsMissing = true;
                    }

                    // Loop through all DWG's in project folder and update drawings table with current details
                    DirectoryInfo directoryProject = new DirectoryInfo(projectFolder);
                    var infoDrawingFiles = directoryProject.GetFiles("*.dwg");
                    int i = 0;
                    foreach (FileInfo infoDrawingFile in infoDrawingFiles)
                    {
                        if (progress != null)
                            progress.Report(new ValidationProgress() { Maximum = infoDrawingFiles.Count(), Filename = infoDrawingFile.Name, Value = i });

                        // Relative path from Project Directory based on configured project directory
                        string drawingPath = ProjectHelper.MakeRelativePath(directoryProject.FullName + @"\", infoDrawingFile.FullName.ToLower());

                        // Look for matching drawing in working drawings on Filename only (case insensitive)
                        if (drawingsLocal.Any(a => a.Path != null && Path.GetFileName(a.Path).ToLower() == infoDrawingFile.Name.ToLower()))
                        {
                            var drawing = drawingsLocal.First(a => a.Path != null && Path.GetFileName(a.Path).ToLower() == infoDrawingFile.Name.ToLower());
                            drawing.IsMissing = false;
                            drawing.IsRemoved = false;
                            drawing.Path = drawingPath;
                        }
                        i++;
                    }

                    // Verify each drawing and mark state
                    foreach (var drawing in drawingsLocal)
                    {
                        string path = drawing.Path;

                        if (!Path.IsPathRooted(path))
                        {
                            path = Path.Combine(directoryProject.FullName, drawing.Path);
                            path = Path.GetFullPath(path);
                        }

                        if (File.Exists(path))
                        {
                            drawing.IsMissing = false;
                            drawing.IsRemoved = false;
                        }
                    }

                    workingDbModel.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Add or Update a drawing file in the project
        /// </summary>
        /// <param name="filepath">Full path of drawing to add or update</param>
        /// <param name="skipInsert">Flag indicating not to add a missing drawing to project (true) or to add it (false)</param>
        internal static async Task SyncDrawingFileAsync(string filepath, bool skipInsert)
        {
            try
            {
                // Reset to empty uid as conflicting uids would cause issue - and each instance needs a unique uid
                LayoutCache.CurrentId = System.Guid.Empty;
                System.Guid uid = EmptyState.GetDrawingId(filepath);

                // Not part of a project
                if (ProjectHelper.LocalProjectFilePath == null)
                    return;

                await ProjectHelper.UpsertDrawingRecordAsync(filepath, uid, skipInsert);

                // Update uid from new working database value
                LayoutCache.CurrentId = EmptyState.GetDrawingId(filepath);
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Add or Update an open drawing document in the project
        /// </summary>
        /// <param name="doc">Drawing document to add or update</param>
        /// <param name="skipInsert">Flag indicating not to add a missing drawing to project (true) or to add it (false)</param>
        internal static async Task SyncDocumentAsync(Autodesk.AutoCAD.ApplicationServices.Document doc, bool skipInsert)
        {
            try
            {
                // Reset to empty uid as conflicting uids would cause issue - and each instance needs a unique uid
                LayoutCache.CurrentId = System.Guid.Empty;
                System.Guid Oid = EmptyState.GetDrawingId(doc);

                // Not part of project
                if (ProjectHelper.LocalProjectFilePath == null)
                    return;

                await ProjectHelper.UpsertDrawingRecordAsync(doc.Name, Oid, skipInsert);

                // Update uid from new working database value
                LayoutCache.CurrentId = EmptyState.GetDrawingId(doc);
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Add or Update drawing in project
        /// </summary>
        /// <param name="filepath">drawing path (full) to add or update</param>
        /// <param name="id">drawing uid</param>
        /// <param name="skipInsert">flag indicating not to add a drawing record missing from the working database (true) or to add it (false)</param>
        private static async Task UpsertDrawingRecordAsync(string filepath, System.Guid id, bool skipInsert)
        {
            // Only use guid if file path is rooted
            if (id == System.Guid.Empty || !System.IO.Path.IsPathRooted(filepath))
                return;

            try
            {
                await ProjectHelper.ValidateDrawingsAsync(new Progress<ProjectHelper.ValidationProgress>(a => { }), zalrora.Runtime.Project.CurrentProjectFolder);
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException(ex);
            }

            FileInfo fileInfo = new FileInfo(filepath);

            DirectoryInfo directoryProject = new DirectoryInfo(zalrora.Runtime.Project.CurrentProjectFolder);
            string drawingPath = ProjectHelper.MakeRelativePath(directoryProject.FullName + @"\", fileInfo.FullName.ToLower());

            bool drawingExists = directoryProject.GetFiles().Any(a => Path.GetFileName(a.FullName).ToLower() == fileInfo.Name.ToLower());

            // Load existing working drawings
            using (var workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
            {
                DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.ValidationScan);
                await workingDbModel.Drawings.LoadAsync();
                var gatheredDrawings = workingDbModel.Drawings.Local;

                // Look for matching drawing in working drawings on Filename only (case insensitive)
                if (drawingExists)
                {
                    var namedDrawing = gatheredDrawings.FirstOrDefault(a => Path.GetFileName(a.Path).ToLower() == fileInfo.Name.ToLower());
                    var currentDrawing = gatheredDrawings.FirstOrDefault(a => a.Path.ToLower() == drawingPath);

                    if (currentDrawing != null)
                    {
                        // Drawing found by name in db and by path - so can just refresh record
                        if (namedDrawing == currentDrawing && (namedDrawing.IsMissing == false || !currentDrawing.IsMissing == false))
                        {
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).IsMissing = false;
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).IsRemoved = false;
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).Path = drawingPath;
                        }
                        else if (namedDrawing != currentDrawing && currentDrawing.IsMissing == true)
                        {
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).IsMissing = false;
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).IsRemoved = false;
                            workingDbModel.Drawings.Local.First(a => a == currentDrawing).Path = drawingPath;
                        }
                        else if (namedDrawing != currentDrawing && currentDrawing.IsMissing == false)
                        {
                            // Named drawing exists already on same path between both drawings - better to get new guid for this drawing - shouldn't happen but good to prevent asap - better to have twice the drawings than broken linkage to plans' etc
                            id = EmptyState.GetDrawingId(fileInfo.FullName, System.Guid.NewGuid(), null);
                            if (id == System.Guid.Empty)
                            {
                                Serilog.Log.Warning("Could not generate valid uid for drawing [{fn}] - uid not set on AutoCAD Drawing", fileInfo.Name);
                            }
                            else
                            {
                                if (!skipInsert)
                                {
                                    // Add drawing in project db
                                    var newDrawing = new Drawing()
                                    {
                                        DrawingId = id,
                                        Elevation = 0.0m,
                                        IsMissing = false,
                                        IsRemoved = false,
                                        Path = drawingPath
                                    };
                                    workingDbModel.Drawings.Add(newDrawing);
                                }
                            }
                        }
                    }
                    else if (namedDrawing != null)
                    {
                        // Named drawing found on another path - better to get correct guid and update record
                        if (EmptyState.GetDrawingId(fileInfo.FullName, namedDrawing.DrawingId, null) == System.Guid.Empty)
                        {
                            Serilog.Log.Warning("Could not generate valid uid for drawing [{fn}] using uid [{uid}] - uid not set on AutoCAD Drawing", fileInfo.Name, namedDrawing.DrawingId);
                        }
                        else
                        {
                            namedDrawing.IsMissing = false;
                            namedDrawing.IsRemoved = false;
                            namedDrawing.Path = drawingPath;
                        }
                    }
                    // drawing not found in db at all - better to get guid and add to db
                    else if (!skipInsert)
                    {
                        // Add drawing in project db
                        var newDrawing = new Drawing()
                        {
                            DrawingId = id,
                            Elevation = 0.0m,
                            IsMissing = false,
                            IsRemoved = false,
                            Path = drawingPath
                        };
                        workingDbModel.Drawings.Add(newDrawing);
                    }
                }

                workingDbModel.SaveChanges();
            }
        }

        /// <summary>
        /// Open an AutoCAD Design project
        /// </summary>
        /// <param name="path">Path of project file to open</param>
        /// <param name="projectName">Name of project file to open</param>
        /// <returns>Flag indicating opened project file (true) or not (false)</returns>
        public static bool OpenProject(string path, string projectName)
        {
            // Reopening the project that is already loaded is a no-op. The comparison is exact and
            // case-sensitive.
            if (ProjectHelper.LocalProjectFilePath == path)
                return true;

            // The call after BeginProjectSwitch is paired with EndProjectSwitch in finally, so EndProjectSwitch runs however the open
            // ends.
            AssistantEngineHost.BeginProjectSwitch(projectName);
            try
            {
                return _OpenProject(path, projectName);
            }
            finally
            {
                AssistantEngineHost.EndProjectSwitch();
            }
        }
        /// <summary>
        /// Open an AutoCAD Design project - private implementation
        /// </summary>
        /// <param name="path">Path to project file to open</param>
        /// <param name="projectName">Name of project file</param>
        /// <returns>Flag indicating opened (true) or failed to open (false)</returns>
        private static bool _OpenProject(string path, string projectName)
        {
            using (JalnenexProgressDialog jalnenexProgressDialog = new JalnenexProgressDialog())
            {
                jalnenexProgressDialog.AutoClose = false;
                jalnenexProgressDialog.CancelButton = false;
                jalnenexProgressDialog.Marquee = false;
                jalnenexProgressDialog.ShowTimeRemaining = false;
                jalnenexProgressDialog.CompactPaths = true;
                jalnenexProgressDialog.Show();

                jalnenexProgressDialog.Title = "Project " + projectName;
                jalnenexProgressDialog.Line1 = "Opening project file.";
                jalnenexProgressDialog.Line2 = path;
                jalnenexProgressDialog.Maximum = 10;

                Stopwatch stopwatchGlobal = Stopwatch.StartNew();
                Stopwatch stopwatch = Stopwatch.StartNew();

                try
                {
                    jalnenexProgressDialog.Line3 = "Creating working database template";
                    WorkingDbDataSourceHelper.ValidateWorkingDatabase(true);
                    Log.Information("Working database template created in {0}ms", stopwatch.ElapsedMilliseconds);

                    // This drives the EF Core model build. Doing it now, on the main
                    // thread with no concurrent interop, avoids the lazy build firing under contention
                    // when the background AutoCAD start-up components hit the database in parallel.
                    stopwatch.Restart();
                    jalnenexProgressDialog.Line3 = "Preparing database model";
                    WorkingDbDataSourceHelper.WarmUpWorkingDatabase();
                    Log.Information("Database model primed in {0}ms", stopwatch.ElapsedMilliseconds);

                    stopwatch.Restart();
                    jalnenexProgressDialog.Value++;

                    // Dispose of existing project and then any remaining working tables in the working database
                    if (ProjectHelper.LocalProjectFilePath != null)
                    {
                        jalnenexProgressDialog.Line3 = "Closing existing project";
                        // The old project is closed with a prompt and without cancel, and the
                        // result is ignored. Loading carries on even if the user declines or the
                        // save fails.
                        ProjectHelper.CloseProject(true, false);
                        Log.Information("Closed existing project in {0}ms", stopwatch.ElapsedMilliseconds);
                        stopwatch.Restart();
                        jalnenexProgressDialog.Value++;
                    }

                    // Ensure working db is empty before loading anything into it as could still be left over
                    WorkingDbDataSourceHelper.ClearWorkingDatabase();
                    Log.Information("Cleared working database data in {0}ms", stopwatch.ElapsedMilliseconds);
                    stopwatch.Restart();

                    // Load data from project file into working database
                    jalnenexProgressDialog.Line3 = "Loading database from file";
                    // On a load failure the dialog is closed before the message box is shown, so
                    // the message is not hidden behind it.
                    if (!jalnenex.ProjectFileHandler.LoadIntoWorkingDatabase(path, SettingsHelper.CurrentProjectSettings.BackupFileSaveQty))
                    {
                        jalnenexProgressDialog.Close();
                        zalrora.Helpers.WindowHelper.ShowMessageBox("Unable to load project from file." + Environment.NewLine + Environment.NewLine + "Please refer to the Plugin Log file for more details (if app log option is enabled).", "Load Project Failure", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                        return false;
                    }
                    Log.Information("Loaded project into working database from file in {0}ms", stopwatch.ElapsedMilliseconds);
                    stopwatch.Restart();
                    jalnenexProgressDialog.Value++;

                    jalnenexProgressDialog.Line3 = "Updating database";
                    ProjectHelper.WarmCache();
                    Log.Information("Data integrity check completed in {0}ms", stopwatch.ElapsedMilliseconds);
                    stopwatch.Restart();
                    jalnenexProgressDialog.Value++;

                    // Ensure path is rooted etc - as we can save as relative path in project files
                    path = System.IO.Path.ChangeExtension(path, StringLookup.LookupString(735372097));
                    ProjectHelper.LocalProjectFilePath = path;

                    // If project file doesn't currently exist then we save to update older project versions
                    if (!File.Exists(ProjectHelper.LocalProjectFilePath))
                    {
                        ProjectHelper.SaveProject();
                    }

                    // Load project settings and ensure the project options and project info exist
                    ProjectHelper.EnsureProjectOptions(projectName);

                    Log.Information("Validated coversheets in incoming project in {0}ms", stopwatch.ElapsedMilliseconds);
                    stopwatch.Restart();
                    jalnenexProgressDialog.Value++;

                    jalnenexProgressDialog.Line3 = "Validating drawings";
                    jalnenexProgressDialog.Value++;

                    // Validate drawing path matches expected path
                    jalnenexProgressDialog.Line3 = "Validating opened drawings";
                    if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count > 0)
                    {
                        foreach (Autodesk.AutoCAD.ApplicationServices.Document openDrawing in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                        {
                            // skipInsert is true here, so open drawings are matched to records but
                            // drawings outside the project are not added.
                            ProjectHelper.RegisterDocumentDrawing(openDrawing, true);
                            Log.Information("Drawing [{path}] validated in {0}ms", openDrawing.Name, stopwatch.ElapsedMilliseconds);
                            stopwatch.Restart();
                        }
                    }

                    try
                    {
                        // This re-registers the current document last, so LayoutCache.CurrentId
                        // ends up set for the active drawing.
                        ProjectHelper.RegisterDocumentDrawing(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument, true);
                        Log.Information("Current tab validated in {0}ms", stopwatch.ElapsedMilliseconds);
                        stopwatch.Restart();
                    }
                    catch (System.Exception ex)
                    {
                        ErrorLogger.LogException(ex);
                    }

                    // This may fail due to Cover Sheets attempting to refer to title block info held within any number of other drawings that may not be part of the project
                    try
                    {
                        int problemCoversheets = RevisionQueries.SyncCoverSheets();
                        Log.Information("All linked cover sheets validated in {0}ms", stopwatch.ElapsedMilliseconds, problemCoversheets);
                        stopwatch.Restart();

                        string coversheetSyncWarning = zalrora.Helpers.CoverSheetFields.OpenSyncProblem(problemCoversheets);
                        if (coversheetSyncWarning != null)
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + coversheetSyncWarning + "\n");
                    }
                    catch (System.Exception ex)
                    {
                        ErrorLogger.LogException(ex);
                    }

                    jalnenexProgressDialog.Value++;

                    jalnenexProgressDialog.Line3 = "Opening locates pallete";
                    PalleteHelper.CreateOrShowPalette(0);
                    Log.Information("Locates pallete updated in {0}ms", stopwatch.ElapsedMilliseconds);
                    stopwatch.Restart();

                    zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
                    jalnenexProgressDialog.Value++;

                    zalrora.UI.Events.EventsHelper.RaiseProjectStatusChangeEvent(zalrora.Runtime.Project.LocalProjectFilePath);
                    Log.Information("Completed project load in {0}ms", stopwatchGlobal.ElapsedMilliseconds);
                    return true;
                }
                catch (System.Exception ex)
                {
                    ErrorLogger.LogException(ex);
                    Log.Information("Completed project load in {0}ms with exception", stopwatchGlobal.ElapsedMilliseconds);
                    zalrora.Helpers.WindowHelper.ShowMessageBox("Unable to open project file due to error: " + ex.Message + "\n\n" + (ex.InnerException != null ? ex.InnerException.ToString() : string.Empty), "Load Project Failure", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                }
                // This is reached only after the catch. The success path returns from inside the
                // using block, and the dialog is disposed there.
                jalnenexProgressDialog.Close();
            }
            return false;
        }

        /// <summary>
        /// Load the project settings and ensure the working database holds the project options and project info
        /// </summary>
        /// <param name="projectName">Name of the project used for a new project info record</param>
        private static void EnsureProjectOptions(string projectName)
        {
            try
            {
                // If the settings cannot be read, defaults are used so that the options record
                // below can still be built.
                SettingsHelper.CurrentProjectSettings = SettingsHelper.GetProjectSettings();
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException(ex);
                SettingsHelper.CurrentProjectSettings = new ProjectSettings();
            }

            using (WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
            {
                if (workingDbModel.Options.FirstOrDefault() == null)
                {
                    workingDbModel.Options.Add(new Option()
                    {
                        OptionId = 1,
                        Units = (int)SettingsHelper.CurrentProjectSettings.UnitsValueEnum,
                        Delimiter = SettingsHelper.CurrentProjectSettings.Delimiter,
                        ShowWirepathLabelAtDevices = SettingsHelper.CurrentProjectSettings.AddMissingWirepaths,
                        ShowQtyInWireLabel = SettingsHelper.CurrentProjectSettings.ShowQtyInWireLabel,
                        WireOveragePercent = SettingsHelper.CurrentProjectSettings.WireOveragePercent,
                        Font = StringLookup.LookupString(735337143),
                        IsBold = false,
                        IsNumeric = false
                    });
                }
                else
                {
                    // An existing options record keeps its values, and its delimiter takes the
                    // place of the one in the loaded settings.
                    ProjectHelper.ApplyDelimiterSetting(workingDbModel.Options.First());
                }

                if (workingDbModel.ProjectInfos.FirstOrDefault() == null)
                {
                    workingDbModel.ProjectInfos.Add(new jalnenex.workingdb.ProjectInfo()
                    {
                        ProjectId = System.Guid.NewGuid(),
                        ProjectCreatedDate = System.DateTime.Now,
                        ProjectName = projectName
                    });
                }

                // The database is written only when a default record was added.
                if (workingDbModel.ChangeTracker.HasChanges())
                    workingDbModel.SaveChanges();
            }
        }

        /// <summary>
        /// Apply the delimiter stored in the project options to the current project settings (if different)
        /// </summary>
        /// <param name="option">Project options record</param>
        internal static void ApplyDelimiterSetting(Option option)
        {
            string delimiter = option?.Delimiter ?? string.Empty;
            ProjectSettings settings = SettingsHelper.CurrentProjectSettings;
            // A null delimiter on either side counts as empty. Only an ordinal difference changes
            // the setting.
            if (settings == null || string.Equals(settings.Delimiter ?? string.Empty, delimiter, StringComparison.Ordinal))
                return;

            Log.Information(StringLookup.LookupString(735337100), settings.Delimiter ?? StringLookup.LookupString(735337010), delimiter);
            settings.Delimiter = delimiter;
        }

        /// <summary>
        /// Warm the entity cache from the working database of the loaded project.
        /// </summary>
        private static void WarmCache()
        {
            try
            {
                // Get cache provider
                var cacheProvider = ServiceLocator.GetService<ICacheProvider>();

                if (cacheProvider == null)
                {
                    Log.Warning("Cache provider not registered - skipping cache warming");
                    return;
                }

                using (var workingDbContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(workingDbContext, TimeoutType.StartupWarmup);
                    Log.Information("Warming cache...");

                    // Use Task.Run to avoid deadlock, then block on the result
                    Task.Run(async () => await cacheProvider.InitializeAsync(workingDbContext)).GetAwaiter().GetResult();

                    // Log statistics
                    var stats = cacheProvider.GetStatistics();
                    Log.Information("Cache warming complete:");
                    Log.Information("  Total entities cached: {Count}", stats.TotalEntities);
                    Log.Information("  Cache uptime: {Uptime}s", stats.Uptime.TotalSeconds);
                    Log.Information("  Approximate memory: {MemoryMB} MB", stats.ApproximateMemoryUsageMB);
                    Log.Information("  Cache hit rate: {HitRate}%", stats.HitRate);
                }
            }
            catch (System.Exception ex)
            {
                // A failed warm-up is logged and the project load continues.
                Log.Error(ex, "Failed to warm cache during project load: {Message}", ex.Message);
                // Don't throw - cache warming failure shouldn't prevent project from loading
            }
        }

        /// <summary>
        /// Dispose of cache provider on project close (if cache provider is set)
        /// </summary>
        private static void DisposeCacheProvider()
        {
            try
            {
                // Retrieve the registered cache provider from the service locator (if registered)
                var cacheProvider = ServiceLocator.GetService<ICacheProvider>();
                if (cacheProvider != null)
                {
                    Log.Information("Disposing of cache provider...");
                    cacheProvider.Dispose();
                    Log.Information("Cache provider disposed...");
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Failed to dispose of cache during project close: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Write a backup of the passed project file into the app dictionary of the active drawing: the segmented
        /// backup record, a save stamp, the project file name, the block definitions, device detail files,
        /// template files and project images. Binary data is stripped from the project file while the backup
        /// record is built and restored afterwards. Never throws - failures are logged.
        /// </summary>
        /// <param name="projectFile">The project file to embed.</param>
        /// <returns>Flag indicating backup embedded (true) or not (false)</returns>
        private static bool EmbedDrawingBackup(ProjectFile projectFile)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                if (!SettingsHelper.CurrentProjectSettings.EmbedDrawingBackup)
                    return false;

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
                if (doc == null)
                    return false;

                // The embed is limited to drawings whose current id is in the tracked project
                // drawing set. A null set counts as not tracked.
                if (LayoutCache.GetDrawingIds() == null || !LayoutCache.GetDrawingIds().Contains(LayoutCache.CurrentId))
                    return false;

                // Split each blob out of its owner for the duration of the build only
                var blockBlobs = new Dictionary<Guid, (byte[] Definition, byte[] Image, byte[] ImageL)>();
                foreach (var block in projectFile.DefaultBlockDefinitions)
                {
                    byte[] definition = block.BlockDefinition;
                    byte[] image = block.BlockImage;
                    byte[] imageL = block.BlockImage_L;

                    // Only owners that have some binary data are recorded. Each null section is
                    // stored as an empty array, because PackBackupSegments reads .Length and would
                    // fail on null.
                    if ((definition != null && definition.Length != 0) || (image != null && image.Length != 0) || (imageL != null && imageL.Length != 0))
                    {
                        blockBlobs[block.BlockId] = (definition ?? Array.Empty<byte>(), image ?? Array.Empty<byte>(), imageL ?? Array.Empty<byte>());
                        block.BlockDefinition = Array.Empty<byte>();
                        block.BlockImage = Array.Empty<byte>();
                        block.BlockImage_L = Array.Empty<byte>();
                    }
                }

                var deviceBlobs = new Dictionary<Guid, byte[]>();
                foreach (var detail in projectFile.DeviceDetails)
                {
                    if (detail.FileBytes != null && detail.FileBytes.Length != 0)
                    {
                        deviceBlobs[detail.DetailId] = detail.FileBytes;
                        detail.FileBytes = Array.Empty<byte>();
                    }
                }

                var templateBlobs = new Dictionary<Guid, byte[]>();
                foreach (var templateFile in projectFile.TemplateFiles)
                {
                    if (templateFile.FileBytes != null && templateFile.FileBytes.Length != 0)
                    {
                        templateBlobs[templateFile.TemplateFileId] = templateFile.FileBytes;
                        templateFile.FileBytes = Array.Empty<byte>();
                    }
                }

                var projectInfoImages = new Dictionary<string, byte[]>();
                var projectInfo = projectFile.ProjectInfo?.FirstOrDefault();
                if (projectInfo != null)
                {
                    if (projectInfo.ProjectSiteMapImage != null && projectInfo.ProjectSiteMapImage.Length != 0) { projectInfoImages["ProjectSiteMapImage"] = projectInfo.ProjectSiteMapImage; projectInfo.ProjectSiteMapImage = Array.Empty<byte>(); }
                    if (projectInfo.ContractorLogoImage != null && projectInfo.ContractorLogoImage.Length != 0) { projectInfoImages["ContractorLogoImage"] = projectInfo.ContractorLogoImage; projectInfo.ContractorLogoImage = Array.Empty<byte>(); }
                    if (projectInfo.ClientLogoImage != null && projectInfo.ClientLogoImage.Length != 0) { projectInfoImages["ClientLogoImage"] = projectInfo.ClientLogoImage; projectInfo.ClientLogoImage = Array.Empty<byte>(); }
                }

                byte[] backupBytes;
                // The restore runs in finally so the caller's ProjectFile gets its binary data
                // back even when serialisation throws. Without it the caller would keep an object
                // with empty blobs.
                try
                {
                    backupBytes = MsgPackFileHandler.CreateDrawingBackupBytes(projectFile);
                }
                finally
                {
                    // Restore the stripped blobs to their owners
                    foreach (var block in projectFile.DefaultBlockDefinitions)
                    {
                        // Blocks that had no data were never added to the dictionary, so they keep
                        // their original values here.
                        if (blockBlobs.TryGetValue(block.BlockId, out var blobs))
                        {
                            block.BlockDefinition = blobs.Definition;
                            block.BlockImage = blobs.Image;
                            block.BlockImage_L = blobs.ImageL;
                        }
                    }
                    foreach (var detail in projectFile.DeviceDetails)
                    {
                        if (deviceBlobs.TryGetValue(detail.DetailId, out byte[] fileBytes))
                            detail.FileBytes = fileBytes;
                    }
                    foreach (var templateFile in projectFile.TemplateFiles)
                    {
                        if (templateBlobs.TryGetValue(templateFile.TemplateFileId, out byte[] fileBytes))
                            templateFile.FileBytes = fileBytes;
                    }
                    if (projectInfo != null)
                    {
                        if (projectInfoImages.TryGetValue("ProjectSiteMapImage", out byte[] siteMap))
                            projectInfo.ProjectSiteMapImage = siteMap;
                        if (projectInfoImages.TryGetValue("ContractorLogoImage", out byte[] contractorLogo))
                            projectInfo.ContractorLogoImage = contractorLogo;
                        if (projectInfoImages.TryGetValue("ClientLogoImage", out byte[] clientLogo))
                            projectInfo.ClientLogoImage = clientLogo;
                    }
                }

                long buildMs = stopwatch.ElapsedMilliseconds;

                using (doc.LockDocument())
                {
                    var db = doc.Database;
                    using (Transaction tx = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            // All writes share one transaction under a document lock. An abort on
                            // any early exit or exception leaves the drawing's dictionary as it
                            // was.
                            DBDictionary appDictionary = XRecordHelper.GetAppDictionary(db, tx);
                            if (appDictionary == null)
                            {
                                Log.Warning("[embedprt] App dictionary unavailable; skipping embed");
                                tx.Abort();
                                return false;
                            }

                            // The main backup record is required. If it cannot be written the
                            // transaction is aborted and nothing is embedded, unlike the optional
                            // records below.
                            if (!XRecordHelper.WriteSegmentedData(appDictionary, tx, backupBytes, StringLookup.LookupString(735375671)))
                            {
                                Log.Warning("[embedprt] Failed to write backup XRecord into drawing; aborting");
                                tx.Abort();
                                return false;
                            }

                            long writeMs = stopwatch.ElapsedMilliseconds;
                            bool anyFailed = false;

                            if (!XRecordHelper.WriteXRecordToDict(appDictionary, tx, Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString(StringLookup.LookupString(735338260))), StringLookup.LookupString(735375644)))
                            {
                                Log.Warning(StringLookup.LookupString(735338348));
                                anyFailed = true;
                            }

                            if (!XRecordHelper.WriteXRecordToDict(appDictionary, tx, Encoding.UTF8.GetBytes(!string.IsNullOrEmpty(LocalProjectFilePath) ? Path.GetFileName(LocalProjectFilePath) : string.Empty), StringLookup.LookupString(735375743)))
                            {
                                Log.Warning(StringLookup.LookupString(735338333));
                                anyFailed = true;
                            }

                            if (!XRecordHelper.WriteXRecordToDict(appDictionary, tx, Encoding.UTF8.GetBytes(!string.IsNullOrEmpty(LocalProjectFilePath) ? Path.GetFileNameWithoutExtension(LocalProjectFilePath) : string.Empty), StringLookup.LookupString(735375704)))
                            {
                                Log.Warning(StringLookup.LookupString(735338115));
                                anyFailed = true;
                            }

                            // Rewrite all binary records unless the drawing is marked as already holding them
                            bool rewriteAll = true;
                            if (appDictionary.Contains(StringLookup.LookupString(735338236)))
                            {
                                try
                                {
                                    ObjectId markerId = appDictionary.GetAt(StringLookup.LookupString(735338236));
                                    Xrecord marker = tx.GetObject(markerId, OpenMode.ForRead) as Xrecord;
                                    if (marker != null)
                                    {
                                        using (ResultBuffer data = marker.Data)
                                        {
                                            if (data != null)
                                            {
                                                TypedValue[] values = data.AsArray();
                                                if (values.Length != 0)
                                                {
                                                    byte[] markerBytes = values[0].Value as byte[];
                                                    if (markerBytes != null)
                                                        rewriteAll = Encoding.UTF8.GetString(markerBytes) != StringLookup.LookupString(735338201);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    rewriteAll = true;
                                }
                            }

                            int blocksWritten = 0;
                            int blocksSkipped = 0;
                            foreach (var block in blockBlobs)
                            {
                                string key = StringLookup.LookupString(735375364) + block.Key.ToString(StringLookup.LookupString(735472863));
                                if (!rewriteAll && appDictionary.Contains(key))
                                {
                                    blocksSkipped++;
                                }
                                else
                                {
                                    byte[] packed = PackBackupSegments(block.Value.Definition, block.Value.Image, block.Value.ImageL);
                                    if (!XRecordHelper.WriteXRecordToDict(appDictionary, tx, packed, key))
                                    {
                                        Log.Warning(StringLookup.LookupString(735338193), key);
                                        anyFailed = true;
                                    }
                                    // Even a failed write is counted as written. The failure shows
                                    // up only in anyFailed and the log.
                                    blocksWritten++;
                                }
                            }

                            int devicesWritten = 0;
                            int devicesSkipped = 0;
                            foreach (var device in deviceBlobs)
                            {
                                string key = StringLookup.LookupString(735376374) + device.Key.ToString(StringLookup.LookupString(735472863));
                                if (!rewriteAll && appDictionary.Contains(key))
                                {
                                    devicesSkipped++;
                                }
                                else
                                {
                                    if (!XRecordHelper.WriteXRecordToDict(appDictionary, tx, device.Value, key))
                                    {
                                        Log.Warning(StringLookup.LookupString(735338008), key);
                                        anyFailed = true;
                                    }
                                    devicesWritten++;
                                }
                            }

                            int templatesWritten = 0;
                            int templatesSkipped = 0;
                            foreach (var template in templateBlobs)
                            {
                                string key = StringLookup.LookupString(735376345) + template.Key.ToString(StringLookup.LookupString(735472863));
                                if (!rewriteAll && appDictionary.Contains(key))
                                {
                                    templatesSkipped++;
                                }
                                else
                                {
                                    if (!XRecordHelper.WriteXRecordToDict(appDictionary, tx, template.Value, key))
                                    {
                                        Log.Warning(StringLookup.LookupString(735338050), key);
                                        anyFailed = true;
                                    }
                                    templatesWritten++;
                                }
                            }

                            // The marker is written after the binary records in the same
                            // transaction, so it is only committed together with them.
                            if (!XRecordHelper.WriteXRecordToDict(appDictionary, tx, Encoding.UTF8.GetBytes(StringLookup.LookupString(735338201)), StringLookup.LookupString(735338236)))
                            {
                                Log.Warning(StringLookup.LookupString(735338932));
                                anyFailed = true;
                            }

                            foreach (var image in projectInfoImages)
                            {
                                if (!XRecordHelper.WriteXRecordToDict(appDictionary, tx, image.Value, StringLookup.LookupString(735338983) + image.Key))
                                {
                                    Log.Warning(StringLookup.LookupString(735338958), image.Key);
                                    anyFailed = true;
                                }
                            }

                            // Failures of single records do not stop the commit. The main backup
                            // record has already been written, so a partial embed is kept and
                            // reported in the log.
                            if (anyFailed)
                                Log.Warning(StringLookup.LookupString(735338800));

                            long beforeCommitMs = stopwatch.ElapsedMilliseconds;
                            tx.Commit();
                            long commitMs = stopwatch.ElapsedMilliseconds;

                            Log.Information(StringLookup.LookupString(735338824),
                                backupBytes.Length / 1024d, blocksWritten, blocksSkipped, devicesWritten, devicesSkipped, templatesWritten, templatesSkipped,
                                projectInfoImages.Count, buildMs, writeMs - buildMs, beforeCommitMs - writeMs, commitMs - beforeCommitMs, commitMs);
                            return true;
                        }
                        catch (System.Exception ex)
                        {
                            tx.Abort();
                            Log.Error(ex, "[embedprt] Failed to embed v7 backup into drawing");
                            return false;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, StringLookup.LookupString(735339402));
            }

            return false;
        }

        /// <summary>
        /// Encodes a block definition, its image and its large image as a single byte blob with each section
        /// length-prefixed.
        /// </summary>
        private static byte[] PackBackupSegments(byte[] definition, byte[] img, byte[] imgL)
        {
            // The layout is three 4-byte lengths, each followed by its bytes. Definition 10, image
            // 0 and large image 5 give 4+10+4+0+4+5 = 27 bytes. The lengths are written with
            // BitConverter, so they are in machine byte order and UnpackBackupSegments must read
            // them the same way.
            byte[] result = new byte[4 + definition.Length + 4 + img.Length + 4 + imgL.Length];
            int offset = 0;
            BitConverter.GetBytes(definition.Length).CopyTo(result, offset); offset += 4;
            if (definition.Length > 0) { Buffer.BlockCopy(definition, 0, result, offset, definition.Length); offset += definition.Length; }
            BitConverter.GetBytes(img.Length).CopyTo(result, offset); offset += 4;
            if (img.Length > 0) { Buffer.BlockCopy(img, 0, result, offset, img.Length); offset += img.Length; }
            BitConverter.GetBytes(imgL.Length).CopyTo(result, offset); offset += 4;
            if (imgL.Length > 0) { Buffer.BlockCopy(imgL, 0, result, offset, imgL.Length); }
            return result;
        }

        /// <summary>
        /// Decodes the single-blob format produced by <see cref="PackBackupSegments(byte[], byte[], byte[])"/>.
        /// Data that is not in that format is returned whole as the first section.
        /// </summary>
        internal static (byte[] Definition, byte[] Img, byte[] ImgL) UnpackBackupSegments(byte[] data)
        {
            // Anything shorter than 12 bytes cannot hold the three 4-byte length prefixes, so it
            // is treated as unpacked data and returned whole as the definition.
            if (data.Length < 12)
                return (data, Array.Empty<byte>(), Array.Empty<byte>());

            try
            {
                int offset = 0;

                int definitionLen = BitConverter.ToInt32(data, offset); offset += 4;
                // The definition must leave room for the two remaining 4-byte prefixes. For a
                // 20-byte blob the largest definition allowed is 20 - 12 = 8 bytes.
                if (definitionLen < 0 || definitionLen > data.Length - 12)
                    return (data, Array.Empty<byte>(), Array.Empty<byte>());
                byte[] definition = new byte[definitionLen];
                if (definitionLen > 0) { Buffer.BlockCopy(data, offset, definition, 0, definitionLen); offset += definitionLen; }

                int imgLen = BitConverter.ToInt32(data, offset); offset += 4;
                // The image must fit and still leave 4 bytes for the large image length. A
                // negative or oversized length means the data is not in packed form, so the whole
                // blob is returned as the definition.
                if (imgLen < 0 || offset + imgLen + 4 > data.Length)
                    return (data, Array.Empty<byte>(), Array.Empty<byte>());
                byte[] img = new byte[imgLen];
                if (imgLen > 0) { Buffer.BlockCopy(data, offset, img, 0, imgLen); offset += imgLen; }

                int imgLenL = BitConverter.ToInt32(data, offset); offset += 4;
                // The large image must end at or before the end of the data. Any trailing bytes
                // after it are ignored.
                if (imgLenL < 0 || offset + imgLenL > data.Length)
                    return (data, Array.Empty<byte>(), Array.Empty<byte>());
                byte[] imgL = new byte[imgLenL];
                if (imgLenL > 0) Buffer.BlockCopy(data, offset, imgL, 0, imgLenL);

                return (definition, img, imgL);
            }
            catch
            {
                return (data, Array.Empty<byte>(), Array.Empty<byte>());
            }
        }
        #endregion

        /// <summary>
        /// Progress details reported while validating project drawings
        /// </summary>
        public class ValidationProgress
        {
            public string Filename { get; set; }

            public int Maximum { get; set; }

            public int Value { get; set; }
        }
    }
}
