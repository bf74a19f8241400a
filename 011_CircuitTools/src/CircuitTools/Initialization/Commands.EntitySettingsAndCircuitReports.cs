/*
 * Defines AutoCAD commands that edit settings on selected drawing entities and build circuit
 * reports. Each command first checks the licence and that a local project file path is set, and
 * returns without output if either check fails. The entity commands read the current selection
 * through ProjectScopes.SelectEntitiesCustomRedraw and pass it to DeviceDataService or to a
 * device-properties window. They then put the same entities back as the implied selection. The
 * report commands may first ask the user to pick circuits, then choose a worksheet builder based
 * on a project setting, and hand any worksheets to SheetReports.ShowReports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CircuitTools.Data;
using jalnenex.Dialogs;
using CircuitTools.Logging;
using CircuitTools.Project;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.UI;
using zalrora.UI.Events;
using SytaRa.Logging;
using SytaRa;
using SytaRa.Utils;
using Microsoft.EntityFrameworkCore;
using MethodDecorator.Fody.Interfaces;
using Telerik.Windows.Controls;
using zalrora.Settings;
using Microsoft.VisualBasic;
using Microsoft.Extensions.DependencyInjection;
using BelveTix.Reports.Models;
using Exception = System.Exception;
using jalnenex.Data;

#pragma warning disable CA1416

namespace CircuitTools.Initialization
{
    /// <summary>
    /// This class is instantiated by AutoCAD for each document when
    /// a command is called by the user the first time in the context
    /// of a given document. In other words, non static data in this class
    /// is implicitly per-document!
    /// </summary>
    public partial class Commands
    {
        /// <summary>
        /// UsePickSet lets the command read the objects selected before it started; the work itself
        /// is left to DeviceDataService and runs only when a project path is set.
        /// </summary>
        [CommandMethod("atset_vertical_constraints", CommandFlags.UsePickSet)]
        [LogCommand]
        public void atset_vertical_constraints()
        {
            // The licence check comes before the project check in every command here, so an
            // unlicensed user gets no further even with a project open.
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
                DeviceDataService.ApplyVerticalConstraints();
        }

        [CommandMethod("atset_riser_column", CommandFlags.UsePickSet)]
        [LogCommand]
        public void atset_riser_column()
        {
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
                DeviceDataService.SetRiserColumn();
        }

        [CommandMethod("atset_entity_properties", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [LogCommand]
        public void atset_entity_properties()
        {
            if (!EnsureLicensed())
                return;
            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
                return;

            // The out argument replaces this list, so the starting instance only fixes its type.
            var entities = new List<LayoutCache.BlockInfo>();
            ProjectScopes.SelectEntitiesCustomRedraw(out entities, null, true, true, false);
            if (!entities.Any())
                return;

            // Grouping on ObjectId removes repeated ids before they are turned into strings; for
            // example, three BlockInfo entries that share two ObjectIds give two id strings. These
            // strings feed both the window and the cache invalidation.
            var psIds = entities.GroupBy(x => x.ObjectId).Select(x => x.Key.ToString()).ToList();

            var radWindow = RadWindowHelper.CreateDevicePropertiesWindow(psIds, LayoutCache.CurrentId, true);
            radWindow.ShowDialog();
            var result = radWindow.DialogResult;

            // DialogResult is a nullable bool, so a null or false result skips every update below,
            // but the selection is still restored at the end.
            if (result != null && (bool)result)
            {
                var deviceProperties = (radWindow.Content as DeviceProperties);

                // Only the edited ids are invalidated, and only when the control reports changes;
                // if the window content is not DeviceProperties, the null-conditional treats it as
                // unmodified.
                if (deviceProperties?.PropertiesWereModified ?? false)
                {
                    using (var ctx = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                        CacheInvalidationHelper.InvalidateCacheAfterEntityPropertiesUpdate(ctx, LayoutCache.CurrentId, psIds);
                }

                using (var progress = new JalnenexProgressDialog())
                {
                    // RefreshAllLabels is read from the DeviceProperties type, not from this
                    // window's instance. When it is set, the whole cache is invalidated, then
                    // every label and then title blocks are refreshed; otherwise only the edited
                    // ids' labels are refreshed.
                    if (DeviceProperties.RefreshAllLabels)
                    {
                        progress.Show();

                        progress.Maximum = 2;

                        progress.Line1 = PaletteStrings.Text__Refreshing_Labels_;

                        // The context lives only for the full invalidation and is disposed before
                        // labels are refreshed, so the refresh does not run inside it.
                        using (var ctx = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                        {
                            // Sets the External timeout on this context before the full-cache
                            // invalidation runs.
                            DatabaseTimeoutConfig.SetContextTimeout(ctx, TimeoutType.External);
                            CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(ctx);
                        }

                        progress.Value += 1;

                        progress.Line1 = PaletteStrings.Text__Preparing_Labels_;

                        LayoutCache.RefreshEntityLabels(true, progress, true, false);

                        progress.Value += 1;

                        // Title blocks are refreshed only if the user did not cancel during the
                        // label refresh.
                        if (!progress.HasUserCancelled)
                        {
                            progress.Line1 = PaletteStrings.Text__Refreshing_Entity_Labels_;

                            LayoutCache.RefreshEntityTitleBlocks(true, null, true, progress, null);

                            progress.Value += 1;
                        }
                    }
                    else
                    {
                        progress.Show();

                        progress.Maximum = 1;

                        progress.Line1 = PaletteStrings.Text__Preparing_Labels_;

                        // Passes psIds so that only the entities edited in the window get new
                        // labels, in one progress step.
                        LayoutCache.RefreshEntityLabels(null, psIds, progress, false, false);

                        progress.Value += 1;
                    }
                }

                // Raised after any accepted dialog, whether or not properties changed, so
                // listening controls update.
                EventsHelper.RaiseControlUpdateRequiredEvent();
            }

            // Reselects the same entities after the command; the null-conditionals skip this if
            // there is no active document or editor.
            if (entities.Any())
                Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(entities.Select(x => x.ObjectId).ToArray());
        }

        /// <summary>
        /// Follows the same selection flow as atset_location, but passes false to
        /// ManageEntityClasses where atset_location passes true.
        /// </summary>
        [CommandMethod("atset_entity_properties_cl", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [LogCommand]
        public void atset_entity_properties_cl()
        {
            if (!EnsureLicensed())
                return;
            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
                return;

            var entities = new List<LayoutCache.BlockInfo>();
            ProjectScopes.SelectEntitiesCustomRedraw(out entities, null, true, true, false);
            if (!entities.Any())
                return;

            DeviceDataService.ManageEntityClasses(entities, false);

            if (entities.Any())
                Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(entities.Select(x => x.ObjectId).ToArray());
        }

        [CommandMethod("atset_panel_name", CommandFlags.UsePickSet)]
        [LogCommand]
        public void atset_panel_name()
        {
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
                DeviceDataService.EditPanelName(PaletteStrings.Text__Edit_Panel_Name);
        }

        [CommandMethod("atset_node_name", CommandFlags.UsePickSet)]
        [LogCommand]
        public void atset_node_name()
        {
            // Only forwards to atedit_assembly and does no licence or project check of its own
            // before the call.
            atedit_assembly();
        }


        [CommandMethod("atset_location", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [LogCommand]
        public void atset_location()
        {
            if (!EnsureLicensed())
                return;
            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
                return;

            // The selection step is the same as in atset_entity_properties; an empty selection
            // ends the command before ManageEntityClasses is called.
            var entities = new List<LayoutCache.BlockInfo>();
            ProjectScopes.SelectEntitiesCustomRedraw(out entities, null, true, true, false);
            if (!entities.Any())
                return;

            DeviceDataService.ManageEntityClasses(entities, true);

            if (entities.Any())
                Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(entities.Select(x => x.ObjectId).ToArray());
        }

        /// <summary>
        /// Unlike the entity commands above, this command has no UsePickSet flag, so it does not
        /// read a pre-existing selection.
        /// </summary>
        [CommandMethod("atset_override_address")]
        [LogCommand]
        public void atset_override_address()
        {
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
                CircuitTools2.EditOverrideAddress();
        }

        [CommandMethod("atremove_override_address")]
        [LogCommand]
        public void atremove_override_address()
        {
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
                CircuitTools2.RemoveOverrideAddress();
        }

        /// <summary>
        /// CommandFlags.Session makes AutoCAD run this command in the application context rather
        /// than in a single document's context.
        /// </summary>
        [CommandMethod("atreport_point_to_point", CommandFlags.Session)]
        [LogCommand]
        public void atreport_point_to_point()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;

            var window = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.PointToPoint);
            window.ShowDialog();

            // GetValueOrDefault treats a null DialogResult as false, so closing the window without
            // confirming ends the command.
            if (!window.DialogResult.GetValueOrDefault())
                return;

            // The variable named python holds the SelectCircuits control; it is null if the window
            // content is of another type.
            var python = window.Content as SelectCircuits;

            if (python == null)
                return;

            try
            {
                List<ReportWorksheet> worksheets;

                // The project setting chooses between the CircuitQueryCache builder and
                // PointToPointReportBuilder; both receive the same arguments and the chosen
                // circuits.
                if (SettingsHelper.CurrentProjectSettings.PTPReportSettings.GeneratePreviousVersionReport)
                    worksheets = CircuitQueryCache.CreatePointToPointWorkSheets(null, false, python.SelectedCircuits);
                else
                    worksheets = PointToPointReportBuilder.CreateWorkSheets(null, false, python.SelectedCircuits);

                // If the builder returns no worksheets, nothing is shown and the user gets no
                // message.
                if (worksheets.Any())
                    SheetReports.ShowReports(worksheets, false, true);
            }
            catch (Exception ex)
            {
                // Failures are logged and also written to the command line, with the full
                // exception text after the alert string.
                ErrorLogger.LogException(ex, string.Empty, BuildPlatform.Text__Alert_App, CauseCode.Error2, 14064);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage($"{EditorStrings.Alerts__Error_Generating_Report}{ex}");
            }
        }

        [CommandMethod("atreport_point_to_point_summary", CommandFlags.Session)]
        [LogCommand]
        public void atreport_point_to_point_summary()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;

            try
            {
                // This summary takes no circuit selection and builds worksheets for the project
                // directly, with the same null and false arguments as the detailed reports.
                var worksheets = PointToPointReportBuilder.CreateSummaryWorkSheets(null, false);

                if (worksheets.Any())
                    SheetReports.ShowReports(worksheets, false, true);
            }
            catch (Exception ex)
            {
                // Handled the same way as the detailed point-to-point report, but logged with a
                // different alert text and code.
                ErrorLogger.LogException(ex, string.Empty, BuildPlatform.Text__Alert_Core, CauseCode.Error2, 14094);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage($"{EditorStrings.Alerts__Error_Generating_Report}{ex}");
            }
        }

        [CommandMethod("atreport_speaker_schedule", CommandFlags.Session)]
        [LogCommand]
        public void atreport_speaker_schedule()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;

            var window = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.SpeakerSchedule);
            window.ShowDialog();

            if (!window.DialogResult.GetValueOrDefault())
                return;

            var selectCircuits = window.Content as SelectCircuits;

            if (selectCircuits == null)
                return;

            try
            {
                List<ReportWorksheet> worksheets;

                // For the speaker schedule, the choice of builder comes from DbLossReportSettings,
                // picking between the CircuitQueryCache builder and CircuitReportHelpers.
                if (SettingsHelper.CurrentProjectSettings.DbLossReportSettings.GeneratePreviousVersionReport)
                    worksheets = CircuitQueryCache.CreateDbLossWorkSheets(null, false, selectCircuits.SelectedCircuits);
                else
                    worksheets = CircuitReportHelpers.CreateWorkSheets(null, false, selectCircuits.SelectedCircuits);

                if (worksheets.Any())
                    SheetReports.ShowReports(worksheets, false, true);
            }
            catch (Exception ex)
            {
                // Here exceptions are only logged; unlike the point-to-point commands, nothing is
                // written to the editor.
                ErrorLogger.LogException(ex, string.Empty, BuildPlatform.Text__Alert_App, CauseCode.Error2, 14151);
            }
        }

        [CommandMethod("atreport_speaker_schedule_summary", CommandFlags.Session)]
        [LogCommand]
        public void atreport_speaker_schedule_summary()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;

            // This call has no try/catch, unlike the point-to-point summary, so an exception from
            // the builder leaves this method.
            var worksheets = CircuitReportHelpers.CreateSummaryWorkSheets(null, false);

            if (worksheets.Any())
                SheetReports.ShowReports(worksheets, false, true);
        }

        [CommandMethod("atreport_lump_sum", CommandFlags.Session)]
        [LogCommand]
        public void atreport_lump_sum()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;

            // Follows the same flow as the point-to-point report: pick circuits, then choose a
            // builder from LumpSumReportSettings.
            var window = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.LumpSum);
            window.ShowDialog();

            if (!window.DialogResult.GetValueOrDefault())
                return;

            var python = window.Content as SelectCircuits;

            if (python == null)
                return;

            try
            {
                List<ReportWorksheet> worksheets;

                // When the project asks for the previous report version, the CircuitQueryCache
                // builder is used; otherwise LumpSumReportRunner builds the worksheets.
                if (SettingsHelper.CurrentProjectSettings.LumpSumReportSettings.GeneratePreviousVersionReport)
                    worksheets = CircuitQueryCache.CreateLumpSumWorkSheets(null, false, python.SelectedCircuits);
                else
                    worksheets = LumpSumReportRunner.CreateWorkSheets(null, false, python.SelectedCircuits);

                if (worksheets.Any())
                    SheetReports.ShowReports(worksheets, false, true);
            }
            catch (Exception ex)
            {
                // Failures are only logged, with no command-line message.
                ErrorLogger.LogException(ex, string.Empty, BuildPlatform.Text__Alert_App, CauseCode.Error2, 14263);
            }
        }

        [CommandMethod("atreport_lump_sum_summary", CommandFlags.Session)]
        [LogCommand]
        public void atreport_lump_sum_summary()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;

            // Like the speaker-schedule summary, this summary has no selection window and no
            // exception handling.
            var worksheets = LumpSumReportRunner.CreateSummaryWorkSheets(null, false);

            if (worksheets.Any())
                SheetReports.ShowReports(worksheets, false, true);
        }
    }
}
