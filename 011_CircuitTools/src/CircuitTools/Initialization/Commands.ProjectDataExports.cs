/*
 * Implements AutoCAD commands that move project report data in and out of the drawing: inserting a
 * title-block report, placing a scale label, exporting project, device and legend data to a chosen
 * file, and importing device data back. Every command except the import checks the license first,
 * and the title-block and export commands also require a local project file path. The export
 * commands share one pattern: configure a SaveFileDialog, call a report builder with the chosen
 * path, then open the written file with its associated application. Exceptions are logged through
 * ErrorLogger and reported to the user either on the command line or in a message box.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using jalnenex.Dialogs;
using CircuitTools.Logging;
using CircuitTools.Project;
using zalrora.Helpers;
using zalrora.Runtime;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using SytaRa.Licensing;
using SytaRa.Logging;
using zalrora.Settings;
using zalrora.UI.Events;
using Microsoft.Win32;
using BelveTix.Reports.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace CircuitTools.Initialization
{
    /// <summary>
    /// Class for implementing AutoCAD commands for the plugin
    /// </summary>
    public partial class Commands
    {
        /// <summary>
        /// Generates a titleblock report and adds it to drawing
        /// </summary>
        [CommandMethod("atreport_titleblock", CommandFlags.Session)]
        [LogCommand]
        public void atreport_titleblock()
        {
            // The outer try catches anything the steps below do not handle themselves, logs it and
            // prints a generic message; the null-conditional keeps the catch from failing when no
            // document is active.
            try
            {
                // SelectionHolder carries the title block picked on the UI thread back to this
                // command.
                var selection = new SelectionHolder();
                if (!LicenseStatusHelper.ValidateLicenseV2(false))
                    return;
                // With no local project there is nothing to report on, so a message is printed and
                // the command ends.
                if (ProjectHelper.LocalProjectFilePath == null)
                {
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringLookup.LookupString(735523273));
                    return;
                }
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    return;
                }

                // Cleared before the pick so the null check below can only mean that nothing was
                // chosen during this call.
                selection.TitleBlock = null;
                // Dispatcher.Invoke runs SelectTitleBlock synchronously on the WPF UI thread and
                // blocks until it returns, so TitleBlock has its final value when it is checked
                // next.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(selection.SelectTitleBlock));
                if (selection.TitleBlock == null)
                {
                    document.Editor.WriteMessage(StringLookup.LookupString(735523122));
                    return;
                }

                // Refresh md-options block positions before regenerating the report
                try
                {
                    // A failure here is only logged; report generation still proceeds.
                    RevisionQueries.RefreshMdOptionsBlockReferences();
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(ex, StringLookup.LookupString(735523179), StringLookup.LookupString(735523139));
                }

                // Generate report for the selected frame ONLY
                ReportWorksheet? report = null;
                // A null report and an exception both end the command with a message; in the
                // exception case the exception text is appended to the message.
                try
                {
                    // The report is built from the current layout id and the single title block
                    // selected above.
                    report = TitleBlockSelectors.GenerateReport(LayoutCache.CurrentId, selection.TitleBlock);
                    if (report == null)
                    {
                        document.Editor.WriteMessage(StringLookup.LookupString(735522985));
                        return;
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(ex, StringLookup.LookupString(735522949), StringLookup.LookupString(735523139));
                    document.Editor.WriteMessage(StringLookup.LookupString(735523062) + ex.Message);
                    return;
                }

                // A null ObjectId means insertion produced no object, and the command returns
                // without printing the success message.
                ObjectId objId = SheetReports.InsertReportInAutocadFile(report, document);
                if (objId.IsNull)
                    return;

                try
                {
                    // Regen redraws the drawing, and SendStringToExecute queues a command string
                    // that runs after this command ends, without echoing it. A failure in either
                    // step is only logged, and the success message below is still printed.
                    document.Editor.Regen();
                    document.SendStringToExecute(StringLookup.LookupString(735522856), true, false, false);
                }
                catch (Exception refreshEx)
                {
                    ErrorLogger.LogException(refreshEx, StringLookup.LookupString(735522864), StringLookup.LookupString(735523139));
                }

                document.Editor.WriteMessage(StringLookup.LookupString(735522834));
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException(ex, StringLookup.LookupString(735522889), StringLookup.LookupString(735523139));
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(StringLookup.LookupString(735523744));
            }
        }

        /// <summary>
        /// Prompts for a scale, places an MText label at a picked point in model space, and hands
        /// the label and scale to IDrawingScaleService inside one transaction.
        /// </summary>
        [CommandMethod("ataddscale", CommandFlags.Modal)]
        [LogCommand]
        public void ataddscale()
        {
            try
            {
                if (!LicenseStatusHelper.ValidateLicenseV2(false))
                    return;
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    return;
                }
                Editor editor = document.Editor;
                Database database = document.Database;
                // Maps each keyword to a label text and a scale value. Choosing the first keyword,
                // for example, yields the text of lookup 735523809 and the value 48.0. The last
                // entry uses the same lookup for keyword and label with value 0.0; that keyword is
                // caught at the custom-choice branch below, so its 0.0 is never read.
                var options = new Dictionary<string, (string, double)>
            {
                { StringLookup.LookupString(735523731), (StringLookup.LookupString(735523809), 48.0) },
                { StringLookup.LookupString(735523830), (StringLookup.LookupString(735523781), 96.0) },
                { StringLookup.LookupString(735523626), (StringLookup.LookupString(735523646), 192.0) },
                { StringLookup.LookupString(735523586), (StringLookup.LookupString(735523689), 64.0) },
                { StringLookup.LookupString(735523709), (StringLookup.LookupString(735523662), 24.0) },
                { StringLookup.LookupString(735523667), (StringLookup.LookupString(735523493), 32.0) },
                { StringLookup.LookupString(735523466), (StringLookup.LookupString(735523486), 120.0) },
                { StringLookup.LookupString(735523567), (StringLookup.LookupString(735523571), 240.0) },
                { StringLookup.LookupString(735523532), (StringLookup.LookupString(735523532), 0.0) }
            };
                PromptKeywordOptions promptKeywordOptions = new PromptKeywordOptions(StringLookup.LookupString(735523551));
                // Each dictionary key becomes a keyword, so the user's answer is always one of
                // these keys.
                foreach (string eq in options.Keys) promptKeywordOptions.Keywords.Add(eq);
                
                // AppendKeywordsToMessage lists the keywords in the prompt, and AllowNone = false
                // means pressing Enter alone is not accepted.
                promptKeywordOptions.AppendKeywordsToMessage = true;
                promptKeywordOptions.AllowNone = false;
                PromptResult promptResult = editor.GetKeywords(promptKeywordOptions);
                // Any status other than OK, such as Escape, prints a message and ends the command.
                // Every later prompt follows the same rule.
                if (promptResult.Status != PromptStatus.OK)
                {
                    editor.WriteMessage(StringLookup.LookupString(735523385));
                    return;
                }
                string text;
                double num;
                // The custom choice asks for a name and then a number instead of taking both from
                // the table.
                if (promptResult.StringResult == StringLookup.LookupString(735523532))
                {
                    PromptStringOptions promptStringOptions = new PromptStringOptions(StringLookup.LookupString(735523343));
                    // AllowSpaces lets the name contain spaces; without it, a space would end the
                    // input.
                    promptStringOptions.AllowSpaces = true;
                    PromptResult promptResult2 = editor.GetString(promptStringOptions);
                    if (promptResult2.Status != PromptStatus.OK)
                    {
                        editor.WriteMessage(StringLookup.LookupString(735523385));
                        return;
                    }
                    text = promptResult2.StringResult;
                    PromptDoubleOptions promptDoubleOptions = new PromptDoubleOptions(StringLookup.LookupString(735523445));
                    // Negative and zero values are both refused, so a custom scale is always
                    // greater than zero.
                    promptDoubleOptions.AllowNegative = false;
                    promptDoubleOptions.AllowZero = false;
                    PromptDoubleResult promptDoubleResult = editor.GetDouble(promptDoubleOptions);
                    if (promptDoubleResult.Status != PromptStatus.OK)
                    {
                        editor.WriteMessage(StringLookup.LookupString(735523385));
                        return;
                    }
                    num = promptDoubleResult.Value;
                }
                else
                {
                    (string, double) tuple = options[promptResult.StringResult];
                    // The indexer cannot miss, because GetKeywords only returns keywords that were
                    // added from this dictionary.
                    text = tuple.Item1;
                    num = tuple.Item2;
                }
                PromptPointOptions pointOptions = new PromptPointOptions(StringLookup.LookupString(735524284));
                PromptPointResult promptPointResult = editor.GetPoint(pointOptions);
                if (promptPointResult.Status != PromptStatus.OK)
                {
                    editor.WriteMessage(StringLookup.LookupString(735523385));
                    return;
                }
                // The label and the scale service's changes share one transaction, so Abort below
                // discards both together.
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        MText mText = new MText();
                        mText.Location = promptPointResult.Value;
                        mText.Contents = StringLookup.LookupString(735524332) + text;
                        // The label height is fixed at 24 drawing units whatever scale was chosen.
                        mText.TextHeight = 24.0;
                        // Opens the block table for read and the model-space record for write,
                        // then appends the label and keeps its ObjectId for the service call.
                        ObjectId item = ((BlockTableRecord)transaction.GetObject(((BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite)).AppendEntity(mText);
                        // Registering the new MText with the transaction makes Commit write it and
                        // Abort discard it.
                        transaction.AddNewlyCreatedDBObject(mText, true);
                        string cannoScaleName = null;
                        // Reading the current annotation scale may throw; any failure leaves the
                        // name null, and null is passed on to the service.
                        try { cannoScaleName = ((ObjectContext)database.Cannoscale)?.Name; } catch { }
                        // The service receives the database, the open transaction, the label text,
                        // the scale value, the label's ObjectId and the annotation scale name.
                        ServiceLocator.GetRequiredService<IDrawingScaleService>().SetDrawingScale(database, transaction, text, num, item, cannoScaleName);
                        transaction.Commit();
                        // The confirmation is printed only after Commit succeeds.
                        editor.WriteMessage(StringLookup.LookupString(735524350) + text + StringLookup.LookupString(735524312) + num + StringLookup.LookupString(735467507));
                    }
                    catch (System.Exception ex)
                    {
                        // Aborting discards the label and anything the service changed in this
                        // transaction before the error is logged.
                        transaction.Abort();
                        ErrorLogger.LogException(ex, StringLookup.LookupString(735524143), StringLookup.LookupString(735524124));
                        editor.WriteMessage(StringLookup.LookupString(735524195));
                    }
                }
            }
            catch (System.Exception ex2)
            {
                ErrorLogger.LogException(ex2, StringLookup.LookupString(735524177), StringLookup.LookupString(735524124));
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringLookup.LookupString(735523744));
            }
        }

        /// <summary>
        /// Exports project data to a file chosen in a save dialog and then opens that file.
        /// </summary>
        [CommandMethod("atexport_project_data", CommandFlags.Session)]
        [LogCommand]
        public void atexport_project_data()
        {
            // An unlicensed session or a missing project ends the command silently.
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;
            // DefaultExt together with AddExtension appends the extension when the user omits one.
            // The suggested name is the current project name plus a suffix.
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.DefaultExt = StringLookup.LookupString(735564386);
            saveFileDialog.Filter = StringLookup.LookupString(735524017);
            saveFileDialog.AddExtension = true;
            saveFileDialog.FileName = zalrora.Runtime.Project.CurrentProjectName + StringLookup.LookupString(735523993);
            // ShowDialog returns a nullable bool, and GetValueOrDefault turns both cancel and null
            // into false.
            if (saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                // The export runs before the try, so the catch below covers only the step that
                // opens the file.
                CircuitReportBuilder.ExportProjectDataTo(saveFileDialog.FileName);
                try
                {
                    // UseShellExecute = true makes Windows open the file with the application
                    // associated with its extension.
                    Process.Start(new ProcessStartInfo(saveFileDialog.FileName)
                    {
                        UseShellExecute = true
                    });
                }
                catch (System.Exception ex)
                {
                    // The full exception text is logged and also shown in a message box.
                    ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735524077));
                    WindowHelper.ShowMessageBox(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Exports project data to a chosen file through the same steps as the command above.
        /// </summary>
        [CommandMethod("atexport_all_project_data", CommandFlags.Session)]
        [LogCommand]
        public void atexport_all_project_data()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.DefaultExt = StringLookup.LookupString(735564386);
            saveFileDialog.Filter = StringLookup.LookupString(735524017);
            saveFileDialog.AddExtension = true;
            saveFileDialog.FileName = zalrora.Runtime.Project.CurrentProjectName + StringLookup.LookupString(735523993);
            if (saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                CircuitReportBuilder.ExportProjectDataTo(saveFileDialog.FileName);
                try
                {
                    Process.Start(new ProcessStartInfo(saveFileDialog.FileName)
                    {
                        UseShellExecute = true
                    });
                }
                catch (System.Exception ex)
                {
                    ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735524041));
                    WindowHelper.ShowMessageBox(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Exports all device data to a chosen file, suggesting the project name plus its own
        /// suffix.
        /// </summary>
        [CommandMethod("atexport_all_device_data", CommandFlags.Session)]
        [LogCommand]
        public void atexport_all_device_data()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.DefaultExt = StringLookup.LookupString(735564386);
            saveFileDialog.Filter = StringLookup.LookupString(735524017);
            saveFileDialog.AddExtension = true;
            saveFileDialog.FileName = zalrora.Runtime.Project.CurrentProjectName + StringLookup.LookupString(735523881);
            if (saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                // Uses ExportAllDeviceDataTo instead of the project-data export.
                CircuitReportBuilder.ExportAllDeviceDataTo(saveFileDialog.FileName);
                try
                {
                    Process.Start(new ProcessStartInfo(saveFileDialog.FileName)
                    {
                        UseShellExecute = true
                    });
                }
                catch (System.Exception ex)
                {
                    ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735523850));
                    WindowHelper.ShowMessageBox(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Imports device data from a chosen file and refreshes spreadsheet reports. It performs no
        /// license or project check, and UsePickSet gives it access to objects selected before the
        /// command started.
        /// </summary>
        [CommandMethod("atimport_device_data", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atimport_device_data()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = StringLookup.LookupString(735562260);
            openFileDialog.Filter = StringLookup.LookupString(735522304);
            openFileDialog.Multiselect = false;
            openFileDialog.ValidateNames = false;
            OpenFileDialog openFileDialog2 = openFileDialog;
            if (openFileDialog2.ShowDialog().GetValueOrDefault())
            {
                // The chosen file is processed before the progress dialog opens.
                CircuitReportBuilder.OptimiseSheetInfo(openFileDialog2.FileName);
                using (JalnenexProgressDialog jalnenexProgressDialog = new JalnenexProgressDialog())
                {
                    jalnenexProgressDialog.Show();
                    // Maximum = 2 matches the two report passes below, each of which adds 1 to
                    // Value.
                    jalnenexProgressDialog.Maximum = 2;
                    jalnenexProgressDialog.Line1 = StringLookup.LookupString(735477013);
                    // The two passes call different RunSpreadsheetReport overloads, with a first
                    // argument of false and then true.
                    LayoutCache.RunSpreadsheetReport(false, jalnenexProgressDialog, false, false);
                    jalnenexProgressDialog.Value += 1;
                    // Cancelling during the first pass skips only the second pass; the dialog is
                    // still disposed.
                    if (!jalnenexProgressDialog.HasUserCancelled)
                    {
                        jalnenexProgressDialog.Line1 = StringLookup.LookupString(735477628);
                        LayoutCache.RunSpreadsheetReport(true, null, false, jalnenexProgressDialog, null);
                        jalnenexProgressDialog.Value += 1;
                    }
                }
                // Raised after the progress dialog is disposed, whether or not the user cancelled.
                EventsHelper.RaiseControlUpdateRequiredEvent();
            }
        }

        /// <summary>
        /// Exports the device legend to a chosen file. The command has no flags, so AutoCAD's
        /// default command behaviour applies.
        /// </summary>
        [CommandMethod("atexport_device_legend")]
        [LogCommand]
        public void atexport_device_legend()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.DefaultExt = StringLookup.LookupString(735564386);
            saveFileDialog.Filter = StringLookup.LookupString(735524017);
            saveFileDialog.AddExtension = true;
            saveFileDialog.FileName = zalrora.Runtime.Project.CurrentProjectName + StringLookup.LookupString(735523947);
            if (saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                try
                {
                    // The project setting GeneratePreviousVersionReport selects
                    // AssemblyQueries.ExportLegendToExcel; otherwise
                    // DeviceReportBuilder.GenerateLegendReport is used. Both receive the same
                    // path, null, the current layout id and true.
                    List<ReportWorksheet> source = ((!SettingsHelper.CurrentProjectSettings.LegendReportSettings.GeneratePreviousVersionReport) ? DeviceReportBuilder.GenerateLegendReport(saveFileDialog.FileName, null, LayoutCache.CurrentId, true) : AssemblyQueries.ExportLegendToExcel(saveFileDialog.FileName, null, LayoutCache.CurrentId, true));
                    // The file is opened only when at least one worksheet was produced.
                    if (source.Any())
                    {
                        Process.Start(new ProcessStartInfo(saveFileDialog.FileName)
                        {
                            UseShellExecute = true
                        });
                    }
                }
                catch (System.Exception ex)
                {
                    // The exception is logged, then written to the command line after the lookup
                    // message.
                    ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735523966));
                    Autodesk.AutoCAD.EditorInput.Editor editor = Application.DocumentManager.MdiActiveDocument.Editor;
                    string message = StringLookup.LookupString(735467261);
                    Exception ex2 = ex;
                    editor.WriteMessage(message + ((ex2 != null) ? ex2.ToString() : null));
                }
            }
        }

        /// <summary>
        /// Exports the cable legend to a chosen file through ReportHelpers.
        /// </summary>
        [CommandMethod("atexport_cable_legend")]
        [LogCommand]
        public void atexport_cable_legend()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
                return;
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.DefaultExt = StringLookup.LookupString(735564386);
            saveFileDialog.Filter = StringLookup.LookupString(735524017);
            saveFileDialog.AddExtension = true;
            saveFileDialog.FileName = zalrora.Runtime.Project.CurrentProjectName + StringLookup.LookupString(735523929);
            if (saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                try
                {
                    // The file is opened only when the export returns at least one worksheet.
                    if (ReportHelpers.ExportLegendToExcel(saveFileDialog.FileName, null, LayoutCache.CurrentId, true).Any())
                    {
                        Process.Start(new ProcessStartInfo(saveFileDialog.FileName)
                        {
                            UseShellExecute = true
                        });
                    }
                }
                catch (System.Exception ex)
                {
                    // The failure text, including the full exception, is written to the command
                    // line of the active document.
                    Autodesk.AutoCAD.EditorInput.Editor editor = Application.DocumentManager.MdiActiveDocument.Editor;
                    string message = StringLookup.LookupString(735467261);
                    Exception ex2 = ex;
                    editor.WriteMessage(message + ((ex2 != null) ? ex2.ToString() : null));
                }
            }
        }
    }
}
