/*
 * Defines AutoCAD commands that export project reports to Excel, open a dialog to send data,
 * rebuild the active drawing through a DXF round trip, open license activation, and switch a
 * per-device coverage flag on or off. Most commands first pass EnsureLicensed and then need a
 * local project file path; when that path is null they return without any message. The export
 * commands follow one flow: a save dialog proposes a name built from the current project name, a
 * report builder writes to the chosen path, and the file is opened only when the builder returns
 * at least one worksheet. The two coverage commands write the same XRecord on each selected block
 * reference and differ only in the flag value.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CircuitTools.Licensing;
using CircuitTools.Logging;
using zalrora.Helpers;
using zalrora.Settings;
using zalrora.UI;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Models;
using BelveTix.Reports.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using Exception = System.Exception;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {

        /// <summary>
        /// Needs two confirmations before anything is generated: a save location and then the
        /// circuit selection dialog. Cancelling either one ends the command with nothing written.
        /// </summary>
        [CommandMethod("atexport_bom_report")]
        [LogCommand]
        public void atexport_bom_report()
        {
            // A false result from EnsureLicensed ends the command before any dialog is shown.
            if (!EnsureLicensed())
                return;

            // A null local project path means no project is loaded, so the command does nothing
            // and shows no message.
            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
            {
                SaveFileDialog saveFileDialog = new()
                {
                    DefaultExt = ".xlsx",
                    Filter = "Excel Workbook | *.xlsx",
                    AddExtension = true,
                    FileName = zalrora.Runtime.Project.CurrentProjectName + "_BomReport.xlsx",
                };

                // ShowDialog returns a nullable bool, and only an explicit true (Save pressed)
                // continues; both false and null stop here.
                bool? result = saveFileDialog.ShowDialog();

                if (result == true)
                {
                    var window = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.ExportBomCsv);
                    window.ShowDialog();
                    // The pattern only checks that the dialog content is a SelectCircuits view and
                    // binds no variable.
                    if (window.DialogResult == true && window.Content is SelectCircuits)
                    {
                        try
                        {
                            List<ReportWorksheet> report = new();

                            // decide which version to use
                            if (SettingsHelper.CurrentProjectSettings.BOMReportSettings.GeneratePreviousVersionReport)
                            {
                                report = AssemblyQueries.GenerateBomReport(saveFileDialog.FileName, null, LayoutCache.CurrentId, true);
                            }
                            else
                            {
                                report = ReportBuilderService.GenerateAndWriteBomReport(saveFileDialog.FileName, null, LayoutCache.CurrentId, true);
                            }
                            
                            // An empty worksheet list leaves nothing to show, so the workbook is
                            // not launched.
                            if (report.Any())
                            {
                                // UseShellExecute = true makes the operating system open the .xlsx
                                // in its associated application. With false, Process.Start would
                                // try to run the workbook itself as a program.
                                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogException(ex);
                            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
                            // Concatenating the exception calls ToString, so the command line
                            // shows the type, message and stack trace, not just the message.
                            ed.WriteMessage("Error : " + ex);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// CommandFlags.Session runs this command in the application context rather than in one
        /// document's context.
        /// </summary>
        [CommandMethod("atsend_ixtato", CommandFlags.Session)]
        [LogCommand]
        public void atsend_ixtato()
        {
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
            {
                try
                {
                    var window = new IxtaToWindow();
                    var hwndSource = new System.Windows.Interop.WindowInteropHelper(window);
                    // Making AutoCAD's main window the owner keeps the modal WPF window in front
                    // of it and tied to it.
                    hwndSource.Owner = Application.MainWindow.Handle;
                    window.ShowDialog();
                }
                catch (Exception e)
                {
                    ErrorLogger.LogException(e);
                    // Only the exception message is shown to the user; the full exception goes to
                    // the log.
                    WindowHelper.ShowMessageBox("Error : " + e.Message, "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

        }

        /// <summary>
        /// Builds the conduit fill schedule with no file name and false as the last argument, then
        /// passes the worksheets to SheetReports.GenerateExcelReportFile instead of opening a saved
        /// workbook.
        /// </summary>
        [CommandMethod("atreport_conduit_fill_schedule", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atreport_conduit_fill_schedule()
        {
            if (!EnsureLicensed())
                return;


            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
            {
                // The editor is captured before the try block so the catch handler can write the
                // error message to it.
                Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
                Guid currentId = LayoutCache.CurrentId;

                try
                {
                    List<ReportWorksheet> report = CableFillQueries.GenerateConduitFillScheduleReport(null, null, currentId, false);
                    if (report.Any())
                    {
                        SheetReports.GenerateExcelReportFile(report, false, true);
                    }
                }
                catch (Exception e3)
                {
                    ErrorLogger.LogException(e3);

                    ed.WriteMessage(e3.Message);
                }
            }
        }

        [CommandMethod("atexport_conduit_fill_schedule")]
        [LogCommand]
        public void atexport_conduit_fill_schedule()
        {
            if (!EnsureLicensed())
                return;


            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
            {
                SaveFileDialog saveFileDialog = new()
                {
                    DefaultExt = ".xlsx",
                    Filter = "Excel Workbook | *.xlsx",
                    AddExtension = true,
                    FileName = zalrora.Runtime.Project.CurrentProjectName + "_Conduit_Fill_Schedule.xlsx",
                };

                bool? result = saveFileDialog.ShowDialog();

                if (result == true)
                {
                    try
                    {
                        // Same builder as the report command, but it receives the chosen file name
                        // and true, and the saved file is then opened.
                        var report = CableFillQueries.GenerateConduitFillScheduleReport(saveFileDialog.FileName, null, LayoutCache.CurrentId, true);
                        if (report.Any())
                        {
                            Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(ex);
                        Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
                        ed.WriteMessage("Error : " + ex);
                    }
                }
            }
        }

        [CommandMethod("atexport_battery_calculations")]
        [LogCommand]
        public void atexport_battery_calculations()
        {
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
            {
                SaveFileDialog saveFileDialog = new()
                {
                    DefaultExt = ".xlsx",
                    Filter = "Excel Workbook | *.xlsx",
                    AddExtension = true,
                    FileName = zalrora.Runtime.Project.CurrentProjectName + "_Battery_Calc_Report.xlsx",
                };

                bool? result = saveFileDialog.ShowDialog();

                if (result == true)
                {
                    // Unlike the BOM export, this command binds the SelectCircuits view and passes
                    // its SelectedPanels to the generator.
                    var window = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.ExportBatteryCalculations);
                    window.ShowDialog();
                    if (window.DialogResult == true && window.Content is SelectCircuits selectCircuits)
                    {
                        List<ReportWorksheet> report = new();

                        // decide which version to use
                        if (SettingsHelper.CurrentProjectSettings.BatteryCalcSettings.GeneratePreviousVersionReport)
                        {
                            report = ReportHelpers2.GenerateBatteryReportV0_10_3_4(saveFileDialog.FileName, true, selectCircuits.SelectedPanels);
                        }
                        else
                        {
                            report = BatteryCalcReportRunner.GenerateBatteryReport(saveFileDialog.FileName, true, selectCircuits.SelectedPanels);
                        }

                        if (report.Any())
                        {
                            Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                        }
                    }

                }
            }
        }



        /// <summary>
        /// Rebuilds the active drawing as a new DWG. The current state is saved to a temporary DWG,
        /// written out as DXF, edited as text, then reopened and saved beside the source under a
        /// free " Conv" name.
        /// </summary>
        [CommandMethod("atconvert_proxy_objects", CommandFlags.Session)]
        [LogCommand]
        public void atconvert_proxy_objects()
        {
            string pathFinal;
            Database db;
            Document doc;
            string dxfPath;

            try
            {
                doc = Application.DocumentManager.MdiActiveDocument;
                // Session commands run in the application context, so the document is locked until
                // the end of this block before its database is saved or read.
                if (doc != null)
                {
                    using DocumentLock docLock = doc.LockDocument();
                    db = doc.Database;
                    // The output name is the drawing name plus " Conv"; for example, Plan.dwg
                    // gives "Plan Conv".
                    string longPath = Path.GetFileNameWithoutExtension(db.Filename) + " Conv";
                    string sourceExtension = Path.GetExtension(db.Filename);

                    string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    // Only a drawing saved at a rooted path and not loaded from a DXF continues,
                    // and its output goes into the source folder. In every other case a resource
                    // message is written and the command returns.
                    if (Path.IsPathRooted(db.Filename) && sourceExtension.ToLower() != ".dxf")
                    {
                        folderPath = Path.GetDirectoryName(db.Filename);
                    }
                    else
                    {
                        doc.Editor.WriteMessage(JalnenexResourceHelper.GetString("SaveDrawingError"));
                        return;
                    }

                    pathFinal = Path.Combine(folderPath, longPath + ".dwg");

                    // Two randomly named temporary files are used: one for a DWG copy of the
                    // current state and one for the DXF export.
                    string tmpOldPath = Path.GetTempPath() + Path.GetRandomFileName();
                    dxfPath = Path.GetTempPath() + Path.GetRandomFileName();

                    int count = 1;

                    // The loop looks for an unused output name. If "Plan Conv.dwg" exists, the
                    // first pass has no _digits suffix to replace, so the name becomes "Plan
                    // Conv_1.dwg" and count becomes 2. If that file exists too, the suffix is
                    // replaced to give "Plan Conv_2.dwg", and so on.
                    while (File.Exists(pathFinal))
                    {
                        // create another path
                        if (Regex.IsMatch(pathFinal, @"_\d*\.dwg$", RegexOptions.IgnoreCase))
                        {
                            pathFinal = Regex.Replace(pathFinal, @"_\d*\.dwg$", $"_{count}.dwg", RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            pathFinal = Path.Combine(folderPath, longPath + "_1.dwg");
                        }

                        count++;

                    }

                    // originalGuids is passed by ref to both OpenOldFile and OpenNewFile, so
                    // whatever the first call leaves in it reaches the second.
                    string originalGuids = null;
                    // SaveAs writes the in-memory drawing, including unsaved edits, to the
                    // temporary copy that is then opened as a separate database.
                    db.SaveAs(tmpOldPath, DwgVersion.Current);

                    using (Database tmpOldDb = DeviceDataService.OpenOldFile(tmpOldPath, ref originalGuids))
                    {
                        EmptyContext.PrepareForDxfOut(tmpOldDb);
                        // The 16 is DxfOut's precision argument (decimal places written). The side
                        // database is disposed when this block ends.
                        tmpOldDb.DxfOut(dxfPath, 16, DwgVersion.Current);
                    }

                    GC.Collect();

                    string tmpDxfContent = File.ReadAllText(dxfPath);
                    // The whole DXF is read as one string, every span matching the pattern is
                    // deleted, and the edited text overwrites the same temporary file.
                    string replacedDxfContent
                        = Regex.Replace(
                            tmpDxfContent, @"0[^\d^\d]*[\W\S]*[\W\S]*(datatype_m_BeginInTrans)+[\d]*[\W\S]*(end_user_acad_2023)+", "",
                            RegexOptions.Multiline | RegexOptions.Singleline);
                    File.WriteAllText(dxfPath, replacedDxfContent);

                    // The edited DXF is reopened through OpenNewFile and saved as a DWG at the
                    // unique path. That path is then opened as a new document, and the current
                    // drawing stays open.
                    using (Database tmpNewDb = DeviceDataService.OpenNewFile(dxfPath, ref originalGuids))
                    {
                        tmpNewDb.SaveAs(pathFinal, DwgVersion.Current);
                    }
                    GC.Collect();
                    Application.DocumentManager.AppContextOpenDocument(pathFinal);
                }
            }
            catch (Exception ex)
            {
                // Any failure in this command is reported in a message box only.
                WindowHelper.ShowMessageBox($"Error : {ex.Message}");
            }

        }

        /// <summary>
        /// Has no EnsureLicensed guard, so activation can be reached while the tool is unlicensed.
        /// </summary>
        [CommandMethod("atlicense", CommandFlags.UsePickSet)]
        [LogCommand]
        public void atlicense()
        {
            var window = new ActivationWindow();
            window.ShowDialog();
        }

        /// <summary>
        /// Clears the coverage flag on every block reference in the project-scoped selection,
        /// redraws, and leaves the same objects selected.
        /// </summary>
        [CommandMethod("athidecoverage", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [LogCommand]
        public void athidecoverage()
        {
            if (!EnsureLicensed())
                return;


            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
            {
                List<LayoutCache.BlockInfo> selectionList = new();
                // SelectEntities replaces the list through its out parameter, so the new()
                // assignment above is only a placeholder.
                ProjectScopes.SelectEntities(out selectionList, null, false, true, false);

                Database db = Application.DocumentManager.MdiActiveDocument.Database;

                // One transaction covers every selected block and is committed once after the
                // loop. The finally block disposes it even when the loop throws.
                Transaction transaction = db.TransactionManager.StartTransaction();
                try
                {

                    foreach (LayoutCache.BlockInfo selectionInfo in selectionList)
                    {
                        try
                        {
                            // The two true arguments open erased objects and objects on locked
                            // layers without throwing. Erased objects are then skipped by
                            // IsErased, and anything that is not a BlockReference is skipped by
                            // the type pattern.
                            if (transaction.GetObject(selectionInfo.GetObjectId(), OpenMode.ForRead, true, true) is BlockReference obj && obj != null && !obj.IsErased)
                            {
                                var devRef = obj;
                                var xrInfo = devRef.GetXRecordSetting<XRecordEntityInfo>(db, transaction, FireCAD_SettingsConfiguration.ShowCoverageXRecordName);
                                // A block with no coverage XRecord yet gets a default instance, so
                                // the write below still creates one. When an XRecord already
                                // exists, its other fields are carried over.
                                if (xrInfo == null)
                                    xrInfo = new XRecordEntityInfo();
                                xrInfo.ShowCoverage = false;
                                // The record is written back under the same
                                // ShowCoverageXRecordName key that it was read from.
                                devRef.AddXRecordSetting(db, transaction, xrInfo, FireCAD_SettingsConfiguration.ShowCoverageXRecordName);
                            }
                        }
                        catch (Exception blockReferenceExcep)
                        {
                            // Failures are caught and logged for each block, so one bad block does
                            // not stop the others or prevent the commit.
                            ErrorLogger.LogException(blockReferenceExcep);
                        }


                    }
                    transaction.Commit();
                }
                finally
                {
                    if (transaction != null)
                        transaction.Dispose();
                }
                // A regen is needed so the changed flag shows on screen. Null-conditional calls
                // make this step a no-op when there is no active document.
                Core.Application.DocumentManager?.MdiActiveDocument?.Editor?.Regen();

                if (selectionList.Any())
                {
                    // Sets the pickfirst selection again to the processed object ids, so the same
                    // devices stay selected after the regen.
                    Core.Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(selectionList.Select(x => x.GetObjectId()).ToArray());
                }

            }
        }

        /// <summary>
        /// Mirrors athidecoverage step for step except that the flag is set to true; a change to
        /// one command likely needs the same change in the other.
        /// </summary>
        [CommandMethod("atshowcoverage", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [LogCommand]
        public void atshowcoverage()
        {
            if (!EnsureLicensed())
                return;


            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
            {
                List<LayoutCache.BlockInfo> selectionList = new();
                ProjectScopes.SelectEntities(out selectionList, null, false, true, false);

                Database db = Application.DocumentManager.MdiActiveDocument.Database;

                Transaction transaction = db.TransactionManager.StartTransaction();
                try
                {

                    foreach (LayoutCache.BlockInfo selectionInfo in selectionList)
                    {
                        try
                        {
                            if (transaction.GetObject(selectionInfo.GetObjectId(), OpenMode.ForRead, true, true) is BlockReference obj && obj != null && !obj.IsErased)
                            {
                                var devRef = obj;
                                var xrInfo = devRef.GetXRecordSetting<XRecordEntityInfo>(db, transaction, FireCAD_SettingsConfiguration.ShowCoverageXRecordName);
                                if (xrInfo == null)
                                    xrInfo = new XRecordEntityInfo();
                                // The only line that differs from the hide command: the coverage
                                // flag is turned on here.
                                xrInfo.ShowCoverage = true;
                                devRef.AddXRecordSetting(db, transaction, xrInfo, FireCAD_SettingsConfiguration.ShowCoverageXRecordName);
                            }
                        }
                        catch (Exception blockReferenceExcep)
                        {
                            ErrorLogger.LogException(blockReferenceExcep);
                        }


                    }
                    transaction.Commit();
                }
                finally
                {
                    if (transaction != null)
                        transaction.Dispose();
                }
                Core.Application.DocumentManager?.MdiActiveDocument?.Editor?.Regen();
                if (selectionList.Any())
                {
                    Core.Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(selectionList.Select(x => x.GetObjectId()).ToArray());
                }

            }
        }

        /// <summary>
        /// Exports the project completion report to the chosen path and then opens it. Unlike the
        /// other exports, it does not check for an empty result.
        /// </summary>
        [CommandMethod("atexport_project_completion_report", CommandFlags.Session)]
        [LogCommand]
        public void atexport_project_completion_report()
        {
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
            {
                SaveFileDialog saveFileDialog = new()
                {
                    DefaultExt = ".xlsx",
                    Filter = "Excel Workbook | *.xlsx",
                    AddExtension = true,
                    FileName = zalrora.Runtime.Project.CurrentProjectName + "_ProjectCompletionReport.xlsx",
                };

                bool? result = saveFileDialog.ShowDialog();

                if (result == true)
                {
                    // The export runs outside the try block; only launching the file is guarded.
                    CircuitReportBuilder.ExportProjectCompletionReport(saveFileDialog.FileName);

                    try
                    {
                        Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                    }
                    catch (Exception bomExcep)
                    {
                        ErrorLogger.LogException(bomExcep);
                        // A launch failure is logged and shown to the user in full, including the
                        // stack trace.
                        WindowHelper.ShowMessageBox(bomExcep.ToString());
                    }
                }
            }
        }
    }
}
