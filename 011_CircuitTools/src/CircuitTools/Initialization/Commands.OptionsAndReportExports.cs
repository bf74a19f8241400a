/*
 * Provides AutoCAD commands that open project editors and export circuit reports to Excel
 * workbooks. Every command first calls EnsureLicensed, and all but the master-block editor also
 * stop silently when ProjectHelper.LocalProjectFilePath is null. When the options or drawings
 * editor is confirmed, the project data is refreshed in order: block consistency issues, then
 * region recalculation under a progress dialog, then a control-update event. The options editor
 * also rebuilds database tables and views before that refresh. The export commands ask for a save
 * path, then usually for a circuit selection, then run a report generator and open the saved file
 * when any worksheets were produced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CircuitTools.Data;
using jalnenex.Dialogs;
using CircuitTools.Logging;
using CircuitTools.Project;
using jalnenex.projectdb;
using CircuitTools.WPF_Forms;
using jalnenex.workingdb;
using zalrora.Settings;
using zalrora.UI;
using AlriMex.Infrastructure.Database;
using SytaRa;
using SytaRa.Logging;
using BelveTix.Reports.Models;
using MartinCostello.SqlLocalDb;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Serilog;
using Telerik.Windows.Controls;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders.Pdf;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders.Txt;
using Telerik.Windows.Documents.Spreadsheet.Model;
using Telerik.Windows.Zip;
using zaldaNia.Layout;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Tree;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CommandFlags = Autodesk.AutoCAD.Runtime.CommandFlags;
using CommandMethodAttribute = Autodesk.AutoCAD.Runtime.CommandMethodAttribute;
using File = System.IO.File;
using Timer = System.Timers.Timer;
using jalnenex.Data;

namespace CircuitTools.Initialization;

/// <summary>
/// Provides custom command code for AutoCAD
/// </summary>
public partial class Commands
{
    #region Command Methods

    #region ATEDIT....

    /// <summary>
    /// Registered with CommandFlags.Session, so it runs in the application context rather than
    /// inside one document's command context. This is the only command here that does not require a
    /// local project file path.
    /// </summary>
    [CommandMethod("atedit_master_block_definitions", CommandFlags.Session)]
    [LogCommand]
    public void atedit_master_block_definitions()
    {
        if (!EnsureLicensed())
        {
            return;
        }

        // The dialog is shown modally, and its result is ignored because nothing is refreshed
        // after it closes.
        var dialog = new MasterBlockDefinitionsEditor();
        dialog.ShowDialog();
    }

    [CommandMethod("atoptions", CommandFlags.Session)]
    [LogCommand]
    public void atoptions()
    {
        // Passes no initial tab, while atoptions_assistant passes AssistantSettings.HeaderName so
        // the editor is told which header to start on.
        OpenOptionsEditor(null);
    }

    [CommandMethod("atoptions_assistant", CommandFlags.Session)]
    [LogCommand]
    public void atoptions_assistant()
    {
        OpenOptionsEditor(AssistantSettings.HeaderName);
    }

    /// <summary>
    /// Collects layer names from the active drawing's layer table, reading them inside an
    /// open/close transaction. It returns an empty list when no document is active. Any exception
    /// is logged at Debug level, and the names gathered up to that point are still returned. The
    /// list is sorted case-insensitively, so "b", "A", "c" becomes "A", "b", "c".
    /// </summary>
    private static IReadOnlyList<string> GetLayerNames()
    {
        var names = new List<string>();
        try
        {
            var db = Application.DocumentManager.MdiActiveDocument?.Database;
            if (db == null) return names;
            using Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
            // Enumerating the LayerTable yields ObjectIds, so each entry is opened read-only to
            // get at its name.
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
            {
                // The type pattern skips any id that does not open as a LayerTableRecord, rather
                // than throwing a cast exception.
                if (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.LayerTableRecord ltr)
                    names.Add(ltr.Name);
            }
            tr.Commit();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, $"{nameof(Commands)} drawing layer name enumeration failed.");
        }
        // Sorting happens outside the try, so a partial list left by a failed enumeration is still
        // returned in order.
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>
    /// Shared by atoptions and atoptions_assistant. It shows the options editor with the drawing's
    /// layer names, and only when the user confirms does it rebuild the database and refresh the
    /// layout cache.
    /// </summary>
    private void OpenOptionsEditor(string? initialTab)
    {
        if (!EnsureLicensed()) return;

        // Without a local project file there is nothing to edit, so the command ends without a
        // message.
        if (ProjectHelper.LocalProjectFilePath == null) { return; }

        var dialog = new OptionsEditor
        {
            InitialTab = initialTab,
            DrawingLayers = GetLayerNames()
        };
        // Closing or cancelling gives false or null, and both return before anything is rebuilt.
        if (dialog.ShowDialog() != true) { return; }

        // Tables and views are rebuilt in two separate Execute calls, with views second, so the
        // views are built over the freshly rebuilt tables.
        ProjectDocumentHandler.Execute(StringLookup.LookupString(735372862), () => RebuildDbHelper.RebuildDatabaseTables());
        ProjectDocumentHandler.Execute(StringLookup.LookupString(735372862), () => RebuildDbHelper.RebuildDbViews());

        using (var progressDialog = new JalnenexProgressDialog())
        {
            progressDialog.Show();

            // Maximum is 2 because there are two steps below, and each one adds 1 to Value.
            progressDialog.Maximum = 2;
            progressDialog.Line1 = progressDialog.Line1 = "Drawing block concatenation errors...";
            // Block consistency issues are recalculated before regions, and this first step always
            // runs once the dialog is shown.
            LayoutCache.UpdateBlockConsistencyIssues(false, progressDialog, false, false);
            progressDialog.Value += 1;

            // If the user cancels during the first step, region recalculation is skipped and the
            // progress stops at 1 of 2.
            if (!progressDialog.HasUserCancelled)
            {
                progressDialog.Line1 = progressDialog.Line1 = "Region recalculation...";
                LayoutCache.UpdateAllRegions(true, null, false, progressDialog, null);
                progressDialog.Value += 1;
            }
        }

        // Raised after the progress dialog has been disposed, and it is raised even when the
        // region step was cancelled.
        zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
    }

    /// <summary>
    /// Edits the project's drawing list. On confirmation it runs the same two-step refresh as the
    /// options editor, then recalculates regions again for every drawing in the working database.
    /// </summary>
    [CommandMethod("atedit_project_drawings", CommandFlags.Session)]
    [LogCommand]
    public void atedit_project_drawings()
    {
        if (!EnsureLicensed())
        {
            return;
        }

        if (ProjectHelper.LocalProjectFilePath == null) { return; }

        var dialog = new DrawingsEditor();
        // Nothing is refreshed unless the dialog returns true.
        if (dialog.ShowDialog() == true)
        {
            using (var progressDialog = new JalnenexProgressDialog())
            {
                progressDialog.Show();

                progressDialog.Maximum = 2;
                progressDialog.Line1 = progressDialog.Line1 = "Drawing block concatenation errors...";
                LayoutCache.UpdateBlockConsistencyIssues(false, progressDialog, false, false);
                progressDialog.Value += 1;

                if (!progressDialog.HasUserCancelled)
                {
                    progressDialog.Line1 = progressDialog.Line1 = "Region recalculation...";
                    LayoutCache.UpdateAllRegions(true, null, false, progressDialog, null);
                    progressDialog.Value += 1;
                }
            }

            zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();

            // The working database is opened after the UI event and is disposed at the end of the
            // method by the using declaration.
            using var db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
            // SetContextTimeout(TimeoutType.Replace) is applied before the query, so the load
            // below runs under that timeout setting.
            db.SetContextTimeout(TimeoutType.Replace);
            // Load fills the Local collection with every drawing row, so the next line can read
            // the ids without another query.
            db.Drawings.Load();
            // Passes the full id list, so every drawing is covered, even if the user cancelled the
            // earlier progress dialog.
            LayoutCache.UpdateAllRegions(db.Drawings.Local.Select(d => d.DrawingId).ToList());
        }
    }

    /// <summary>
    /// Unlike the editor commands above, this one is registered without CommandFlags.Session.
    /// </summary>
    [CommandMethod("atexport_device_schedule_reports")]
    [LogCommand]
    public void atexport_device_schedule_reports()
    {
        if (!EnsureLicensed())
        {
            return;
        }

        if (ProjectHelper.LocalProjectFilePath == null) { return; }

        // The default file name is built from the current project name, so a project named "Tower"
        // suggests "Tower_DeviceSchedule.xlsx". AddExtension makes the dialog append .xlsx when
        // the user types a name without it.
        var dialog = new SaveFileDialog
        {
            DefaultExt = ".xlsx",
            Filter = "Microsoft Excel Files|*.xlsx",
            AddExtension = true,
            FileName = $"{zalrora.Runtime.Project.CurrentProjectName}_DeviceSchedule.xlsx"
        };

        // ShowDialog returns a nullable bool, and only an explicit true continues.
        bool? result = dialog.ShowDialog();

        if (result == true)
        {
            // The selection window is configured for the Device report type, and its DialogResult
            // decides whether to continue.
            RadWindow selectCircuitsWindow = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.Device);
            selectCircuitsWindow.ShowDialog();
            if (selectCircuitsWindow.DialogResult == true)
            {
                // If the window content is not a SelectCircuits control, the command ends without
                // generating anything.
                if (selectCircuitsWindow.Content is SelectCircuits sCircuits)
                {
                    List<ReportWorksheet> worksheets;
                    // The project setting chooses between the previous-version generator and the
                    // new-version one. Both receive the chosen path, true, and the selected
                    // circuits.
                    if (SettingsHelper.CurrentProjectSettings.DeviceScheduleReportSettings.GeneratePreviousVersionReport)
                    {
                        worksheets = CircuitSelectionQueries.GenerateWFDeviceSchedule(dialog.FileName, true, sCircuits.SelectedCircuits);
                    }
                    else
                    {
                        worksheets = CircuitQueryClosures.GenerateWFDeviceScheduleNewVersion(dialog.FileName, true, sCircuits.SelectedCircuits);
                    }

                    // The file is opened only when at least one worksheet came back.
                    // UseShellExecute hands the path to the shell, which launches the application
                    // associated with .xlsx.
                    if (worksheets.Any())
                    {
                        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Exports the device inspection form without a circuit selection step, and it wraps generation
    /// in a try/catch.
    /// </summary>
    [CommandMethod("atexport_device_inspection_form")]
    [LogCommand]
    public void atexport_device_inspection_form()
    {
        if (!EnsureLicensed())
        {
            return;
        }

        if (ProjectHelper.LocalProjectFilePath == null) { return; }

        var dialog = new SaveFileDialog
        {
            DefaultExt = ".xlsx",
            Filter = "Microsoft Excel Files|*.xlsx",
            AddExtension = true,
            FileName = $"{zalrora.Runtime.Project.CurrentProjectName}_DeviceInspectionForm.xlsx"
        };

        bool? result = dialog.ShowDialog();

        if (result == true)
        {
            try
            {
                // Any() on the generator's result decides whether the saved workbook is opened.
                if (CircuitQueryClosures.GenerateWFDeviceInspectionForm(dialog.FileName, true).Any())
                {
                    Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                // The exception is logged, and its full text is also written to the active
                // document's command line after a newline, so the user sees the failure in
                // AutoCAD.
                ex.LogException(string.Empty);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + ex);
            }
        }
    }

    /// <summary>
    /// Follows the same flow as the device schedule, but with the Speaker report type.
    /// </summary>
    [CommandMethod("atexport_speaker_schedule_reports")]
    [LogCommand]
    public void atexport_speaker_schedule_reports()
    {
        if (!EnsureLicensed())
        {
            return;
        }

        if (ProjectHelper.LocalProjectFilePath == null) { return; }

        var dialog = new SaveFileDialog
        {
            DefaultExt = ".xlsx",
            Filter = "Microsoft Excel Files|*.xlsx",
            AddExtension = true,
            FileName = $"{zalrora.Runtime.Project.CurrentProjectName}_SpeakerSchedule.xlsx"
        };

        bool? result = dialog.ShowDialog();

        if (result == true)
        {
            // Speaker selection uses ReportType.Speaker, and the version choice that follows picks
            // between the cached-query generator and CircuitReportHelpers.
            RadWindow selectCircuitsWindow = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.Speaker);
            selectCircuitsWindow.ShowDialog();
            if (selectCircuitsWindow.DialogResult == true)
            {
                if (selectCircuitsWindow.Content is SelectCircuits sCircuits)
                {
                    List<ReportWorksheet> worksheets;
                    if (SettingsHelper.CurrentProjectSettings.DbLossReportSettings.GeneratePreviousVersionReport)
                    {
                        worksheets = CircuitQueryCache.GenerateWFSpeakerSchedule(dialog.FileName, true, sCircuits.SelectedCircuits);
                    }
                    else
                    {
                        worksheets = CircuitReportHelpers.GenerateWFSpeakerScheduleNewVersion(dialog.FileName, true, sCircuits.SelectedCircuits);
                    }
                    if (worksheets.Any())
                    {
                        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses the Standard report type. Unlike the device and speaker exports, generation and opening
    /// are wrapped in a try/catch that logs the error and echoes it to the command line.
    /// </summary>
    [CommandMethod("atexport_point_to_point_reports")]
    [LogCommand]
    public void atexport_point_to_point_reports()
    {
        if (!EnsureLicensed())
        {
            return;
        }

        if (ProjectHelper.LocalProjectFilePath == null) { return; }

        var dialog = new SaveFileDialog
        {
            DefaultExt = ".xlsx",
            Filter = "Microsoft Excel Files|*.xlsx",
            AddExtension = true,
            FileName = $"{zalrora.Runtime.Project.CurrentProjectName}_PointToPointSchedule.xlsx"
        };

        bool? result = dialog.ShowDialog();

        if (result == true)
        {
            RadWindow selectCircuitsWindow = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.Standard);
            selectCircuitsWindow.ShowDialog();
            if (selectCircuitsWindow.DialogResult == true)
            {
                if (selectCircuitsWindow.Content is SelectCircuits sCircuits)
                {
                    try
                    {
                        List<ReportWorksheet> worksheets;
                        // PTPReportSettings selects the previous-version generator. Otherwise
                        // PointToPointReportBuilder produces the new layout.
                        if (SettingsHelper.CurrentProjectSettings.PTPReportSettings.GeneratePreviousVersionReport)
                        {
                            worksheets = CircuitQueryCache.GenerateWFPointToPointSchedule(dialog.FileName, true, sCircuits.SelectedCircuits);
                        }
                        else
                        {
                            worksheets = PointToPointReportBuilder.GenerateWFPointToPointScheduleNewVersion(dialog.FileName, true, sCircuits.SelectedCircuits);
                        }

                        if (worksheets.Any())
                        {
                            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.LogException(string.Empty);
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + ex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Exports the lump sum report, with the circuit selection configured for the
    /// TroubleshootingLumpSum report type.
    /// </summary>
    [CommandMethod("atexport_lump_sum_reports")]
    [LogCommand]
    public void atexport_lump_sum_reports()
    {
        if (!EnsureLicensed())
        {
            return;
        }

        if (ProjectHelper.LocalProjectFilePath == null) { return; }

        var dialog = new SaveFileDialog
        {
            DefaultExt = ".xlsx",
            Filter = "Microsoft Excel Files|*.xlsx",
            AddExtension = true,
            FileName = $"{zalrora.Runtime.Project.CurrentProjectName}_LumpSumReport.xlsx"
        };

        bool? result = dialog.ShowDialog();

        if (result == true)
        {
            RadWindow selectCircuitsWindow = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.TroubleshootingLumpSum);
            selectCircuitsWindow.ShowDialog();
            if (selectCircuitsWindow.DialogResult == true)
            {
                if (selectCircuitsWindow.Content is SelectCircuits sCircuits)
                {
                    List<ReportWorksheet> worksheets;
                    // LumpSumReportSettings chooses between the cached-query generator and
                    // LumpSumReportRunner.
                    if (SettingsHelper.CurrentProjectSettings.LumpSumReportSettings.GeneratePreviousVersionReport)
                    {
                        worksheets = CircuitQueryCache.GenerateWFLumpSumReport(dialog.FileName, true, sCircuits.SelectedCircuits);
                    }
                    else
                    {
                        worksheets = LumpSumReportRunner.GenerateWFLumpSumReportNewVersion(dialog.FileName, true, sCircuits.SelectedCircuits);
                    }

                    if (worksheets.Any())
                    {
                        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Exports the dB loss report with a single generator: there is no previous-version switch and
    /// no try/catch.
    /// </summary>
    [CommandMethod("atexport_db_loss_reports")]
    [LogCommand]
    public void atexport_db_loss_reports()
    {
        if (!EnsureLicensed())
        {
            return;
        }

        if (ProjectHelper.LocalProjectFilePath == null) { return; }

        var dialog = new SaveFileDialog
        {
            DefaultExt = ".xlsx",
            Filter = "Microsoft Excel Files|*.xlsx",
            AddExtension = true,
            FileName = $"{zalrora.Runtime.Project.CurrentProjectName}_DbLossReport.xlsx"
        };

        bool? result = dialog.ShowDialog();

        if (result == true)
        {
            RadWindow selectCircuitsWindow = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.DbLoss);
            selectCircuitsWindow.ShowDialog();
            if (selectCircuitsWindow.DialogResult == true)
            {
                if (selectCircuitsWindow.Content is SelectCircuits sCircuits)
                {
                    // The generator's result is checked with Any(), so an empty worksheet list
                    // leaves the saved file unopened.
                    if (CircuitReportBuilder2.GenerateWFDbLossReport(dialog.FileName, true, sCircuits.SelectedCircuits).Any())
                    {
                        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                }
            }
        }
    }

    #endregion
    #endregion
}
