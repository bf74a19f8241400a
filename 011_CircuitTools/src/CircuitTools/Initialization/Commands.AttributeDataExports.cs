/*
 * Registers AutoCAD commands that move attribute data between drawings and spreadsheet files,
 * convert between polylines and splines, search attributes across layouts, and launch an external
 * device editor whose exit triggers a circuit-template reset. Most commands call EnsureLicensed
 * first and stop when it returns false; the import, device-editor and reset commands skip that
 * check. Each export command gets a file path from a save dialog and passes CircuitReportBuilder
 * one of three things as a filter: nothing, a list of selected keys, or a single block name.
 * atopen_device_editor and atreset_circuit_templates are chained: the editor process's Exited
 * event is sent back to the dispatcher captured at launch, and OnDeviceEditorExited queues the
 * reset command in the active document.
 */
using CircuitTools.Data;
using jalnenex.Dialogs;
using CircuitTools.Logging;
using CircuitTools.Project;
using jalnenex.projectdb;
using jalnenex.SQL;
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.UI.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AlriMex;
using SytaRa.Logging;
using SytaRa.RegistrySettings;
using SytaRa.Strings;
using Exception = System.Exception;
using jalnenex.Data;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Lets the user pick one spreadsheet file and passes its path to
        /// CircuitReportBuilder.CreateModelFromExcel. Closing or cancelling the dialog returns
        /// without importing.
        /// </summary>
        [CommandMethod("atimportattributedata", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atimportattributedata()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = CommandImport.excel_open;
            openFileDialog.Filter = CommandImport.import_excel_filter;
            openFileDialog.Multiselect = false;
            // With ValidateNames off, the dialog does not reject names that fail its usual
            // file-name validation.
            openFileDialog.ValidateNames = false;
            // ShowDialog returns bool?, so comparing against true treats both false and null as a
            // cancel.
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }
            CircuitReportBuilder.CreateModelFromExcel(openFileDialog.FileName);
        }
        /// <summary>
        /// Converts through DeviceDataService once licensed, passing the same true argument as the
        /// reverse command below.
        /// </summary>
        [CommandMethod("atconvert_plines_to_splines", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atconvert_plines_to_splines()
        {
            if (EnsureLicensed())
            {
                DeviceDataService.Lines2Splines(true);
            }
        }
        [CommandMethod("atconvert_splines_to_plines", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atconvert_splines_to_plines()
        {
            if (EnsureLicensed())
            {
                DeviceDataService.Splines2Lines(true);
            }
        }
        /// <summary>
        /// Builds one ObjectIdHolder for each layout block record, including model space and every
        /// paper space layout, and passes the list to CircuitReportBuilder.SearchAttributes inside
        /// a single transaction.
        /// </summary>
        [CommandMethod("atatt_search", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atatt_search()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (mdiActiveDocument == null)
            {
                return;
            }
            using Transaction transaction = mdiActiveDocument.TransactionManager.StartTransaction();
            try
            {
                List<CircuitReportBuilder.ObjectIdHolder> list = new List<CircuitReportBuilder.ObjectIdHolder>();
                // Walks every block table record; records that are not layouts, such as ordinary
                // block definitions, fail the IsLayout test and are skipped.
                foreach (ObjectId item in transaction.GetObject(mdiActiveDocument.Database.BlockTableId, OpenMode.ForRead) as BlockTable)
                {
                    if (transaction.GetObject(item, OpenMode.ForRead) is BlockTableRecord blockTableRecord && blockTableRecord.IsLayout)
                    {
                        Layout layout = transaction.GetObject(blockTableRecord.LayoutId, OpenMode.ForRead) as Layout;
                        // ID holds the block table record id, not the Layout object id. SortOrder
                        // takes TabOrder, which is 0 for the Model tab and counts up along the
                        // paper space tabs.
                        CircuitReportBuilder.ObjectIdHolder item2 = new CircuitReportBuilder.ObjectIdHolder
                        {
                            ID = item,
                            TagName = layout.LayoutName,
                            SortOrder = layout.TabOrder
                        };
                        list.Add(item2);
                    }
                }
                // SearchAttributes receives the open transaction, so whatever it reads or changes
                // is committed or aborted together with this transaction below.
                CircuitReportBuilder.SearchAttributes(transaction, list, null, null, false);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Abort rolls back anything done in the transaction. The error is then logged and
                // the command ends without rethrowing.
                transaction.Abort();
                ErrorLogger.LogException(ex, string.Empty, "atatt_search", "Error while using atatt_search command", 5512);
            }
        }
        /// <summary>
        /// Exports with no filter: both trailing arguments are null, whereas the by-block and
        /// by-selection variants below fill one of them.
        /// </summary>
        [CommandMethod("atexattdatatoexcel", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atexattdatatoexcel()
        {
            if (EnsureLicensed())
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = CommandExport.save_as_excel;
                saveFileDialog.DefaultExt = CommandExport.ext_excel;
                saveFileDialog.AddExtension = true;
                // OverwritePrompt asks before replacing an existing file. AddExtension with
                // DefaultExt appends the extension to a bare name, so typing "report" yields
                // "report" followed by ext_excel.
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.FileName = CommandExport.name_excel;
                saveFileDialog.Filter = CommandExport.filter_excel;
                if (saveFileDialog.ShowDialog() == true)
                {
                    CircuitReportBuilder.ExportExcel(saveFileDialog.FileName, null, null);
                }
            }
        }
        /// <summary>
        /// CSV counterpart of the previous command, with the same flow but ExportCsv and the CSV
        /// extension, default name and filter.
        /// </summary>
        [CommandMethod("atexattdatatocsv", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atexattdatatocsv()
        {
            if (EnsureLicensed())
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = CommandExport.save_as_excel;
                saveFileDialog.DefaultExt = CommandExport.ext_csv;
                saveFileDialog.AddExtension = true;
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.FileName = CommandExport.name_csv;
                saveFileDialog.Filter = CommandExport.filter_csv;
                if (saveFileDialog.ShowDialog() == true)
                {
                    CircuitReportBuilder.ExportCsv(saveFileDialog.FileName, null, null);
                }
            }
        }
        /// <summary>
        /// The user picks one block, its name is read in a short read-only transaction, and that
        /// name becomes both the default file-name prefix and the third ExportCsv argument. Without
        /// UsePickSet, an existing pickfirst selection is not handed to this command.
        /// </summary>
        [CommandMethod("atexattdatatocsv_byblock", CommandFlags.Session)]
        [LogCommand]
        public void atexattdatatocsv_byblock()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor editor = mdiActiveDocument.Editor;
            string blockName = null;
            try
            {
                // The discarded out collection is not needed here, because only the first selected
                // id is read. The fifth argument is false here and true in the Excel variant
                // below.
                PromptSelectionResult promptSelectionResult = ProjectScopes.SelectBlocks(true, out _, "\nSelect a block: ", false, false, true);
                if (promptSelectionResult.Status == PromptStatus.OK)
                {
                    using Transaction transaction = mdiActiveDocument.TransactionManager.StartTransaction();
                    try
                    {
                        // Only the first selected id is used; any further selected objects are
                        // ignored.
                        ObjectId objd = promptSelectionResult.Value.GetObjectIds()[0];
                        // The object is opened even if erased or on a locked layer. If it is not a
                        // BlockReference, blockName stays null and no export follows.
                        if (transaction.GetObject(objd, OpenMode.ForRead, true, true) is BlockReference blockReference2)
                        {
                            blockName = blockReference2.Name;
                        }
                        // Nothing was modified, so committing just ends the read-only transaction.
                        transaction.Commit();
                    }
                    catch (Exception ex2)
                    {
                        // Errors are only echoed to the command line; blockName stays null, so no
                        // save dialog appears.
                        editor.WriteMessage(ex2.Message);
                        transaction.Abort();
                    }
                }
            }
            catch (Exception ex)
            {
                editor.WriteMessage(ex.Message);
            }
            // Also reached after a cancelled or failed selection, where the null name ends the
            // command quietly.
            if (blockName != null)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = CommandExport.save_as_excel;
                saveFileDialog.DefaultExt = CommandExport.ext_csv;
                saveFileDialog.AddExtension = true;
                saveFileDialog.OverwritePrompt = true;
                // For example, a block named "MOTOR" gives a default file name of "MOTOR" followed
                // by name_csv_by.
                saveFileDialog.FileName = blockName + CommandExport.name_csv_by;
                saveFileDialog.Filter = CommandExport.filter_csv;
                if (saveFileDialog.ShowDialog() == true)
                {
                    CircuitReportBuilder.ExportCsv(saveFileDialog.FileName, null, blockName);
                }
            }
        }
        /// <summary>
        /// Excel counterpart of the by-block CSV command: same selection, name lookup and null-name
        /// exit, then ExportExcel with the block name as its third argument.
        /// </summary>
        [CommandMethod("atexattdatatoexcel_byblock", CommandFlags.Session)]
        [LogCommand]
        public void atexattdatatoexcel_byblock()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor editor = mdiActiveDocument.Editor;
            string blockName = null;
            try
            {
                // The fifth SelectBlocks argument is true here, unlike the CSV variant; its effect
                // is decided inside SelectBlocks.
                PromptSelectionResult promptSelectionResult = ProjectScopes.SelectBlocks(true, out _, "\nSelect a block: ", false, true, true);
                if (promptSelectionResult.Status == PromptStatus.OK)
                {
                    using Transaction transaction = mdiActiveDocument.TransactionManager.StartTransaction();
                    try
                    {
                        ObjectId objd = promptSelectionResult.Value.GetObjectIds()[0];
                        if (transaction.GetObject(objd, OpenMode.ForRead, true, true) is BlockReference blockReference2)
                        {
                            blockName = blockReference2.Name;
                        }
                        transaction.Commit();
                    }
                    catch (Exception ex2)
                    {
                        editor.WriteMessage(ex2.Message);
                        transaction.Abort();
                    }
                }
            }
            catch (Exception ex)
            {
                editor.WriteMessage(ex.Message);
            }
            if (blockName != null)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = CommandExport.save_as_excel;
                saveFileDialog.DefaultExt = CommandExport.ext_excel;
                saveFileDialog.AddExtension = true;
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.FileName = blockName + CommandExport.name_excel_by;
                saveFileDialog.Filter = CommandExport.filter_excel;
                if (saveFileDialog.ShowDialog() == true)
                {
                    CircuitReportBuilder.ExportExcel(saveFileDialog.FileName, null, blockName);
                }
            }
        }
        /// <summary>
        /// Exports only the selected entries. SelectBlocks is called with no prompt, its return
        /// value is ignored, and the keys of the out collection become ExportExcel's second
        /// argument.
        /// </summary>
        [CommandMethod("atexattdatatoexcel_bysel", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atexattdatatoexcel_bysel()
        {
            if (EnsureLicensed())
            {
                _ = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                ProjectScopes.SelectBlocks(true, out var model2, null, true, false, true);
                // An empty selection result returns before the save dialog is shown.
                if (!model2.Any())
                {
                    return;
                }
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = CommandExport.save_as_excel;
                saveFileDialog.DefaultExt = CommandExport.ext_excel;
                saveFileDialog.AddExtension = true;
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.FileName = CommandExport.name_excel;
                saveFileDialog.Filter = CommandExport.filter_excel;
                // Copies the keys into a new List<string> in the order the collection enumerates
                // them.
                List<string> list = new List<string>();
                foreach (string key in model2.Keys)
                {
                    list.Add(key);
                }
                if (saveFileDialog.ShowDialog() == true)
                {
                    CircuitReportBuilder.ExportExcel(saveFileDialog.FileName, list, null);
                }
            }
        }
        /// <summary>
        /// CSV counterpart of the previous command, passing the selected keys to ExportCsv instead.
        /// </summary>
        [CommandMethod("atexattdatatocsv_bysel", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atexattdatatocsv_bysel()
        {
            if (EnsureLicensed())
            {
                _ = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                ProjectScopes.SelectBlocks(true, out var model2, null, true, false, true);
                if (!model2.Any())
                {
                    return;
                }
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = CommandExport.save_as_excel;
                saveFileDialog.DefaultExt = CommandExport.ext_csv;
                saveFileDialog.AddExtension = true;
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.FileName = CommandExport.name_csv;
                saveFileDialog.Filter = CommandExport.filter_csv;
                List<string> list = new List<string>();
                foreach (string key in model2.Keys)
                {
                    list.Add(key);
                }
                if (saveFileDialog.ShowDialog() == true)
                {
                    CircuitReportBuilder.ExportCsv(saveFileDialog.FileName, list, null);
                }
            }
        }
        /// <summary>
        /// Starts the external editor and arranges for atreset_circuit_templates to run once that
        /// process exits. Does nothing when no local project file path is set.
        /// </summary>
        [CommandMethod("atopen_device_editor", CommandFlags.Session)]
        [LogCommand]
        public void atopen_device_editor()
        {
            if (ProjectHelper.LocalProjectFilePath == null)
            {
                return;
            }
            // TryGetLaunchPath takes the registry setting and an executable name; a null result
            // means no launch path was found, and the user is told before returning.
            string editorPath = RegistrySettings.TryGetLaunchPath(RegistrySettings.MasterTemplateEditorExePath, "Design_Manager.exe");
            if (editorPath == null)
            {
                WindowHelper.ShowMessageBox(UIStrings.Could_not_find_Master_Template_Design_Manager, UIStrings.Error, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                return;
            }
            ProcessStartInfo processStartInfo = new ProcessStartInfo(editorPath);
            // Each value is wrapped in double quotes so a value containing spaces stays one
            // argument, e.g. instance A and database B produce "A" "B".
            processStartInfo.Arguments = "\"" + DataSourceHelper.GetServerInstanceName() + "\" \"" + AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName + "\"";
            processStartInfo.UseShellExecute = true;
            Process process = Process.Start(processStartInfo);
            // The process raises Exited only while EnableRaisingEvents is true.
            process.EnableRaisingEvents = true;
            // Captured on the command's thread so that the Exited handler, which runs on another
            // thread, can be sent back here.
            Dispatcher mainDispatcher = Dispatcher.CurrentDispatcher;
            // BeginInvoke queues OnDeviceEditorExited without blocking the thread that reports the
            // exit.
            process.Exited += (s, args) => mainDispatcher.BeginInvoke(new Action(() => OnDeviceEditorExited(s, args)));
        }
        /// <summary>
        /// Validates and repairs the working database, reloads its caches and saves the project. It
        /// then rebuilds layout device lists and syncs device tags and explanations before
        /// refreshing the UI and regenerating the drawing. It can be run directly or queued by
        /// OnDeviceEditorExited.
        /// </summary>
        [CommandMethod("atreset_circuit_templates", CommandFlags.Session)]
        [LogCommand]
        public void atreset_circuit_templates()
        {
            using (WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
            {
                // Applies the configured timeout to this context before the long-running
                // validation calls.
                DatabaseTimeoutConfig.SetContextTimeout(workingDbModel);
                using (JalnenexProgressDialog jalnenexProgressDialog = new JalnenexProgressDialog())
                {
                    // A marquee bar with no cancel button, because these validation stages report
                    // no measurable progress and cannot be interrupted.
                    jalnenexProgressDialog.AutoClose = false;
                    jalnenexProgressDialog.CancelButton = false;
                    jalnenexProgressDialog.Marquee = true;
                    jalnenexProgressDialog.Show();
                    jalnenexProgressDialog.Line1 = UIStrings.Resetting_circuit_templates;
                    jalnenexProgressDialog.Title = SytaRa.Strings.UIStrings.Detecting_data_integrity_problems;
                    jalnenexProgressDialog.ShowTimeRemaining = false;
                    // A failed check only shows a message; processing continues to the next check
                    // either way.
                    ValidationResult validationResult = workingDbModel.ValidateCircuit();
                    if (!validationResult.Success)
                    {
                        WindowHelper.ShowMessageBox(SytaRa.Strings.UIStrings.Data_integrity_error_found_as_follows + validationResult.ErrorMessage, SytaRa.Strings.UIStrings.Fix_data_error, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    ValidationResult validationResult2 = workingDbModel.ValidateDeviceType();
                    if (!validationResult2.Success)
                    {
                        WindowHelper.ShowMessageBox(SytaRa.Strings.UIStrings.Data_integrity_error_found_as_follows + validationResult2.ErrorMessage, SytaRa.Strings.UIStrings.Fix_data_error, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    // Unlike the two checks above, a failure here is reported with the text saying
                    // the working database error has been fixed, under a different caption.
                    ValidationResult validationResult3 = workingDbModel.SyncDeviceTypeCurrentValues();
                    if (!validationResult3.Success)
                    {
                        WindowHelper.ShowMessageBox(SytaRa.Strings.UIStrings.Data_integrity_error_in_working_db_has_been_fixed + validationResult3.ErrorMessage, SytaRa.Strings.UIStrings.Fix_backup_db_local_error, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    jalnenexProgressDialog.Line1 = UIStrings.Reloading_database_cache;
                    // Receives the open model, so it has to run before the using block disposes
                    // it.
                    CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(workingDbModel);
                }
            }
            // Runs after the working database context is disposed and before the layout stages
            // below.
            ProjectHelper.SaveProject();
            using (JalnenexProgressDialog jalnenexProgressDialog2 = new JalnenexProgressDialog())
            {
                jalnenexProgressDialog2.Show();
                // Maximum 2 matches the two Value increments below, one for each stage.
                jalnenexProgressDialog2.Maximum = 2;
                jalnenexProgressDialog2.Line1 = "正在加载所有图纸设备列表...";
                LayoutCache.SortCirBlocks(false, jalnenexProgressDialog2, true, false);
                jalnenexProgressDialog2.Value++;
                // Cancelling during the first stage skips the sync stage, but the UI update and
                // regen below still run.
                if (!jalnenexProgressDialog2.HasUserCancelled)
                {
                    jalnenexProgressDialog2.Line1 = "正在同步设备位号和说明...";
                    LayoutCache.SyncDevTagAndDevExplanation(true, null, false, jalnenexProgressDialog2, null);
                    jalnenexProgressDialog2.Value++;
                }
            }
            EventsHelper.RaiseControlUpdateRequiredEvent();
            // The null-conditional chain turns the regen into a no-op when no document manager,
            // document or editor is available.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument?.Editor?.Regen();
        }
        /// <summary>
        /// Runs on the main thread after the external editor process ends, outside AutoCAD's command
        /// context. Queuing the reset through SendStringToExecute lets it run as a normal command
        /// in the active document. If no document is open, the exit is ignored and templates are
        /// not reset.
        /// </summary>
        private void OnDeviceEditorExited(object? sender, EventArgs e)
        {
            Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            mdiActiveDocument?.SendStringToExecute("atreset_circuit_templates\n", activate: true, wrapUpInactiveDoc: false, echoCommand: true);
        }
    }
}
