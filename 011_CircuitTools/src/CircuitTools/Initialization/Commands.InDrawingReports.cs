/*
 * Defines the AutoCAD commands that build reports and legends. Each command first checks the
 * licence and a local project path, and returns silently if either check fails. Most commands then
 * show a circuit-selection dialog or ask for a keyword, build a list of report worksheets, and
 * pass that list to SheetReports.generateReports only when it has entries. Several commands read a
 * project setting to choose between two worksheet builders. The refresh command takes the pending
 * refresh record that a validation command stored and regenerates that report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using zalrora.Helpers;
using CircuitTools.Logging;
using CircuitTools.Project;
using zalrora.UI;
using SytaRa.Logging;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.Reports.Models;
using MsgBox = zalrora.Helpers.WindowHelper;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using jalnenex.workingdb;
using jalnenex.projectdb;
using CircuitTools.Data;
using jalnenex.Data;

namespace CircuitTools.Initialization
{
    /// <summary>
    /// AutoCAD command method class. 
    /// </summary>
    public partial class Commands
    {


        #region R E P O R T I N G   A N D   L E G E N D S

        /// <summary>
        /// CommandFlags.Session runs the command in the application context rather than in one
        /// document's context, so it can show modal windows and span documents.
        /// </summary>
        [CommandMethod("atreport_db_loss", CommandFlags.Session)]
        [LogCommand]
        public void atreport_db_loss()
        {
            // The licence check comes before anything else, so an unlicensed user never sees a
            // dialog; the project-path check then stops the command when no local project file is
            // set.
            if (!EnsureLicensed()) return;
            if (ProjectHelper.LocalProjectFilePath == null) return;


            // Create proper window using RadWindowHelper factory method
            var window = zalrora.UI.RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.DecibelCalculations);
            // ShowDialog blocks until the user closes the window, so DialogResult is final when it
            // is read below.
            window.ShowDialog();


            // Content is the SelectCircuitsControl, not the window itself
            if (window.DialogResult == true)
            {

                // A failed cast yields null and the command ends quietly, with no report and no
                // message.
                var selectCircuitsControl = window.Content as SelectCircuits;
                if (selectCircuitsControl == null) return;

                // Pass selected circuits to report generation for filtering
                var reportWorksheets = CircuitReportBuilder2.GeneratePanelDbLossReportWorksheets(null, false, selectCircuitsControl.SelectedCircuits);
                // An empty worksheet list skips generateReports, so nothing is written when the
                // selection produced no rows.
                if (reportWorksheets.Any())
                {
                    SheetReports.generateReports(reportWorksheets, false, true);
                }
            }
        }


        /// <summary>
        /// Unlike atreport_db_loss, no selection window is shown; the null circuit filter asks for
        /// a summary over every cable in the drawing.
        /// </summary>
        [CommandMethod("atreport_db_loss_summary", CommandFlags.Session)]
        [LogCommand]
        public void atreport_db_loss_summary()
        {
            if (!EnsureLicensed()) return;
            if (ProjectHelper.LocalProjectFilePath == null) return;


            // To avoid the window and go for the summary on all cables in the drawing
            var reportWorksheets = CircuitReportBuilder2.GeneratePanelDbLossSummaryWorksheets(null, false, null);
            if (reportWorksheets.Any())
            {
                SheetReports.generateReports(reportWorksheets, false, true);
            }
        }

        /// <summary>
        /// Builds the device schedule for the circuits picked in the dialog. Errors in the builders
        /// or in the sheet writer are logged under the UI category rather than thrown back to
        /// AutoCAD.
        /// </summary>
        [CommandMethod("atreport_schedule", CommandFlags.Session)]
        [LogCommand]
        public void atreport_schedule()
        {
            if (!EnsureLicensed()) return;
            if (ProjectHelper.LocalProjectFilePath == null) return;

            // Create proper window using RadWindowHelper factory method
            var window = zalrora.UI.RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.Schedule);
            window.ShowDialog();


            // Content is the SelectCircuitsControl, not the window itself
            if (window.DialogResult == true)
            {
                var selectCircuitsControl = window.Content as SelectCircuits;
                if (selectCircuitsControl == null) return;

                try
                {
                    List<ReportWorksheet>? reportWorksheets = null;
                    // The project setting chooses the builder: when GeneratePreviousVersionReport
                    // is true, CircuitSelectionQueries builds the schedule; in every other case
                    // the text-based builder in CircuitQueryClosures does.
                    if(zalrora.Settings.SettingsHelper.CurrentProjectSettings.DeviceScheduleReportSettings.GeneratePreviousVersionReport == true)
                        reportWorksheets = CircuitSelectionQueries.GenerateDeviceScheduleReportWorksheets(null, false, selectCircuitsControl.SelectedCircuits);
                    else
                        reportWorksheets = CircuitQueryClosures.GenerateTextDeviceScheduleReportWorksheets(null, false, selectCircuitsControl.SelectedCircuits);

                    if (reportWorksheets.Any())
                    {
                        SheetReports.generateReports(reportWorksheets, false, true);
                    }
                }
                catch (System.Exception ex)
                {
                    // Errors are logged only; the user gets no message box or command-line note.
                    ErrorLogger.LogException(ex, "", "Report Generation", LogCategory.UI);
                }
            }
        }

        /// <remarks>
        /// Refreshes the most recently generated validation report.
        /// Reads the pending refresh from ReportRefreshState to identify which report needs refreshing,
        /// then regenerates it.
        /// </remarks>
        [CommandMethod("atrefresh_report", CommandFlags.Session)]
        [LogCommand]
        public void atrefresh_report()
        {
            if (!EnsureLicensed()) return;
            if (ProjectHelper.LocalProjectFilePath == null) return;

            // The null-conditional operator lets this command keep running when no document is
            // active; every editor write below uses ?. for the same reason.
            var editor = Application.DocumentManager.MdiActiveDocument?.Editor;

            try
            {
                // Get pending refresh stored by validation command
                var refreshInfo = ReportRefreshState.GetAndClearPendingRefresh();
                // A null record means no validation command has stored a report to refresh, so the
                // command reports that and stops before any work.
                if (refreshInfo == null)
                {
                    editor?.WriteMessage("\nNo validation report to refresh.");
                    return;
                }

                // The friendly name is worked out once and reused in the command-line note and
                // both message boxes.
                var reportName = GetReportTypeName(refreshInfo.ReportType);
                editor?.WriteMessage($"\nRefreshing {reportName}...");

                // The refresh record goes back unchanged to the refresh routine, which decides
                // which report to rebuild from it.
                var result = CacheHolders.RefreshValidationReport(refreshInfo);

                // The formatted summary is written to the command line in both branches, while the
                // message box differs only in wording and icon.
                if (result.Success)
                {
                    editor?.WriteMessage($"\n{result.GetFormattedSummary()}\n");
                    WindowHelper.ShowMessageBox(
                        $"{reportName} refreshed successfully.",
                        "Report Refreshed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    editor?.WriteMessage($"\nFailed to refresh report: {result.GetFormattedSummary()}\n");
                    WindowHelper.ShowMessageBox(
                        $"Failed to refresh {reportName}:\n{result.GetFormattedSummary()}",
                        "Refresh Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged, echoed to the command line and shown in an error box, so the
                // user always sees a failure even though nothing is thrown.
                ErrorLogger.LogException(ex, "Refresh Report", "Refresh Report",
                    LogCategory.UI);
                editor?.WriteMessage($"\nError: {ex.Message}\n");
                WindowHelper.ShowMessageBox($"Error refreshing report:\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gets the display name for a validation report type.
        /// </summary>
        private string GetReportTypeName(ReportType reportType)
        {
            // Maps each listed report type to a spaced display name. A value not listed falls to
            // the discard arm and shows its enum member name, for example "BatteryCalcs" would
            // print as is if it were missing from the list.
            return reportType switch
            {
                ReportType.TerminalAdapterSchedule => "Terminal Adapter Schedule",
                ReportType.SegmentLabelSchedule => "Segment Label Schedule",
                ReportType.OriginLoadingSchedule => "Origin Loading Schedule",
                ReportType.BatteryCalcs => "Battery Calcs",
                ReportType.DecibelRegisterSummary => "Decibel Register Summary",
                ReportType.LegendPartsSchedule => "Legend Parts Schedule",
                ReportType.CableLegend => "Cable Legend",
                ReportType.WayPanelSchedule => "Way Panel Schedule",
                ReportType.CausesAndEffectSchedule => "Causes and Effect Schedule",
                ReportType.PanelDbLoss => "Panel dB Loss",
                ReportType.DeviceSchedule => "Device Schedule",
                ReportType.SegmentSchedule => "Segment Schedule",
                ReportType.ConduitSchedule => "Conduit Schedule",
                _ => reportType.ToString()
            };
        }
        #endregion

        #region S C H E D U L E S
        [CommandMethod("atreport_cable_legend", CommandFlags.Session)]
        [LogCommand]
        public void atreport_cable_legend()
        {
            if (!EnsureLicensed()) return;
            if (ProjectHelper.LocalProjectFilePath == null) return;

            // Unlike atrefresh_report, this reads Editor without a null check, so it assumes an
            // active document.
            var editor = Application.DocumentManager.MdiActiveDocument.Editor;
            // The current layout cache id is passed to the legend builder as the project id.
            var projectId = LayoutCache.CurrentId;

            try
            {
                // Selecting from a newly created list always yields an empty list of id strings.
                var cableIdStrings = new List<LayoutCache.BlockInfo>().Select(block => block.Id.ToString()).ToList();

                // Create proper window using RadWindowHelper factory method
                var window = zalrora.UI.RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.CableLegend);
                window.ShowDialog();


                // Content is the SelectCircuitsControl, not the window itself
                if (window.DialogResult != true) return;

                var selectCircuitsControl = window.Content as SelectCircuits;
                if (selectCircuitsControl == null) return;

                // The dialog result only gates this call; the ids passed are the list built before
                // the dialog opened.
                var reportWorksheets = ReportHelpers.CableLegendReport(null, cableIdStrings, projectId, false);
                if (reportWorksheets.Any())
                {
                    SheetReports.generateReports(reportWorksheets, false, true);
                }
            }
            catch (System.Exception ex)
            {

                ErrorLogger.LogException(ex, "", "Cable Legend Report", LogCategory.UI);
                // The exception message is echoed to the command line after logging so the user
                // sees why no report appeared.
                editor.WriteMessage(ex.Message);
            }
        }

        [CommandMethod("atreport_conduit_schedule", CommandFlags.Session)]
        [LogCommand]
        public void atreport_conduit_schedule()
        {
            if (!EnsureLicensed()) return;
            if (ProjectHelper.LocalProjectFilePath == null) return;

            // Conduit scheduling is handed off entirely, with no dialog or selection of its own.
            ConduitLookup.ConduitsSchedule(null);
        }

        /// <summary>
        /// Generate Segment Label Schedule report.
        /// Prompts user to select segments or generate schedule for all segments in the drawing.
        /// </summary>
        [CommandMethod("atreport_segment_label_schedule", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atreport_segment_label_schedule()
        {
            // CommandFlags.UsePickSet on this command lets AutoCAD pass in a pre-selected set of
            // objects.
            if (!EnsureLicensed()) return;
            if (ProjectHelper.LocalProjectFilePath == null) return;

            var editor = Application.DocumentManager.MdiActiveDocument.Editor;
            var projectId = LayoutCache.CurrentId;

            try
            {
                // Prompt user for selection method
                var keywordOptions = new PromptKeywordOptions("\nSegment label schedule: ")
                {
                    AppendKeywordsToMessage = true
                };
                keywordOptions.Keywords.Add("Select");
                keywordOptions.Keywords.Add("All");
                keywordOptions.Keywords.Add("Panel");

                // Pressing Esc gives a status other than OK, which ends the command in the else
                // branch below.
                var selectionResult = editor.GetKeywords(keywordOptions);

                // dbSegmentIds starts as an empty list, so a keyword handled by neither branch,
                // such as Panel, sends an empty list to the schedule builder.
                Dictionary<string, ObjectId> selectedSegments = null;
                List<string> dbSegmentIds = new List<string>();
                if (selectionResult.Status == PromptStatus.OK)
                {
                    if (string.Equals(selectionResult.StringResult, "Select", StringComparison.OrdinalIgnoreCase))
                    {
                        // The selection helper returns the prompt result and fills a dictionary
                        // whose keys are the segment id strings used for the report.
                        var selection = ProjectScopes.SelectSegmentsForReport(false, out selectedSegments);
                        dbSegmentIds = selectedSegments != null
                            ? selectedSegments.Select(kv => kv.Key).ToList()
                            : null;

                        // The ids are taken before this status check, so a cancelled pick discards
                        // them and returns before any report is built.
                        if (selection.Status != PromptStatus.OK)
                        {
                            editor.WriteMessage("Segment selection cancelled by user.");
                            return;
                        }
                    }
                    else if (string.Equals(selectionResult.StringResult, "All", StringComparison.OrdinalIgnoreCase))
                    {
                        // No selection needed - process all segments
                        using (var dbContext = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                        {
                            // The long timeout is set before the query, because the whole segment
                            // table is loaded into memory.
                            DatabaseTimeoutConfig.SetContextTimeout(dbContext, TimeoutType.Long);
                            var allSegments = dbContext.SegmentTables.ToList();
                            // Only segments that pass the Segment filter predicate are kept, and
                            // each is reduced to its entity handle string.
                            dbSegmentIds = allSegments.Where(Segment.IncludeInSegmentLabelScheduleReport).Select(seg => seg.EntityHandle).ToList();
                        }
                    }
                }
                else
                {
                    return; // Cancelled
                }

                // The builder receives whichever id list the chosen branch produced, along with
                // the current layout cache id.
                SegmentReportBuilder.SegmentLabelSchedule(dbSegmentIds, projectId, null);
            }
            catch (System.Exception ex)
            {
                // Both the log entry and the command-line echo carry the report name, so failures
                // can be traced to this command.
                ErrorLogger.LogException(ex, "", "Segment Label Schedule Report", LogCategory.UI);
                editor.WriteMessage(ex.Message);
            }
        }
        #endregion
        #region T O O L S

        [CommandMethod("atreport_origin_loading", CommandFlags.Session)]
        [LogCommand]
        public void atreport_origin_loading()
        {
            if (!EnsureLicensed()) return;

            // Only the licence is checked; no project path is needed because no report is built.
            MsgBox.ShowMessageBox("Coming Soon...", "Origin Loading");
        }

        [CommandMethod("atreport_battery_calcs", CommandFlags.Session)]
        [LogCommand]
        public void atreport_battery_calcs()
        {
            if (!EnsureLicensed()) return;
            if (ProjectHelper.LocalProjectFilePath == null) return;

            
            // Create proper window using RadWindowHelper factory method
            var window = zalrora.UI.RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.BatteryCalculations);
            window.ShowDialog();


            // Content is the SelectCircuitsControl, not the window itself
            if(window.DialogResult == true)
            {
                var selectCircuitsControl = window.Content as SelectCircuits;
                if (selectCircuitsControl == null) return;

                try
                {
                    List<ReportWorksheet>? reportWorksheets = null;
                    // As with the schedule, the setting chooses between ReportHelpers2 and the
                    // text-based battery builder, and both receive the panels picked in the dialog
                    // rather than circuits.
                    if(zalrora.Settings.SettingsHelper.CurrentProjectSettings.BatteryCalcSettings.GeneratePreviousVersionReport == true)
                        reportWorksheets = ReportHelpers2.BatteryCalcs(null, false, panelIds: selectCircuitsControl.SelectedPanels);
                    else
                        reportWorksheets = BatteryCalcReportRunner.GenerateTextBatteryCalcReportWorksheets(null, false, panelIds: selectCircuitsControl.SelectedPanels);
                    
                    if (reportWorksheets.Any())
                    {
                        // This is the only command here that passes true as the first flag, and it
                        // regenerates the drawing display afterwards so new sheet content is
                        // redrawn.
                        SheetReports.generateReports(reportWorksheets, true, true);
                        Application.DocumentManager.MdiActiveDocument.Editor.Regen();
                    }
                }
                catch (System.Exception ex)
                {
                    // The exception is logged only, so a failure here leaves the drawing as it was
                    // with no message to the user.
                    ErrorLogger.LogException(ex, "", "Battery Calculations Report", LogCategory.UI);
                }
            }
        }

        /// <summary>
        /// UsePickSet lets a selection made before the command started be used by the Select
        /// keyword.
        /// </summary>
        [CommandMethod("atreport_legend", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atreport_legend()
        {
            if (!EnsureLicensed()) return;
            if (ProjectHelper.LocalProjectFilePath == null) return;

            var editor = Application.DocumentManager.MdiActiveDocument.Editor;
            var projectId = LayoutCache.CurrentId;


            try
            {


                // Prompt user for legend type
                var keywordOptions = new PromptKeywordOptions("\nLegend Generation: ");
                keywordOptions.Keywords.Add("Select");
                keywordOptions.Keywords.Add("Panel");
                keywordOptions.AppendKeywordsToMessage = true;

                var selectionResult = editor.GetKeywords(keywordOptions);
                // The block list starts empty and is filled only by the Select keyword; choosing
                // Panel leaves it empty, so no handles reach the legend builder.
                var extracteddevices = new List<LayoutCache.BlockInfo>();

                if (selectionResult.Status == PromptStatus.OK)
                {
                    if (string.Equals(selectionResult.StringResult, "Select", StringComparison.OrdinalIgnoreCase))
                    {
                        // SelectEntities fills extracteddevices through its out parameter; its own
                        // prompt result is not checked here.
                        ProjectScopes.SelectEntities(out extracteddevices, null, true, true, true);
                    }
                }
                else
                {
                    // A cancelled keyword prompt ends the command before the selection window
                    // opens.
                    return; // Cancelled
                }

                // The handles of the picked entities, the form the legend builders filter on.
                var cableIdStrings = extracteddevices.Select(c => c.ObjectId.Handle.ToString()).ToList();

                // Create proper window using RadWindowHelper factory method
                var window = zalrora.UI.RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.LegendSchedule);
                // The selection window opens only after the keyword prompt and any entity pick
                // have finished.
                window.ShowDialog();


                // Content is the SelectCircuitsControl, not the window itself
                if (window.DialogResult == true)
                {
                    var selectCircuitsControl = window.Content as SelectCircuits;
                    if (selectCircuitsControl == null) return;

                    List<ReportWorksheet>? reportWorksheets = null;
                    // The setting chooses between the older AssemblyQueries legend and the
                    // DeviceReportBuilder schedule; both get the same handle list and project id,
                    // with legend file extension data left out.
                    if(zalrora.Settings.SettingsHelper.CurrentProjectSettings.LegendReportSettings.GeneratePreviousVersionReport == true)
                        reportWorksheets = AssemblyQueries.textLegendReport(null, cableIdStrings, projectId, includeLegendFileExtensionData: false);
                    else
                        reportWorksheets = DeviceReportBuilder.GenerateTextLegendScheduleReportWorksheets(null, cableIdStrings, projectId, includeLegendFileExtensionData: false);
                    
                    if (reportWorksheets.Any())
                    {
                        SheetReports.generateReports(reportWorksheets, false, true);
                    }

                }



                
            }
            catch (System.Exception ex)
            {
                // The log entry names the legend command, and the message is echoed so the user
                // sees why nothing was generated.
                ErrorLogger.LogException(ex, "", "Legend Generation", LogCategory.UI);
                editor.WriteMessage(ex.Message);
            }
        }
        #endregion
    }
}
