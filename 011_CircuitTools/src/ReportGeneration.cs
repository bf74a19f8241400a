/*
 * Runs caller-supplied worksheet builders on a thread-pool task, using a new long-running working
 * database context, while a modal progress dialog shows percent done and item counts. Progress
 * reports go through Progress<T>. Each report checks the dialog's cancel button and an optional
 * cancel check from the enclosing scope, and cancels a shared token source if either asks. Two
 * AsyncLocal values record whether the call runs under an AsyncFlowScope. Inside a scope, empty
 * and cancelled runs stay silent and failures are rethrown as ReportException. Outside a scope,
 * the user gets a message box and an empty list is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CircuitTools.Data;
using jalnenex.Dialogs;
using jalnenex.workingdb;
using BelveTix.Reports.Models;
using Serilog;
using jalnenex.Data;

/// <summary>
/// Runs report worksheet generation on a background thread behind a cancellable progress dialog.
/// </summary>
internal static partial class ReportGeneration
{
    /// <summary>
    /// True while the current async flow runs under an AsyncFlowScope. AsyncLocal values flow into
    /// awaited calls and started tasks, but changes made inside them don't flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<bool> _isInReportScope = new AsyncLocal<bool>();
    /// <summary>
    /// Extra cancel condition supplied by the enclosing scope. ShouldCancel treats a null value as
    /// no request.
    /// </summary>
    private static readonly AsyncLocal<Func<bool>> _cancelCheck = new AsyncLocal<Func<bool>>();

    /// <summary>
    /// Raised when a report fails while running inside a report scope.
    /// </summary>
    internal sealed class ReportException : Exception
    {
        private readonly string _reportTitle;

        /// <summary>
        /// Takes the inner exception's message as its own, so callers see the original failure
        /// text, and keeps the original as InnerException.
        /// </summary>
        public ReportException(string reportTitle, Exception innerException)
            : base(innerException.Message, innerException)
        {
            _reportTitle = reportTitle;
        }
    }

    /// <summary>
    /// Marks the current async flow as running inside a report scope and restores the previous state on dispose.
    /// </summary>
    private sealed class AsyncFlowScope : IDisposable
    {
        private readonly bool _previousInScope;
        private readonly Func<bool> _previousCancelCheck;

        /// <summary>
        /// Saves the outer values before overwriting them, so the scope can be undone later.
        /// </summary>
        public AsyncFlowScope(Func<bool> cancelCheck)
        {
            _previousInScope = _isInReportScope.Value;
            _isInReportScope.Value = true;
            _previousCancelCheck = _cancelCheck.Value;
            _cancelCheck.Value = cancelCheck;
        }

        /// <summary>
        /// Restores the saved values rather than clearing them, so disposing a nested scope leaves
        /// the outer scope's flag and cancel check in force.
        /// </summary>
        public void Dispose()
        {
            _isInReportScope.Value = _previousInScope;
            _cancelCheck.Value = _previousCancelCheck;
        }
    }

    private static bool IsInReportScope() => _isInReportScope.Value;

    /// <summary>
    /// True once the user cancelled the dialog or the enclosing scope asks to cancel.
    /// </summary>
    private static bool ShouldCancel(JalnenexProgressDialog dialog, Func<bool> isCancelRequested)
    {
        // Either source is enough to cancel; a null cancel check counts as no request.
        return dialog.HasUserCancelled || (isCancelRequested?.Invoke() ?? false);
    }

    private static void RequestCancel(CancellationTokenSource cancelSource)
    {
        // Cancel is reached on every later progress report once cancellation is wanted; the guard
        // skips the repeated calls.
        if (!cancelSource.IsCancellationRequested)
        {
            cancelSource.Cancel();
        }
    }

    /// <summary>
    /// Runs a report that produces a single worksheet.
    /// </summary>
    public static async Task<List<ReportWorksheet>> RunSingleWorksheetReportAsync<T0, T1>(
        string title,
        string subtitle,
        Func<T0> firstArgFactory,
        Func<T1> secondArgFactory,
        Action<WorkingDbModel> onStart,
        Func<WorkingDbModel, T0, T1, IProgress<ReportProgress>, CancellationToken, ReportWorksheet> factory)
    {
        // Wraps the single worksheet in a one-element list so the shared runner handles dialog,
        // cancellation and errors. A cancelled or failed run still returns an empty list.
        return await RunReportAsync<T0, T1>(
            title,
            subtitle,
            firstArgFactory,
            secondArgFactory,
            onStart,
            (context, firstArg, secondArg, progress, token) => new List<ReportWorksheet> { factory(context, firstArg, secondArg, progress, token) });
    }

    /// <summary>
    /// Runs a report on a background thread with its own working database context,
    /// showing a progress dialog that allows cancellation.
    /// </summary>
    public static async Task<List<ReportWorksheet>> RunReportAsync<T0, T1>(
        string title,
        string subtitle,
        Func<T0> firstArgFactory,
        Func<T1> secondArgFactory,
        Action<WorkingDbModel> onStart,
        Func<WorkingDbModel, T0, T1, IProgress<ReportProgress>, CancellationToken, List<ReportWorksheet>> runWorksheets)
    {
        // Cancelled only from the progress handler, so a cancel takes effect only after the worker
        // reports progress and then observes the token.
        using var cancelSource = new CancellationTokenSource();
        // Read once on the caller's flow and captured by the progress handler, so the handler uses
        // the check in force when the run started.
        Func<bool> isCancelRequested = _cancelCheck.Value;
        // AutoClose is off, so every exit path below closes the dialog explicitly. Maximum is 100
        // because PercentComplete is assigned directly as the dialog value.
        using var dialog = new JalnenexProgressDialog
        {
            AutoClose = false,
            CancelButton = true,
            Modal = true,
            Marquee = false,
            Title = title,
            ShowTimeRemaining = true,
            Line1 = subtitle,
            Maximum = 100
        };

        try
        {
            dialog.Show();

            // Progress<T> captures the current SynchronizationContext when constructed, so if this
            // runs on the UI thread the handler updates the dialog there rather than on the
            // worker.
            IProgress<ReportProgress> progress = new Progress<ReportProgress>(report =>
            {
                if (ShouldCancel(dialog, isCancelRequested))
                {
                    RequestCancel(cancelSource);
                }

                dialog.Line1 = report.CurrentOperation;
                // The cast truncates fractional percents; for example, 42.9 shows as 42.
                dialog.Value = (int)report.PercentComplete;
                // The counter line is written only when a total is known; otherwise Line2 keeps
                // its earlier text.
                if (report.TotalItems > 0)
                {
                    dialog.Line2 = $"{StringLookup.LookupString(735563041)}{report.CurrentItem}{StringLookup.LookupString(735564511)}{report.TotalItems}";
                }
            });

            // Both factories run on the calling thread before the background task starts.
            T0 firstArg = firstArgFactory();
            T1 secondArg = secondArgFactory();

            // Passing the token only prevents the task from starting if it is already cancelled.
            // Once running, runWorksheets must observe the token and throw
            // OperationCanceledException to reach the cancel path.
            var worksheets = await Task.Run(() =>
            {
                // Each run creates and disposes its own context inside the task, so no context is
                // shared between runs.
                using var context = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                DatabaseTimeoutConfig.SetContextTimeout(context, TimeoutType.LongRunning);
                progress?.Report(new ReportProgress { PercentComplete = 0d, CurrentOperation = StringLookup.LookupString(735564454) });
                // Runs after the 0% report and before any worksheet is built.
                onStart?.Invoke(context);
                return runWorksheets(context, firstArg, secondArg, progress, cancelSource.Token);
            }, cancelSource.Token);

            // An empty result closes the dialog and tells the user only when outside a report
            // scope.
            if (worksheets.Count == 0)
            {
                dialog.Close();
                if (!IsInReportScope())
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox(StringLookup.LookupString(735341105), StringLookup.LookupString(735341073), MessageBoxButton.OK);
                }
            }
            else
            {
                dialog.Close();
            }

            return worksheets;
        }
        catch (OperationCanceledException)
        {
            // Logged at information level rather than as an error; the run returns an empty list,
            // just like an empty result.
            Log.Logger.Information(title + StringLookup.LookupString(735316516));
            dialog.Close();
            if (!IsInReportScope())
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox(title + StringLookup.LookupString(735316486), StringLookup.LookupString(735366601), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return new List<ReportWorksheet>();
        }
        catch (Exception ex)
        {
            SytaRa.Logging.ErrorLogger.LogException(ex, StringLookup.LookupString(735316584) + title, StringLookup.LookupString(735316558), StringLookup.LookupString(735316565), 202);
            dialog.Close();
            // Inside a scope the failure is rethrown wrapped, leaving presentation to the scope.
            // Outside a scope it is shown with the exception message and swallowed.
            if (IsInReportScope())
            {
                throw new ReportException(title, ex);
            }

            zalrora.Helpers.WindowHelper.ShowMessageBox(StringLookup.LookupString(735317499) + ex.Message, StringLookup.LookupString(735341073), MessageBoxButton.OK, MessageBoxImage.Error);
            return new List<ReportWorksheet>();
        }
    }
}
