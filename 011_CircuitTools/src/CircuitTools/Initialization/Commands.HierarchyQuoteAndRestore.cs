/*
 * Provides AutoCAD commands for five jobs: launching an external updater, exporting circuit
 * hierarchy reports, requesting a quote from licensed providers, and rebuilding a project file
 * from backup data stored in the current drawing. The update check runs without a license check,
 * while the two exports, the quote request and the restore each return early when EnsureLicensed
 * fails. The restore works in stages. It reads a segmented backup blob and three metadata strings
 * from drawing XRecords, deserializes the blob into a ProjectFile, and fills empty binary payloads
 * from per-item XRecords in a second transaction. It then builds a target path from the metadata
 * and saves only after the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Serilog;
using CircuitTools.Data;
using CircuitTools.Logging;
using jalnenex.MessagePack;
using jalnenex.MessagePack.Data;
using jalnenex.MessagePack.Models;
using CircuitTools.Project;
using jalnenex.projectdb;
using jalnenex.workingdb;
using SytaRa.Licensing;
using SytaRa.Logging;
using SytaRa.RegistrySettings;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.DependencyInjection;
using BelveTix.RequestQuote.Interfaces;
using BelveTix.RequestQuote.Models;
using zalrora.Helpers;
using zalrora.UI;
using Exception = System.Exception;
using jalnenex.Data;
using DefaultBlockDefinition = jalnenex.MessagePack.Models.DefaultBlockDefinition;
using DeviceDetail = jalnenex.MessagePack.Models.DeviceDetail;
using TemplateFile = jalnenex.MessagePack.Models.TemplateFile;
using ProjectInfo = jalnenex.MessagePack.Models.ProjectInfo;

#pragma warning disable 1591

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Any exception thrown while locating or starting the updater is caught here, logged and
        /// shown to the user, so nothing propagates out of the command.
        /// </summary>
        [CommandMethod("atcheck_for_updates", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public static void atcheck_for_updates()
        {
            try
            {
                IReadOnlyList<string> checkedLocations;
                // Resolve returns every location it tried through checkedLocations, so the warning
                // below can log that list along with the registry key it consulted.
                string updaterPath = UpdaterLocator.Resolve(out checkedLocations);
                // A null path means no updater was found: the user sees a warning box and no
                // process is started.
                if (updaterPath == null)
                {
                    Log.Warning(global::StringLookup.LookupString(735374816), UpdaterLocator.RegistryKey, checkedLocations);
                    WindowHelper.ShowMessageBox(global::StringLookup.LookupString(735374604), global::StringLookup.LookupString(735374393), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    Process process = new Process();
                    // UseShellExecute is true, so the resolved path is started through the shell.
                    // The process is not waited on, so the command returns while the updater keeps
                    // running.
                    ProcessStartInfo startInfo = new ProcessStartInfo(updaterPath)
                    {
                        Arguments = global::StringLookup.LookupString(735374337),
                        UseShellExecute = true
                    };
                    process.StartInfo = startInfo;
                    process.Start();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, global::StringLookup.LookupString(735374353), global::StringLookup.LookupString(735374404), global::StringLookup.LookupString(735515967));
                WindowHelper.ShowMessageBox(global::StringLookup.LookupString(735375266) + ex.Message, global::StringLookup.LookupString(735374393), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
        /// <summary>
        /// Without a local project file path this returns silently with no message. A cancelled
        /// dialog likewise exports nothing.
        /// </summary>
        public void atexport_circuit_hierarchy()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
            {
                return;
            }
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = global::StringLookup.LookupString(735568721),
                DefaultExt = global::StringLookup.LookupString(735564386),
                AddExtension = true,
                OverwritePrompt = true,
                FileName = global::StringLookup.LookupString(735375324),
                Filter = global::StringLookup.LookupString(735523239)
            };
            // ShowDialog returns a nullable bool, and GetValueOrDefault treats null the same as a
            // cancel.
            if (saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                global::CircuitReportBuilder.ExportCircuitHierarchy(saveFileDialog.FileName);
            }
        }
        /// <summary>
        /// Follows the same flow as the hierarchy export and uses the same default extension and
        /// filter. Only the dialog title, the default file name and the export call differ.
        /// </summary>
        public void atexport_circuit_hierarchy_table()
        {
            if (!EnsureLicensed())
                return;
            if (ProjectHelper.LocalProjectFilePath == null)
            {
                return;
            }
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = global::StringLookup.LookupString(735375160),
                DefaultExt = global::StringLookup.LookupString(735564386),
                AddExtension = true,
                OverwritePrompt = true,
                FileName = global::StringLookup.LookupString(735375123),
                Filter = global::StringLookup.LookupString(735523239)
            };
            if (saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                global::CircuitReportBuilder.ExportCircuitHierarchyTable(saveFileDialog.FileName);
            }
        }
        /// <summary>
        /// Passes through a chain of gates: the license, the quote feature, the project path, the
        /// provider fetch, a non-empty filtered list, the provider choice and a non-empty quote
        /// summary. Each failed gate shows a message and returns.
        /// </summary>
        [CommandMethod("atrequest_quote", CommandFlags.Session | CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [LogCommand]
        public void atrequest_quote()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            // A valid license alone is not enough; the quote feature itself must also validate.
            if (!LicenseStatusHelper.ValidateRequestQuoteFeature())
            {
                AlertHelper.ShowInfo(global::StringLookup.LookupString(735375218), global::StringLookup.LookupString(735375006), null);
                return;
            }
            // This check uses IsNullOrWhiteSpace, so an empty or blank path also stops the
            // command, not only null.
            if (string.IsNullOrWhiteSpace(ProjectHelper.LocalProjectFilePath))
            {
                AlertHelper.ShowInfo(global::StringLookup.LookupString(735516828), global::StringLookup.LookupString(735375006), null);
                return;
            }
            List<QuoteProvider> list;
            try
            {
                var license = LicenseStatusHelper.GetLicenseDto();
                IQuoteApiService quoteApiService = ServiceLocator.GetRequiredService<IQuoteApiService>();
                // The async call starts on a thread-pool thread and the command blocks until it
                // finishes. GetAwaiter().GetResult rethrows the task's own exception instead of an
                // AggregateException, so the catch below receives it directly.
                List<QuoteProviderInfo> providers = Task.Run(() => quoteApiService.GetProvidersAsync(license)).GetAwaiter().GetResult();
                List<string> licensedQuoteFeatureCodes = LicenseStatusHelper.GetLicensedQuoteFeatureCodes();
                // Only providers matching one of the licensed quote feature codes survive. Any
                // exception in this block shows an error and ends the command before any dialog
                // opens.
                list = QuoteProvider.FilterByLicensedFeatures(providers, licensedQuoteFeatureCodes);
            }
            catch (Exception ex)
            {
                AlertHelper.ShowError(global::StringLookup.LookupString(735375074), global::StringLookup.LookupString(735375006), ex);
                return;
            }
            // An empty filtered list means no provider is usable, so the selection dialog is never
            // shown.
            if (list.Count == 0)
            {
                AlertHelper.ShowInfo(global::StringLookup.LookupString(735374863), global::StringLookup.LookupString(735375006), null);
                return;
            }
            try
            {
                ProviderSelectionDialog providerSelectionDialog = new ProviderSelectionDialog(list);
                // The command continues only when the dialog returns true and a provider is
                // actually selected.
                if (providerSelectionDialog.ShowDialog().GetValueOrDefault() && providerSelectionDialog.SelectedProvider != null)
                {
                    QuoteSummary quoteSummary;
                    // The working database context exists only long enough to read the summary.
                    // The extended timeout is applied before the query, and the context is
                    // disposed before any further UI appears.
                    using (WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                    {
                        DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.Extended);
                        quoteSummary = ServiceLocator.GetRequiredService<IQuoteDataService>().GetQuoteSummary(workingDbModel);
                    }
                    // With no line items there is nothing to quote, so the command stops before it
                    // gathers customer information.
                    if (quoteSummary.LineItems.Count == 0)
                    {
                        AlertHelper.ShowInfo(global::StringLookup.LookupString(735374932), global::StringLookup.LookupString(735375845), null);
                        return;
                    }
                    (string text, string text2, string text3) = LicenseStatusHelper.GetLicenseOwnerInfo();
                    string text4 = text;
                    string text5 = text2;
                    string text6 = text3;
                    // A null current project name becomes an empty string, so ProjectName is never
                    // null.
                    QuoteCustomerInfo customerInfo = new QuoteCustomerInfo
                    {
                        FullName = text4,
                        Email = text5,
                        Company = text6,
                        ProjectName = zalrora.Runtime.Project.CurrentProjectName ?? string.Empty
                    };
                    // The review window is modal, and the command ends when it closes. The
                    // surrounding catch covers everything from the provider dialog through this
                    // window.
                    new QuoteReviewWindow(providerSelectionDialog.SelectedProvider, quoteSummary, customerInfo).ShowDialog();
                }
            }
            catch (Exception ex2)
            {
                AlertHelper.ShowError(global::StringLookup.LookupString(735375860), global::StringLookup.LookupString(735375006), ex2);
            }
        }
        /// <summary>
        /// Uses two transactions. The first reads the backup and its metadata, and the second fills
        /// gaps in the deserialized project. After both, the command prints counts, builds a target
        /// path, asks for confirmation and saves.
        /// </summary>
        [CommandMethod("atrestore_from_drawing")]
        [LogCommand]
        public void atrestore_from_drawing()
        {
            if (!EnsureLicensed())
                return;

            Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor editor = mdiActiveDocument.Editor;
            Database database = mdiActiveDocument.Database;

            string backupTimeText = null;
            string sourceFilePath = null;
            string backupFileName = null;
            // backupBytes is assigned inside the first transaction and checked after that
            // transaction closes.
            byte[] backupBytes;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                // ReadSegmentedData assembles a backup stored across several records. Each of the
                // three metadata records below is decoded as UTF-8 only when it holds bytes;
                // otherwise its string stays null.
                backupBytes = XRecordHelper.ReadSegmentedData(database, transaction, global::StringLookup.LookupString(735375671));
                byte[] xRecordRawBytes = XRecordHelper.GetXRecordRawBytes(database, transaction, global::StringLookup.LookupString(735375644));
                if (xRecordRawBytes != null && xRecordRawBytes.Length != 0)
                {
                    backupTimeText = Encoding.UTF8.GetString(xRecordRawBytes);
                }
                byte[] xRecordRawBytes2 = XRecordHelper.GetXRecordRawBytes(database, transaction, global::StringLookup.LookupString(735375743));
                if (xRecordRawBytes2 != null && xRecordRawBytes2.Length != 0)
                {
                    sourceFilePath = Encoding.UTF8.GetString(xRecordRawBytes2);
                }
                byte[] xRecordRawBytes3 = XRecordHelper.GetXRecordRawBytes(database, transaction, global::StringLookup.LookupString(735375704));
                if (xRecordRawBytes3 != null && xRecordRawBytes3.Length != 0)
                {
                    backupFileName = Encoding.UTF8.GetString(xRecordRawBytes3);
                }
                transaction.Commit();
            }
            // A missing or empty backup ends the command with a message before any deserialization
            // is attempted.
            if (backupBytes == null || backupBytes.Length == 0)
            {
                editor.WriteMessage(global::StringLookup.LookupString(735375524));
                return;
            }
            editor.WriteMessage(global::StringLookup.LookupString(735375511));
            ProjectFile projectFile;
            try
            {
                // If deserialization fails, the error is logged, the message is written to the
                // command line and the command ends without saving anything.
                projectFile = MsgPackFileHandler.RestoreFromDrawingBackupBytes(backupBytes);
            }
            catch (Exception ex)
            {
                Log.Error(ex, global::StringLookup.LookupString(735375563));
                editor.WriteMessage(global::StringLookup.LookupString(735375393) + ex.Message);
                return;
            }
            // These counters are filled during the second transaction and only drive the messages
            // printed after it.
            int restoredBlocks = 0;
            int failedBlocks = 0;
            int filledDeviceDetails = 0;
            int filledTemplateFiles = 0;
            int filledImages = 0;
            // The loops in this transaction change the deserialized projectFile objects in memory;
            // what they write is later saved to the new file.
            using (Transaction transaction2 = database.TransactionManager.StartTransaction())
            {
                // A null collection is treated as empty, so its loop simply does nothing.
                List<DefaultBlockDefinition> defaultBlockDefinitions = projectFile.DefaultBlockDefinitions ?? new List<DefaultBlockDefinition>();
                foreach (DefaultBlockDefinition item in defaultBlockDefinitions)
                {
                    // Only blocks missing definition bytes are looked up. Blocks that already hold
                    // bytes count neither as restored nor as failed.
                    if (item.BlockDefinition == null || item.BlockDefinition.Length == 0)
                    {
                        // The key is a prefix plus the BlockId formatted with a shared format
                        // string. The device detail and template file keys below use the same
                        // format with their own prefixes.
                        string key = global::StringLookup.LookupString(735375364) + item.BlockId.ToString(global::StringLookup.LookupString(735472863));
                        byte[] xRecordRawBytes4 = XRecordHelper.GetXRecordRawBytes(database, transaction2, key);
                        if (xRecordRawBytes4 != null && xRecordRawBytes4.Length != 0)
                        {
                            try
                            {
                                (byte[] defBytes, byte[] imageFull, byte[] imageLight) = ProjectHelper.UnpackBackupSegments(xRecordRawBytes4);
                                // The definition bytes are assigned as returned. Each image
                                // replaces the current one only when its segment is non-empty, so
                                // an empty segment keeps the existing image.
                                item.BlockDefinition = defBytes;
                                if (imageFull != null && imageFull.Length != 0)
                                {
                                    item.BlockImage = imageFull;
                                }
                                if (imageLight != null && imageLight.Length != 0)
                                {
                                    item.BlockImage_L = imageLight;
                                }
                                // Counted only after the unpack succeeds. For example, three
                                // blocks unpacked and one missing record give restoredBlocks 3 and
                                // failedBlocks 1.
                                restoredBlocks++;
                            }
                            catch (Exception ex2)
                            {
                                // A failed unpack is logged with the block id and name and counted
                                // as failed, and the loop continues with the next block.
                                Log.Warning(ex2, global::StringLookup.LookupString(735375469), item.BlockId, item.BlockName);
                                failedBlocks++;
                            }
                        }
                        else
                        {
                            // A missing or empty record also counts as failed, unlike device
                            // details and template files, where a missing record is skipped
                            // without any count.
                            Log.Warning(global::StringLookup.LookupString(735376313), item.BlockId, item.BlockName);
                            failedBlocks++;
                        }
                    }
                }
                List<DeviceDetail> deviceDetails = projectFile.DeviceDetails ?? new List<DeviceDetail>();
                foreach (DeviceDetail deviceDetail in deviceDetails)
                {
                    // A detail is filled only when its own bytes are empty and the matching record
                    // has bytes. Existing bytes are never overwritten.
                    if (deviceDetail.FileBytes == null || deviceDetail.FileBytes.Length == 0)
                    {
                        string key2 = global::StringLookup.LookupString(735376374) + deviceDetail.DetailId.ToString(global::StringLookup.LookupString(735472863));
                        byte[] xRecordRawBytes5 = XRecordHelper.GetXRecordRawBytes(database, transaction2, key2);
                        if (xRecordRawBytes5 != null && xRecordRawBytes5.Length != 0)
                        {
                            deviceDetail.FileBytes = xRecordRawBytes5;
                            filledDeviceDetails++;
                        }
                    }
                }
                List<TemplateFile> templateFiles = projectFile.TemplateFiles ?? new List<TemplateFile>();
                foreach (TemplateFile templateFile in templateFiles)
                {
                    // Works like the device detail loop: only empty templates are filled, and a
                    // missing record leaves the template unchanged.
                    if (templateFile.FileBytes == null || templateFile.FileBytes.Length == 0)
                    {
                        string key3 = global::StringLookup.LookupString(735376345) + templateFile.TemplateFileId.ToString(global::StringLookup.LookupString(735472863));
                        byte[] xRecordRawBytes6 = XRecordHelper.GetXRecordRawBytes(database, transaction2, key3);
                        if (xRecordRawBytes6 != null && xRecordRawBytes6.Length != 0)
                        {
                            templateFile.FileBytes = xRecordRawBytes6;
                            filledTemplateFiles++;
                        }
                    }
                }
                // Images are restored only into the first ProjectInfo entry, and only where that
                // image is empty. filledImages counts each image filled, from 0 to 3.
                ProjectInfo projectInfo = projectFile.ProjectInfo?.FirstOrDefault();
                if (projectInfo != null)
                {
                    byte[] xRecordRawBytes7 = XRecordHelper.GetXRecordRawBytes(database, transaction2, global::StringLookup.LookupString(735376162));
                    if (xRecordRawBytes7 != null && xRecordRawBytes7.Length != 0)
                    {
                        if (projectInfo.ProjectSiteMapImage == null || projectInfo.ProjectSiteMapImage.Length == 0)
                        {
                            projectInfo.ProjectSiteMapImage = xRecordRawBytes7;
                            filledImages++;
                        }
                    }
                    byte[] xRecordRawBytes8 = XRecordHelper.GetXRecordRawBytes(database, transaction2, global::StringLookup.LookupString(735376130));
                    if (xRecordRawBytes8 != null && xRecordRawBytes8.Length != 0)
                    {
                        if (projectInfo.ContractorLogoImage == null || projectInfo.ContractorLogoImage.Length == 0)
                        {
                            projectInfo.ContractorLogoImage = xRecordRawBytes8;
                            filledImages++;
                        }
                    }
                    byte[] xRecordRawBytes9 = XRecordHelper.GetXRecordRawBytes(database, transaction2, global::StringLookup.LookupString(735376251));
                    if (xRecordRawBytes9 != null && xRecordRawBytes9.Length != 0)
                    {
                        if (projectInfo.ClientLogoImage == null || projectInfo.ClientLogoImage.Length == 0)
                        {
                            projectInfo.ClientLogoImage = xRecordRawBytes9;
                            filledImages++;
                        }
                    }
                }
                transaction2.Commit();
            }
            // The block line prints whenever any block was attempted, so a run where every block
            // failed still reports 0 restored alongside the failure count.
            if (restoredBlocks > 0 || failedBlocks > 0)
            {
                editor.WriteMessage(global::StringLookup.LookupString(735376216) + restoredBlocks + global::StringLookup.LookupString(735376037) + failedBlocks + global::StringLookup.LookupString(735376011));
            }
            // The fill counts print only when nonzero, so a backup whose items were already
            // complete prints none of these lines.
            if (filledDeviceDetails > 0)
            {
                editor.WriteMessage(global::StringLookup.LookupString(735376004) + filledDeviceDetails + global::StringLookup.LookupString(735376108));
            }
            if (filledTemplateFiles > 0)
            {
                editor.WriteMessage(global::StringLookup.LookupString(735376124) + filledTemplateFiles + global::StringLookup.LookupString(735376108));
            }
            if (filledImages > 0)
            {
                editor.WriteMessage(global::StringLookup.LookupString(735376068) + filledImages + global::StringLookup.LookupString(735376108));
            }
            string summary = string.Empty;
            // RoundtripKind keeps any UTC or offset marker in the stored text, and ToLocalTime
            // then converts the value. A parsed value with Unspecified kind is treated as UTC by
            // ToLocalTime. Text that cannot be parsed is left out of the summary.
            if (!string.IsNullOrEmpty(backupTimeText) && DateTime.TryParse(backupTimeText, null, DateTimeStyles.RoundtripKind, out var result))
            {
                summary = summary + global::StringLookup.LookupString(735375916) + result.ToLocalTime().ToString(global::StringLookup.LookupString(735527531)) + global::StringLookup.LookupString(735467261);
            }
            if (!string.IsNullOrEmpty(sourceFilePath))
            {
                summary = summary + global::StringLookup.LookupString(735375927) + sourceFilePath + global::StringLookup.LookupString(735467261);
            }
            // The backup size is always part of the summary and is formatted from the raw byte
            // count.
            summary = summary + global::StringLookup.LookupString(735375902) + FormatByteSize(backupBytes.Length) + global::StringLookup.LookupString(735375970);
            string directoryName = Path.GetDirectoryName(mdiActiveDocument.Name);
            // The file is saved beside the drawing when its name has a directory part, and on the
            // Desktop otherwise.
            string targetFolder = (string.IsNullOrEmpty(directoryName) ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : directoryName);
            string baseName;
            // The base name is chosen in priority order: the stored backup file name, then the
            // source path's file name without extension, then the first project name, then a
            // default. Every candidate except the default is sanitized.
            if (string.IsNullOrEmpty(backupFileName))
            {
                string firstProjectName;
                if (string.IsNullOrEmpty(sourceFilePath))
                {
                    firstProjectName = projectFile.ProjectInfo?.FirstOrDefault()?.ProjectName;
                    // First() is reached only after firstProjectName proved to be non-empty, which
                    // guarantees that at least one ProjectInfo entry exists.
                    baseName = (!string.IsNullOrEmpty(firstProjectName) ? SanitizeFileName(projectFile.ProjectInfo.First().ProjectName) : global::StringLookup.LookupString(735375989));
                }
                else
                {
                    baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(sourceFilePath));
                }
            }
            else
            {
                baseName = SanitizeFileName(backupFileName);
            }
            // Sanitizing can reduce a name to nothing, so the default name is applied once more
            // here.
            if (string.IsNullOrEmpty(baseName))
            {
                baseName = global::StringLookup.LookupString(735375989);
            }
            DateTime now = DateTime.Now;
            string timestamp = now.ToString(global::StringLookup.LookupString(735472339));
            // The name joins the base, a separator, a local-time timestamp and the extension, so
            // restores run at different moments produce different file names.
            string fileName = baseName + global::StringLookup.LookupString(735375943) + timestamp + global::StringLookup.LookupString(735372097);
            string targetPath = Path.Combine(targetFolder, fileName);
            // No is the default result, so the file is written only when the user explicitly
            // answers Yes.
            MessageBoxResult messageBoxResult = WindowHelper.ShowMessageBox(global::StringLookup.LookupString(735375958) + summary + global::StringLookup.LookupString(735376889) + targetPath + global::StringLookup.LookupString(735376849), global::StringLookup.LookupString(735376668), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (messageBoxResult != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                editor.WriteMessage(global::StringLookup.LookupString(735376754));
                // A failed save is logged, written to the command line and shown in an error box.
                // The success messages run only after the save returns.
                MsgPackFileHandler.SaveProjectFileToAtpx(projectFile, targetPath);
                editor.WriteMessage(global::StringLookup.LookupString(735376555) + targetPath);
                WindowHelper.ShowMessageBox(global::StringLookup.LookupString(735376561) + targetPath, global::StringLookup.LookupString(735376635), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex3)
            {
                Log.Error(ex3, global::StringLookup.LookupString(735376588));
                editor.WriteMessage(global::StringLookup.LookupString(735376440) + ex3.Message);
                WindowHelper.ShowMessageBox(global::StringLookup.LookupString(735376384) + ex3.Message, global::StringLookup.LookupString(735376460), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
