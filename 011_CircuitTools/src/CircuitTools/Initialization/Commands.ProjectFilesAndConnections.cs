/*
 * Implements the AutoCAD commands that create, open, close, edit and refresh a project, plus the
 * commands that relocate, connect and branch circuits. CreateProjectFiles builds a new project
 * folder and copies a source file and drawings into it. It then opens the project, merges server
 * templates into the default working database and replaces the stored project info. Finally it
 * registers the drawings, invalidates caches and saves, and on any failure it closes the project
 * and deletes only the files it created. Most commands require EnsureLicensed, and many also
 * require ProjectHelper.LocalProjectFilePath to be set. Each command opens its own short-lived
 * WorkingDbModel against the default working database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CircuitTools.Data;
using jalnenex.Dialogs;
using CircuitTools.Logging;
using jalnenex.master;
using CircuitTools.Project;
using jalnenex.projectdb;
using jalnenex.SQL;
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.UI.Events;
using SytaRa.Logging;
using Microsoft.EntityFrameworkCore;
using Serilog;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using jalnenex.Data;

// ReSharper disable StringLiteralTypo
namespace CircuitTools.Initialization;

/// <summary>
/// Register AutoCAD commands implemented in C# code.
/// </summary>
public partial class Commands
{
    /// <summary>
    /// Picks the first path in the list that exists on disk; an empty list or no existing file does
    /// nothing. A document that is already open under that name (compared case-insensitively) is
    /// reused instead of opened again. Otherwise the file is opened with the read-only flag false.
    /// Failures are logged and never propagate to the caller.
    /// </summary>
    private static void OpenAndActivateDrawing(IReadOnlyList<string> drawingPaths) {
        var drawingPath = drawingPaths.FirstOrDefault(File.Exists);
        if (drawingPath == null) return;
        try {
            var document = CoreApplication.DocumentManager.Cast<Document>()
                               .FirstOrDefault(d => string.Equals(d.Name, drawingPath, StringComparison.OrdinalIgnoreCase))
                           ?? CoreApplication.DocumentManager.Open(drawingPath, false);
            if (document != null) CoreApplication.DocumentManager.MdiActiveDocument = document;
        } catch (Exception ex) {
            ex.LogException(StringLookup.LookupString(735372036) + drawingPath);
        }
    }

    /// <summary>
    /// Returns true when every step succeeds and false after rolling back. The steps run in a fixed
    /// order: files on disk, open project, template merge, project info and codes, drawing
    /// registration, cache invalidation, save.
    /// </summary>
    private static bool CreateProjectFiles(ProjectInfo projectInfo, string projectDirectory, List<Guid> serverTemplateIds,
        List<Guid> additionalTemplateIds, string sourceFilePath,
        IEnumerable<string> drawingFiles, PreviousServer server,
        IEnumerable<ProjectCodeRow>? codeRows, bool openDrawings) {
        // Holds only files this call created, so the rollback never deletes a file that existed
        // before. A drawing that already sits at its destination goes into copiedFiles but not
        // here.
        var createdFiles = new List<string>();
        try {
            var projectName = projectInfo.ProjectName;
            var copiedFiles = new List<string>();
            if (!Directory.Exists(projectDirectory)) Directory.CreateDirectory(projectDirectory);
            var projectFilePath = Path.Combine(projectDirectory, projectName + StringLookup.LookupString(735372097));
            // The throw lands in the catch below while createdFiles is still empty, so an existing
            // project file is left untouched.
            if (File.Exists(projectFilePath)) throw new Exception(StringLookup.LookupString(735372125));
            // Dispose releases the handle at once, so the empty project file is not held open when
            // the project is opened later.
            File.Create(projectFilePath).Dispose();
            createdFiles.Add(projectFilePath);
            if (File.Exists(sourceFilePath)) {
                // The overwrite flag is false, so an existing file at the destination throws and
                // triggers the rollback.
                File.Copy(sourceFilePath, Path.Combine(projectDirectory, StringLookup.LookupString(735371837)), false);
                createdFiles.Add(Path.Combine(projectDirectory, StringLookup.LookupString(735371837)));
            }
            // Materialized once because the list is both iterated and passed in full to
            // DestinationFileName for every drawing.
            var drawingFileList = drawingFiles.ToList();
            foreach (var drawingFile in drawingFileList)
                if (File.Exists(drawingFile)) {
                    var destinationPath = Path.Combine(
                        projectDirectory, ProjectDrawingFiles.DestinationFileName(drawingFile, drawingFileList, projectName)
                    );
                    // Don't copy if source and destination resolve to the same file - otherwise
                    // File.Copy would throw IOException ("can't overwrite file").
                    if (Path.GetFullPath(drawingFile) != Path.GetFullPath(destinationPath)) {
                        File.Copy(drawingFile, destinationPath, false);
                        createdFiles.Add(destinationPath);
                    }
                    // Added even when no copy was needed, so a drawing already in the project
                    // folder is still registered and can be opened.
                    copiedFiles.Add(destinationPath);
                }

            // The rollback's CloseProject call undoes this open if any later step throws.
            ProjectHelper.OpenProject(projectFilePath, projectName);

            var serverConnectionString = ServerDataHelper.CreateServerDbSqlClientConnectionString(true, server);
            var workingConnectionString = DataSourceHelper.CreateSqlClientConnectionStringInitialCatalog(
                AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName);
            // Copies the selected server templates and the additional templates from the server
            // database into the default working database. This happens before the project info is
            // written there.
            ServerDataHelper.BulkMergeAndCopyServerTemplates(serverConnectionString, workingConnectionString,
                serverTemplateIds, additionalTemplateIds);

            using (var projectDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(
                       AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName))) {
                DatabaseTimeoutConfig.SetContextTimeout(projectDb, TimeoutType.Default);
                // Load first so that RemoveRange has tracked entities to delete. After
                // SaveChanges, projectInfo is the only row this context leaves in ProjectInfos.
                projectDb.ProjectInfos.Load();
                projectDb.ProjectInfos.RemoveRange(projectDb.ProjectInfos);
                projectDb.ProjectInfos.Add(projectInfo);
                // Codes are saved through the same context, so one SaveChanges commits them
                // together with the project info.
                if (codeRows != null) ProjectCodeStore.Save(projectDb, projectInfo, codeRows);
                projectDb.SaveChanges();
            }

            ProjectHelper.RegisterDrawingPaths(copiedFiles);

            // A separate context invalidates caches only after the project data above has been
            // committed.
            using (var cacheDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(
                       AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName))) {
                DatabaseTimeoutConfig.SetContextTimeout(cacheDb, TimeoutType.Default);
                CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(cacheDb);
            }

            ProjectHelper.SaveProject();
            EventsHelper.RaiseControlUpdateRequiredEvent();
            // Opens the first copied drawing that exists, and only when the caller asked for it.
            if (openDrawings) OpenAndActivateDrawing(copiedFiles);
            return true;
        } catch (Exception ex) {
            ex.LogException();
            WindowHelper.ShowMessageBox(StringLookup.LookupString(735371875) + ex.Message, StringLookup.LookupString(735371867)
                , System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.OK
            );
            // Rollback closes the project opened above, then deletes every created file. Each
            // delete has its own try, so one locked file does not stop the rest from being
            // removed.
            ProjectHelper.CloseProject(false, false);
            foreach (var createdFile in createdFiles)
                try {
                    File.Delete(createdFile);
                } catch (Exception deleteEx) {
                    deleteEx.LogException();
                }
            // Raised on failure as well, so controls reflect the closed project.
            EventsHelper.RaiseControlUpdateRequiredEvent();
            return false;
        }
    }

    /// <summary>
    /// Runs only when licensed and a project is open. The user edits the parts setup first, then
    /// circuits and device types are validated, then labels are refreshed.
    /// </summary>
    [CommandMethod("atupdate_project", CommandFlags.Session)]
    [LogCommand]
    public void atupdate_project() {
        if (EnsureLicensed()) {
            if (ProjectHelper.LocalProjectFilePath != null) {
                // Let the user fix the project setup with the ProjectPartsUpdate dialog...
                new CircuitTools.WPF_Forms.ProjectPartsUpdate().ShowDialog();

                using (var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(
                           AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName))) {
                    DatabaseTimeoutConfig.SetContextTimeout(workingDb, TimeoutType.Default);
                    // Validate the circuits - display any errors first
                    using var validationProgress = new JalnenexProgressDialog {
                        AutoClose = false, CancelButton = false, Marquee = true
                    };
                    validationProgress.Show();
                    validationProgress.Line1 = StringLookup.LookupString(735525491);
                    validationProgress.Title = StringLookup.LookupString(735477379);
                    validationProgress.ShowTimeRemaining = false;
                    try {
                        var circuitResult = workingDb.ValidateCircuit();
                        // Validation failures are only reported. The label refresh below still
                        // runs whether or not they pass.
                        if (!circuitResult.Success)
                            WindowHelper.ShowMessageBox(
                                StringLookup.LookupString(735526311) + circuitResult.ErrorMessage, StringLookup.LookupString(735526277)
                                , System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error
                            );
                        var deviceTypeResult = workingDb.ValidateDeviceType();
                        if (!deviceTypeResult.Success)
                            WindowHelper.ShowMessageBox(StringLookup.LookupString(735526382) + deviceTypeResult.ErrorMessage
                                , StringLookup.LookupString(735526277)
                                , System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error
                            );
                    }
                    catch (Exception ex) {
                        // An exception during validation is logged and shown, but the command
                        // carries on to the refresh.
                        Log.Error(ex, StringLookup.LookupString(735372718));
                        WindowHelper.ShowMessageBox(StringLookup.LookupString(735372688) + ex.Message, StringLookup.LookupString(735526277)
                            , System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error
                        );
                    }
                }

                using var progress = new JalnenexProgressDialog();
                progress.Show();
                // Two steps, one for each refresh pass; Value is incremented after each pass.
                progress.Maximum = 2;
                progress.Line1 = StringLookup.LookupString(735477013);
                LayoutCache.RefreshLabelsTask(true, progress, false, false);
                progress.Value += 1;

                // The second pass is skipped if the user cancelled during the first.
                if (!progress.HasUserCancelled) {
                    progress.Line1 = StringLookup.LookupString(735477628);
                    LayoutCache.RefreshLabelsTask(true, null, false, progress, null);
                    progress.Value += 1;
                }
                EventsHelper.RaiseControlUpdateRequiredEvent();
            }
        }
    }

    [CommandMethod("atedit_project_properties", CommandFlags.Session)]
    [LogCommand]
    public void atedit_project_properties() {
        // Without an open project only a message is written. With one, the first ProjectInfos row
        // is loaded using the read timeout, and a missing row ends the command with a message.
        if (EnsureLicensed())
            if (ProjectHelper.LocalProjectFilePath == null) {
                CoreApplication.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringLookup.LookupString(735372798));
            }
            else {
                using var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(
                    AlriMex.Infrastructure.Database.PathHelper
                        .DefaultWorkingDatabaseName
                ));
                DatabaseTimeoutConfig.SetContextTimeout(workingDb, TimeoutType.Read);
                var projectInfo = System.Linq.Queryable.FirstOrDefault(workingDb.ProjectInfos);
                if (projectInfo == null) {
                    CoreApplication.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringLookup.LookupString(735372753));
                    return;
                }

                var propertiesWindow = new zalrora.UI.EditProjectPropertiesWindow {
                    ProjectInfo = projectInfo
                    , CodeRows = ProjectCodeStore.Load(workingDb, projectInfo)
                    , RevisionRows = ProjectRevisionStore.Load(workingDb)
                };
                // GetValueOrDefault treats both a false and a null dialog result as a cancel, so
                // nothing is saved in either case.
                if (propertiesWindow.ShowDialog().GetValueOrDefault())
                    try {
                        ProjectCodeStore.Save(workingDb, projectInfo, propertiesWindow.CodeRows);
                        ProjectRevisionStore.Save(workingDb, projectInfo, propertiesWindow.RevisionRows);
                        // Codes and revisions are committed together before the cover sheets are
                        // synced, so the sync works from the saved data.
                        workingDb.SaveChanges();
                        // A null problem means the sync succeeded. Otherwise the problem text is
                        // appended to the message.
                        var syncProblem = CoverSheetFields.SyncProblem(RevisionQueries.SyncCoverSheets());
                        CoreApplication.DocumentManager.MdiActiveDocument.Editor.WriteMessage(syncProblem == null
                            ? StringLookup.LookupString(735372559)
                            : StringLookup.LookupString(735467261) + syncProblem);
                        EventsHelper.RaiseControlUpdateRequiredEvent();
                        // Regenerates the active drawing so the updated values are redrawn.
                        CoreApplication.DocumentManager.MdiActiveDocument?.Editor?.Regen();
                    }
                    catch (Exception ex) {
                        // Any failure while saving or syncing is written to the command line with
                        // the exception text.
                        CoreApplication.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringLookup.LookupString(735372671) + ex.Message);
                    }
            }
    }

    // Project Commands
    [CommandMethod("atopen_project", CommandFlags.Session)]
    [LogCommand]
    public void atopen_project() {
        if (EnsureLicensed()) ProjectHelper.OpenProject();
    }

    [CommandMethod("atclose_project", CommandFlags.Session)]
    [LogCommand]
    public void atclose_project() {
        // Not gated by the licence check, so a project can always be closed. It passes true for
        // both flags, whereas the rollback in CreateProjectFiles passes false for both.
        ProjectHelper.CloseProject(true, true);
    }

    [CommandMethod("atrefresh_sheet_index")]
    [LogCommand]
    public void atrefresh_sheet_index() {
        if (!EnsureLicensed()) return;
        var document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null) return;

        int sheetCount;
        try {
            // The document is locked while its database is modified.
            using (document.LockDocument()) {
                sheetCount = ExcludedNames.RefreshSheetIndex(document.Database);
            }
        }
        catch (Exception ex) {
            ex.LogException(StringLookup.LookupString(735372628));
            document.Editor.WriteMessage(StringLookup.LookupString(735372464));
            return;
        }

        // A negative count is reported with a separate message instead of the sheet count.
        document.Editor.WriteMessage(sheetCount >= 0
            ? $"{StringLookup.LookupString(735372481)}{sheetCount}{StringLookup.LookupString(735372332)}"
            : StringLookup.LookupString(735372338));
    }

    [CommandMethod("atsave_project_as", CommandFlags.Session)]
    [LogCommand]
    public void atsave_project_as() {
        if (EnsureLicensed()) ExportLabelLists.SaveProjectAs();
    }

    [CommandMethod("atsave_as_my_template")]
    [LogCommand]
    public void atsave_as_my_template() {
        if (!EnsureLicensed()) return;
        var doc = CoreApplication.DocumentManager.MdiActiveDocument;
        if (doc != null) {
            var editor = doc.Editor;
            // The command needs a named drawing and requires the system variable looked up here to
            // be 0. Otherwise only a message is written.
            if (!doc.IsNamedDrawing || Convert.ToInt32(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(StringLookup.LookupString(735545970))) != 0)
                editor.WriteMessage(StringLookup.LookupString(735373242));
            else {
                var templateDirectory = zalrora.Settings.ApplicationSettings.CurrentApplicationSettingsInstance
                    .DrawingTemplateDirectory;
                var drawingName = Path.GetFileNameWithoutExtension(doc.Name);

                // Spaces are allowed so template names may contain them. Pressing Enter with no
                // text falls back to the drawing name.
                var nameResult = editor.GetString(
                    new PromptStringOptions(StringLookup.LookupString(735373296) + drawingName + StringLookup.LookupString(735373273)) {
                        AllowSpaces = true
                    });

                if (nameResult.Status != PromptStatus.OK) return;

                var templateName = string.IsNullOrWhiteSpace(nameResult.StringResult)
                    ? drawingName
                    : nameResult.StringResult.Trim();

                // Each invalid file name character is replaced, for example "A/B" becomes "A_B".
                foreach (var invalidChar in Path.GetInvalidFileNameChars())
                    templateName = templateName.Replace(invalidChar, '_');

                var templatePath = Path.Combine(templateDirectory, templateName + StringLookup.LookupString(735524585));

                if (File.Exists(templatePath)) {
                    var overwriteOptions = new PromptKeywordOptions(StringLookup.LookupString(735373271) + templateName +
                                                                    StringLookup.LookupString(735373102));
                    overwriteOptions.Keywords.Add(StringLookup.LookupString(735469646));
                    overwriteOptions.Keywords.Add(StringLookup.LookupString(735469687));
                    // The default is the keyword that is not the overwrite keyword, so pressing
                    // Enter keeps the existing template.
                    overwriteOptions.Keywords.Default = StringLookup.LookupString(735469687);
                    overwriteOptions.AppendKeywordsToMessage = true;

                    var overwriteResult = editor.GetKeywords(overwriteOptions);
                    // Only an explicit choice of the overwrite keyword continues. A cancel or any
                    // other answer returns without copying.
                    if (overwriteResult.Status != PromptStatus.OK || overwriteResult.StringResult != StringLookup.LookupString(735469646)) return;
                }

                try {
                    // CreateDirectory does nothing if the folder already exists.
                    Directory.CreateDirectory(templateDirectory);
                    // Copies the drawing file as it is on disk, so only what has been saved is
                    // included. Overwrite is true because either no file existed or the user
                    // confirmed replacing it.
                    File.Copy(doc.Name, templatePath, true);
                    editor.WriteMessage(StringLookup.LookupString(735373079) + templatePath + StringLookup.LookupString(735373175));
                }
                catch (Exception ex) {
                    ex.LogException(StringLookup.LookupString(735372991));
                    editor.WriteMessage(StringLookup.LookupString(735373025) + ex.Message + StringLookup.LookupString(735467261));
                }
            }
        }
    }

    /// <summary>
    /// Each of these circuit commands does nothing, with no message, unless licensed and a project
    /// is open.
    /// </summary>
    [CommandMethod("atrelocate")]
    [LogCommand]
    public void atrelocate() {
        if (EnsureLicensed() && ProjectHelper.LocalProjectFilePath != null) CircuitTools2.Relocate();
    }

    [CommandMethod("atconnect")]
    [LogCommand]
    public void atconnect() {
        if (EnsureLicensed() && ProjectHelper.LocalProjectFilePath != null) CircuitTools2.Connect();
    }

    [CommandMethod("atbranch")]
    [LogCommand]
    public void atbranch() {
        if (EnsureLicensed() && ProjectHelper.LocalProjectFilePath != null) CircuitTools2.Branch();
    }

    [CommandMethod("atrelocate_branch")]
    [LogCommand]
    public void atrelocate_branch() {
        if (EnsureLicensed() && ProjectHelper.LocalProjectFilePath != null) CircuitTools2.RelocateBranch();
    }

    [CommandMethod("atremove_branch")]
    [LogCommand]
    public void atremove_branch() {
        if (EnsureLicensed() && ProjectHelper.LocalProjectFilePath != null) CircuitTools2.RemoveBranch();
    }

    [CommandMethod("atdisconnect")]
    [LogCommand]
    public void atdisconnect() {
        if (EnsureLicensed() && ProjectHelper.LocalProjectFilePath != null) CircuitTools2.Disconnect();
    }

    [CommandMethod("atedit_project_block_definitions", CommandFlags.Session)]
    [LogCommand]
    public void atedit_project_block_definitions() {
        // Opens the block definitions editor as a modal dialog, with the same licence and
        // open-project gate.
        if (EnsureLicensed() && ProjectHelper.LocalProjectFilePath != null) 
            new CircuitTools.WPF_Forms.DefaultBlockDefinitionsEditor().ShowDialog();
    }
}
