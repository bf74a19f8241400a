/*
 * Registers the add-in's AutoCAD commands for license checks, the assistant and AI review
 * palettes, news, the help PDF and resetting conduit ids. Most commands first call EnsureLicensed,
 * which validates quietly and, when that fails, loops through the activation window until the
 * license validates or the user cancels. Several assistant commands are aliases that funnel into
 * atdesign_assistant. atdesign_precheck_refresh blocks the command while pumping UI messages until
 * a review task completes. The static isInitialized flag and initLock make the startup log entry
 * run once per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using CircuitTools;
using CircuitTools.Data;
using CircuitTools.Logging;
using CircuitTools.Project;
using jalnenex.workingdb;
using SytaRa.Licensing;
using SytaRa.Logging;
using AlriMex.EntityCache.Core;
using Microsoft.EntityFrameworkCore;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using jalnenex.Data;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Static, so it is shared by every Commands instance; it is set once and never reset in
        /// this class.
        /// </summary>
        private static bool isInitialized = false;
        private static readonly object initLock = new object();

        /// <summary>
        /// Uses double-checked locking: the first test skips the lock on every call after the
        /// first, and the second test inside the lock stops a thread that passed the first test
        /// while another thread was still inside. The flag is set before logging, so if logging
        /// throws, no later call tries again.
        /// </summary>
        internal static void InitializeLogging()
        {
            if (isInitialized) return;

            lock (initLock)
            {
                if (isInitialized) return;

                isInitialized = true;

                // Builds a contextual logger that tags the entry with the startup operation and
                // machine and user details.
                var logger = Serilog.Log.ForContext("Operation", "ApplicationStartup")
                    .ForContext("SessionId", System.Environment.MachineName)
                    .ForContext("SessionId", System.Environment.UserName);

                // Falls back to "Unknown" when the assembly name carries no Version.
                logger.Information("JALNENEX Add-in loaded - Version: {Version}",
                    Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown");
            }
        }

        /// <summary>
        /// Stopwatch.Frequency is ticks per second. Multiplying by 1000.0 first forces
        /// floating-point division, so fractions survive: with a frequency of 10,000,000, 25,000
        /// ticks gives 2.5 ms.
        /// </summary>
        private static double TicksToMilliseconds(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Forwards the object ids to LayoutCache.ResetConduitBlockReferences with both flags
        /// false.
        /// </summary>
        private static void ProcessObjectIds(List<Autodesk.AutoCAD.DatabaseServices.ObjectId> items, string itemType)
        {
            var itemStopwatch = Stopwatch.StartNew();
            LayoutCache.ResetConduitBlockReferences(items, false, false);
        }

        /// <summary>
        /// Returns true at once when a quiet validation passes. Otherwise it shows the activation
        /// window repeatedly, returning true as soon as validation passes and false once the user
        /// stops retrying. Any exception is logged and treated as unlicensed, so callers only need
        /// to check the bool.
        /// </summary>
        internal static bool EnsureLicensed()
        {
#pragma warning disable CA1031
            try
            {
                if (!LicenseStatusHelper.ValidateLicenseV2(showMessage: false))
                {
                    // The do-while body always runs at least once, so this initial Cancel is
                    // replaced before the loop condition is first read.
                    var activationResult = System.Windows.MessageBoxResult.Cancel;
                    do
                    {
                        // A fresh window is created on each pass; ShowDialog blocks until the user
                        // closes it.
                        var window = new Licensing.ActivationWindow();
                        window.ShowDialog();

                        // Validation is repeated after the window closes, so an activation
                        // finished inside the window ends the loop with success.
                        if (LicenseStatusHelper.ValidateLicenseV2(showMessage: false))
                        {
                            return true;
                        }

                        // Only an OK result repeats the loop; any other result falls through to
                        // return false.
                        activationResult = zalrora.Helpers.WindowHelper.ShowMessageBox(
                            "Email sent!  Please check your email, find the verification code and come back to finish the activation."
                            + Environment.NewLine + "Click 'Try Again' to proceed, 'Cancel' to abort.",
                            "Verification Code Required",
                            System.Windows.MessageBoxButton.OKCancel,
                            System.Windows.MessageBoxImage.Error,
                            System.Windows.MessageBoxResult.OK);
                    }
                    while (activationResult == System.Windows.MessageBoxResult.OK);

                    return false;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex);
                return false;
            }
#pragma warning restore CA1031

            // Reached only when the first quiet validation succeeded.
            return true;
        }

        // Simple commands

        [CommandMethod("atdesign_assistant", CommandFlags.Session)]
        [LogCommand]
        public void atdesign_assistant()
        {
            // Checks run in this order: license, AI feature, loaded project, then import and
            // palette; any failed check returns without touching the drawing.
            if (!Commands.EnsureLicensed())
                return;

            // The assistant is gated by the AI feature flag of the license. Force a refresh so an
            // upgrade/downgrade mid-session is picked up immediately.
            var ai = AiFeatureLicense.GetStatus(validateInternet: false, forceRefresh: true);
            // Shows the license's own refusal text when there is one and otherwise the generic
            // not-licensed message.
            if (!ai.Licensed)
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    ai.Refusal ?? AiFeatureLicense.NotLicensedMessage,
                    "JALNENEX Assistant",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // This project check runs before the import, so nothing is imported when no project is
            // open.
            if (ProjectHelper.LocalProjectFilePath == null)
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "No project loaded. Open or create a project to review.",
                    "JALNENEX Assistant",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

#pragma warning disable CA1031
            // A failure in either the import or the palette creation is logged and reported in a
            // message box instead of escaping the command.
            try
            {
                // Ensure the in-memory working set is current with the live drawing before the
                // assistant reads it.
                AssistantEngineHost.ImportDrawingToWorkingSet();

                WPF_Controls.PalleteHelper.CreateOrShowAssistantPalette();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex);
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "Failed to open the JALNENEX Assistant: " + ex.Message,
                    "JALNENEX Assistant",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
#pragma warning restore CA1031
        }

        // Command-name aliases for atdesign_assistant

        [CommandMethod("atai_review", CommandFlags.Session | CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [LogCommand]
        public void atai_review()
        {
            // Registered with the extra UsePickSet and Redraw flags but runs exactly the same path
            // as atdesign_assistant.
            atdesign_assistant();
        }

        [CommandMethod("atassistant", CommandFlags.Session)]
        [LogCommand]
        public void atassistant()
        {
            // Alias of atdesign_assistant.
            atdesign_assistant();
        }

        /// <summary>
        /// atdesign_assistant returns nothing, so this method reads the palette state instead. A
        /// missing or hidden palette ends the command, while a palette still open from an earlier
        /// run also lets the review start.
        /// </summary>
        [CommandMethod("atdesign_review", CommandFlags.Session)]
        [LogCommand]
        public void atdesign_review()
        {
            atdesign_assistant();

            var assistantControl = WPF_Controls.PalleteHelper.AssistantControl;
            // Comparing with != true treats a null palette set the same as a hidden one.
            if (assistantControl is null
                || WPF_Controls.PalleteHelper.AssistantPaletteSet?.Visible != true)
                return;

            // The review is queued on the control's dispatcher and the command returns without
            // waiting. ConfigureAwait(true) keeps the continuation on that UI thread, and
            // exceptions from the review stay with the discarded dispatcher operation rather than
            // reaching this method.
            _ = assistantControl.Dispatcher.InvokeAsync(async () =>
            {
                // Keep assistant review on its refresh path after the initial palette/session bootstrap.
                await assistantControl.StartReviewAsync().ConfigureAwait(true);
            });
        }

        /// <summary>
        /// Order: license, AI review expiration, drawing import, loaded project, precheck loading,
        /// then the palette. Unlike atdesign_assistant, the import here runs before the project
        /// check.
        /// </summary>
        [CommandMethod("atdesign_precheck", CommandFlags.Session)]
        [LogCommand]
        public void atdesign_precheck()
        {
            if (!Commands.EnsureLicensed())
                return;

            // AI review requires a valid subscription, not merely any license.
            if (!LicenseStatusHelper.ValidateAiReviewFeatureExpiration())
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "AI Review features are not available. Please ensure your license includes AI Review capabilities and is not expired.",
                    "AI Review",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Ensure the in-memory working set is current with the live drawing before the
            // assistant reads it.
            AssistantEngineHost.ImportDrawingToWorkingSet();

            if (ProjectHelper.LocalProjectFilePath == null)
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "No project loaded. Open or create a project to review.",
                    "AI Review",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Returns null on success and an error message otherwise. The message is shown as
            // information and the palette is not opened.
            var prechecksLoadError = AssistantEngineHost.TryLoadPrechecksAndDynamicDefinitesForReview();
            if (prechecksLoadError != null)
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    prechecksLoadError,
                    "AI Review",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Read outside the try, but it is first dereferenced inside it, so a missing active
            // document ends up in the catch below.
            var doc = AcAp.DocumentManager.MdiActiveDocument;
#pragma warning disable CA1031
            try
            {
                // Passes only the file name, for example "Plan.dwg" from "C:\Work\Plan.dwg".
                var fileName = Path.GetFileName(doc.Name);
                WPF_Controls.PalleteHelper.CreateOrShowDesignAssistantPalette(fileName);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex);
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "Failed to open the AI Review palette: " + ex.Message,
                    "AI Review",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
#pragma warning restore CA1031
        }

        /// <summary>
        /// Runs a precheck review synchronously against an already open palette. The project test
        /// uses IsNullOrWhiteSpace, so an empty path is rejected too, unlike the null-only tests
        /// above.
        /// </summary>
        [CommandMethod("atdesign_precheck_refresh", CommandFlags.Session)]
        [LogCommand]
        public void atdesign_precheck_refresh()
        {
            if (!Commands.EnsureLicensed())
                return;

            if (string.IsNullOrWhiteSpace(ProjectHelper.LocalProjectFilePath))
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "No project loaded. Open or create a project to review.",
                    "AI Review",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Null when the assistant drawer has not been created yet, which is treated like a
            // closed palette.
            var precheckControl = WPF_Controls.PalleteHelper.AssistantDrawer?.Precheck;
            var paletteSet = WPF_Controls.PalleteHelper.AssistantPaletteSet;
            if (precheckControl is null || paletteSet == null || !paletteSet.Visible)
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "AI Review palette is not open. Run atdesign_assistant first.",
                    "AI Review",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // While a chat turn is running, the refresh is queued to run after it and the command
            // returns at once.
            if (WPF_Controls.PalleteHelper.AssistantChatBusy)
            {
                WPF_Controls.PalleteHelper.QueuePrecheckRefreshAfterTurn();
                return;
            }

            var prechecksLoadError = AssistantEngineHost.TryLoadPrechecksAndDynamicDefinitesForReview();
            if (prechecksLoadError != null)
            {
                // Dispatcher.Invoke runs the update synchronously on the control's UI thread.
                precheckControl.Dispatcher.Invoke(() => precheckControl.ShowPrecheckLoadUnavailable(prechecksLoadError));
                return;
            }

            System.Threading.Tasks.Task reviewTask = null;
            // The review is started on the dispatcher and its task is captured through the
            // closure; the variable stays null if the invocation assigns nothing.
            precheckControl.Dispatcher.Invoke(() => reviewTask = precheckControl.StartReviewAsync());
            // Polls instead of blocking: DoEvents lets queued UI messages, such as the review's
            // own continuations, run while the command waits, and the 10 ms sleep keeps the loop
            // from spinning the CPU.
            while (reviewTask != null && !reviewTask.IsCompleted)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }

            // GetResult rethrows a failure of the review as the original exception rather than an
            // AggregateException.
            reviewTask?.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Alias that runs atdesign_precheck_refresh unchanged.
        /// </summary>
        [CommandMethod("atdesign_assistant_refresh", CommandFlags.Session)]
        [LogCommand]
        public void atdesign_assistant_refresh()
        {
            atdesign_precheck_refresh();
        }

        /// <summary>
        /// Only the ServerNotFound outcome produces a message; AlreadyDisplayed and any other
        /// outcome end silently. An exception from the fetch is logged and reported to the user.
        /// </summary>
        [CommandMethod("atnews", CommandFlags.Session)]
        [LogCommand]
        public async System.Threading.Tasks.Task atnews()
        {
            if (!Commands.EnsureLicensed())
                return;

#pragma warning disable CA1031
            try
            {
                var result = Helpers.NewsFetcher.FetchAndShow(NewsWindow.EP.InitJalnenexAppData, false);

                switch (result.Outcome)
                {
                    case Helpers.NewsFetcherResult.Outcomes.AlreadyDisplayed:
                        break;

                    case Helpers.NewsFetcherResult.Outcomes.ServerNotFound:
                        zalrora.Helpers.WindowHelper.ShowMessageBox(
                            "Something went wrong :-( Please try again later.",
                            "JALNENEX News");
                        break;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex);
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "Failed to fetch news: " + ex.Message,
                    "JALNENEX News");
            }
#pragma warning restore CA1031
        }

        /// <summary>
        /// Deletes the guard file so the news is shown again on the next fetch. A missing file is
        /// only logged, and a failed delete is logged and reported.
        /// </summary>
        [CommandMethod("atnews_reset", CommandFlags.Session)]
        [LogCommand]
        public void atnews_reset()
        {
            if (!Commands.EnsureLicensed())
                return;

#pragma warning disable CA1031
            try
            {
                // Delete the guard file so the next news fetch shows again
                var guardPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ATAI",
                    "news_shown.json");

                if (File.Exists(guardPath))
                {
                    File.Delete(guardPath);
                    Serilog.Log.Information("News guard file deleted: {Path}", guardPath);
                }
                else
                {
                    Serilog.Log.Information("News guard file not found (nothing to reset)");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to delete news guard file");
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "Error deleting news guard file: " + ex.Message,
                    "JALNENEX News");
            }
#pragma warning restore CA1031
        }

        /// <summary>
        /// Opens the user manual in the default system PDF viewer.
        /// </summary>
        [CommandMethod("athelp")]
        public void athelp()
        {
#pragma warning disable CA1031
            try
            {
                // Resolves the manual next to the loaded assembly. If the directory is null,
                // Path.Combine throws inside the try and the user sees the error message.
                var exePath = Assembly.GetExecutingAssembly().Location;
                var docsFolder = Path.GetDirectoryName(exePath)!;
                var pdfPath = Path.Combine(docsFolder, "JALNENEX_Help_EN.pdf");

                if (File.Exists(pdfPath))
                {
                    // UseShellExecute = true makes the OS open the PDF with its associated viewer;
                    // without it, Process.Start would try to run the PDF itself as a program.
                    var psi = new ProcessStartInfo
                    {
                        FileName = pdfPath,
                        UseShellExecute = true
                    };
                    _ = Process.Start(psi);
                }
                else
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox(
                        "Documentation file not found: " + pdfPath,
                        "JALNENEX Help");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to open user manual");
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "Error opening documentation: " + ex.Message,
                    "JALNENEX Help");
            }
#pragma warning restore CA1031
        }

        /// <summary>
        /// Same body as athelp, so both command names open the same PDF and report the same errors.
        /// </summary>
        [CommandMethod("athelp_pdf")]
        public void athelp_pdf()
        {
#pragma warning disable CA1031
            try
            {
                var exePath = Assembly.GetExecutingAssembly().Location;
                var docsFolder = Path.GetDirectoryName(exePath)!;
                var pdfPath = Path.Combine(docsFolder, "JALNENEX_Help_EN.pdf");

                if (File.Exists(pdfPath))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = pdfPath,
                        UseShellExecute = true
                    };
                    _ = Process.Start(psi);
                }
                else
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox(
                        "Documentation file not found: " + pdfPath,
                        "JALNENEX Help");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to open user manual");
                zalrora.Helpers.WindowHelper.ShowMessageBox(
                    "Error opening documentation: " + ex.Message,
                    "JALNENEX Help");
            }
#pragma warning restore CA1031
        }

        /// <summary>
        /// Validates with true, then shows the status text; the icon is Information for a valid
        /// license and Warning otherwise.
        /// </summary>
        [CommandMethod("atcheck_license", CommandFlags.Session)]
        [LogCommand]
        public void atcheck_license()
        {
#pragma warning disable CA1031
            // The result is shown as the activation view shows it: the licence status in a box.
            bool isValid = LicenseStatusHelper.ValidateLicenseV2(true);
            zalrora.Helpers.WindowHelper.ShowMessageBox(LicenseStatusHelper.GetLicenseStatus(), "License Information",
                System.Windows.MessageBoxButton.OK, isValid ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
#pragma warning restore CA1031
        }

        /// Same check as <c>atcheck_license</c> but skips online license validation inside <see cref="LicenseStatusHelper.ValidateLicenseV2"/>.
        [CommandMethod("atcheck_local_license", CommandFlags.Session)]
        [LogCommand]
        public void atcheck_local_license()
        {
#pragma warning disable CA1031
            // Uses the same false argument as EnsureLicensed's quiet checks; the result is
            // discarded, so this command displays nothing of its own.
            _ = LicenseStatusHelper.ValidateLicenseV2(false);
#pragma warning restore CA1031
        }

        /// <summary>
        /// Clears the assigned conduit ids in the working DB and reloads the cached segments.
        /// </summary>
        [CommandMethod("atreset_conduitids", CommandFlags.Session)]
        [LogCommand]
        public void atreset_conduitids()
        {
#pragma warning disable CA1031
            // Order matters: the cache is checked, the ids are cleared in the working database,
            // the cached segments are rebuilt from that database, the id generator is invalidated,
            // and then the labels are refreshed.
            try
            {
                var doc = AcAp.DocumentManager.MdiActiveDocument;
                var ed = doc?.Editor;
                ed?.WriteMessage("\nReset Conduit Ids...");
                ed?.WriteMessage("\nClearing all conduit ids...");

                // The as cast yields null when the registered provider is not a ProjectCache,
                // which is handled the same way as an uninitialized cache.
                var cache = SytaRa.DependencyInjection.ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
                if (cache == null || !cache.IsInitialized)
                {
                    ed?.WriteMessage("\nProject cache is not available. Reload the project and try again.");
                    return;
                }

                // A short-lived working-database context that is disposed when the try block ends
                // (using var).
                using var projDataModel = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                DatabaseTimeoutConfig.SetContextTimeout(projDataModel, TimeoutType.Mandatory);

                DatabaseOperationsHelper.ClearDynAssignedConduitIds(projDataModel);
                ed?.WriteMessage("\nConduit ids cleared in database.");

                // The segments are reloaded only after the database clear, so the cache mirrors
                // the cleared ids. AsNoTracking keeps the cached entities detached from this
                // context, which is about to be disposed.
                cache.Segments.Clear();
                var segmentsList = projDataModel.SegmentTables.AsNoTracking().ToList();
                foreach (var seg in segmentsList)
                {
                    cache.Segments.Add(seg.SegmentId, seg);
                }
                cache.ConduitIdGen.InvalidateAll();

                ed?.WriteMessage("\nConduit ids cleared");
                ed?.WriteMessage($"\n  Segments updated: {segmentsList.Count}");

                ed?.WriteMessage("\nOpen a drawing and refresh label references, then re-add the Cable every conduit.");
                // Runs inside the same try, so an exception during the label refresh is logged and
                // reported by the catch below.
                atrefresh_labels();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in atreset_conduitids");
                // The editor is fetched again here; with no active document, the error is only
                // logged.
                var ding = AcAp.DocumentManager.MdiActiveDocument?.Editor;
                if (ding is null) return;
                ding.WriteMessage("Error: " + ex.Message);
            }
#pragma warning restore CA1031
        }

        [CommandMethod("atquery_devicelabels", CommandFlags.UsePickSet)]
        [LogCommand]
        public void atquery_devicelabels()
        {
        }
    }
}
