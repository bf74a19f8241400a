using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AlriMex.Infrastructure.Database;
using SytaRa;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.IxtaTo.Interfaces;
using BelveTix.Reports.Circuit;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Diagnostics;

namespace BelveTix.DesignAssistant.Services
{
    /// <summary>
    /// Orchestrates drawing validation. Handles AutoCAD setup, database connections,
    /// rule registration, and validation execution.
    /// </summary>
    public class DesignAssistantService : IDesignAssistantService, IDisposable
    {
        #region Private Fields

        private jalnenex.workingdb.WorkingDbModel? _workingDbModel;
        private Database? _acadDb;
        private readonly IAnalyticsRepository _analyticsRepo;
        private readonly ILogger _logger;


        /// <summary>
        /// Precheck rules — structured sweeps that run silently and produce
        /// the report the designer sees. Run in registration order.
        /// </summary>
        private readonly List<IValidationRule> _precheckRules = [];

        /// <summary>
        /// Agent rules — narrowly-scoped checks Claude invokes in response to
        /// designer questions. Excluded from <see cref="ValidatePrecheckRulesAsync"/>
        /// and the count shown in logs.
        /// </summary>
        private readonly List<IValidationRule> _agentRules = [];

        /// <summary>
        /// The most recent precheck results, used by <see cref="CreateExportData"/>
        /// when no results are passed in. Empty until the first precheck runs.
        /// </summary>
        private readonly List<ValidationRuleResult> _cachedPrecheckResults = [];

        /// <summary>True once the AutoCAD database and working-data context are live.</summary>
        private volatile bool _isInitialized;

        /// <summary>
        /// Guards the one-time AutoCAD access setup (<see cref="EnsureInitialized"/>).
        /// Initialization can be requested from more than one thread, so the
        /// “is <c>_isInitialized</c> already set?” check-then-act below is serialized
        /// to avoid building the working-data context twice.
        /// </summary>
        private readonly object _initLock = new();

        #endregion

        #region Constructor

        public DesignAssistantService(IAnalyticsRepository analyticsRepository, ILogger logger)
        {
            // Both dependencies are checked here, so _logger is never null afterwards.
            _analyticsRepo = analyticsRepository ?? throw new ArgumentNullException(nameof(analyticsRepository));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logger?.Debug("DesignAssistantService instance created");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Ensures AutoCAD access is initialized. Must be called on UI thread.
        /// Only initializes once - subsequent calls return immediately.
        /// Thread-safe: concurrent calls are serialized, with a double-checked
        /// fast path for the steady state.
        /// </summary>
        public void EnsureInitialized()
        {
            // Fast path without the lock: _isInitialized is volatile, so once one thread sets it,
            // other threads see it without locking.
            if (_isInitialized) return;

            lock (_initLock)
            {
                // Re-check inside the lock: another thread may have finished initialization
                // while we waited for the lock.
                if (_isInitialized) return;

                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    throw new InvalidOperationException("No active AutoCAD document");

                // The document stays locked while its database is captured; the lock is released
                // when this block ends.
                using var lck = doc.LockDocument();

                _acadDb = doc.Database;
                _workingDbModel = new jalnenex.workingdb.WorkingDbModel(
                    jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(
                        PathHelper.DefaultWorkingDatabaseName));

                // Set only after both the database and the working-data context are assigned, so a
                // thread taking the fast path never sees a half-built state. If the context
                // constructor throws, the flag stays false and the next call retries.
                _isInitialized = true;
                _logger?.Debug("DesignAssistantService initialized on {DocumentName}", doc.Name);
            }
        }

        /// <summary>
        /// Shared by both registration paths; a null rule throws here, so neither rule list ever
        /// holds a null.
        /// </summary>
        private static void AddRuleCore(List<IValidationRule> target, IValidationRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException(nameof(rule));

            target.Add(rule);
        }

        /// <summary>
        /// Registers <paramref name="rules"/> as precheck rules to be run by
        /// <see cref="ValidatePrecheckRulesAsync"/>.
        /// </summary>
        public void RegisterPrecheckRules(IEnumerable<IValidationRule> rules)
        {
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));
            foreach (var rule in rules)
            {
                // Null entries inside the sequence are skipped rather than rejected, so one gap
                // does not abort registration; only a null sequence throws.
                if (rule != null)
                    AddRuleCore(_precheckRules, rule);
            }
        }

        /// <summary>
        /// Registers <paramref name="rules"/> as agent rules — invocable by Claude
        /// via tools, but excluded from <see cref="ValidatePrecheckRulesAsync"/>.
        /// </summary>
        public void RegisterAgentRules(IEnumerable<IValidationRule> rules)
        {
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));
            foreach (var rule in rules)
            {
                if (rule != null)
                    AddRuleCore(_agentRules, rule);
            }
        }

        /// <summary>
        /// Runs all registered validation rules and returns results.
        /// Must be called after EnsureInitialized() has completed.
        /// </summary>
        public async Task<ValidationReport> ValidatePrecheckRulesAsync(
            IProgress<ValidationProgress>? progress = null,
            Func<Task>? betweenSteps = null)
        {
            EnsureInitialized();

            _logger?.Information("Starting validation with {RuleCount} rules", _precheckRules.Count);
            var startTime = DateTime.UtcNow;
            var totalStopwatch = Stopwatch.StartNew();

            var results = new List<ValidationRuleResult>();
            var totalChecks = _precheckRules.Count;
            int passedCount = 0;
            int failedCount = 0;

            // One transaction is shared by every rule in the run and is passed to each through its
            // ValidationContext.
            using var transaction = _acadDb!.TransactionManager.StartTransaction();

            try
            {
                _logger?.Debug("===== VALIDATION START =====");
                _logger?.Debug("Writing intermediate ValidationState at: start");

                // Let the panel dock/paint before the first row gains its spinner.
                progress?.Report(new ValidationProgress
                {
                    ChecksRemaining = totalChecks,
                    TotalChecks = totalChecks,
                    CurrentRuleName = ValidationState.PreparingWhat
                });
                if (betweenSteps is not null)
                    await betweenSteps();

                var loadStopwatch = Stopwatch.StartNew();
                // Report entities are loaded once, before any rule runs, so rules that depend on
                // these reports see data loaded for this run. The load time is logged separately
                // from rule time.
                BatteryCalcReport.LoadEntities(_workingDbModel!);
                LumpSumReport.LoadEntities(_workingDbModel!);
                PointToPointReport.LoadEntities(_workingDbModel!);
                loadStopwatch.Stop();
                _logger?.Debug("Report entities loading: {Elapsed}ms", loadStopwatch.ElapsedMilliseconds);

                var ruleTimings = new List<(string RuleId, long ElapsedMilliseconds)>(totalChecks);
                for (int i = 0; i < _precheckRules.Count; i++)
                {
                    var rule = _precheckRules[i];
                    _logger?.Debug("Running rule {Progress}/{Total}: {RuleId} - {RuleName}",
                        i + 1, totalChecks, rule.RuleId, rule.RuleName);

                    progress?.Report(new ValidationProgress
                    {
                        ChecksPassed = passedCount,
                        ChecksWithIssues = failedCount,
                        ChecksRemaining = totalChecks - passedCount - failedCount,
                        TotalChecks = totalChecks,
                        CurrentRuleName = rule.RuleName
                    });

                    // Let WPF paint the progress state before the rule blocks the UI thread.
                    if (betweenSteps is not null)
                        await betweenSteps();

                    var ruleStopwatch = Stopwatch.StartNew();

                    try
                    {
                        // Rules get no cancellation token and no earlier precheck results, so each
                        // precheck rule works only from the drawing and the working data.
                        var context = new ValidationContext(
                            _workingDbModel!,
                            _acadDb!,
                            transaction,
                            cancellationToken: default);

                        var ruleResult = await rule.ValidateAsync(context);
                        // The elapsed time is recorded before the result is stored, so the timing
                        // list and the results stay one-to-one even when a rule throws and the
                        // catch block records its time instead.
                        ruleTimings.Add((rule.RuleId, ruleStopwatch.ElapsedMilliseconds));
                        results.Add(ruleResult);

                        if (ruleResult.IsSuccess)
                        {
                            passedCount++;
                            _logger?.Debug("Rule {RuleId}: PASSED", rule.RuleId);
                        }
                        else
                        {
                            failedCount++;
                            // Info, not Error: an issue the designer must fix is an ordinary
                            // validation outcome, not a fault. Error severity is reserved for the
                            // genuine crash handler below.
                            _logger?.Information("[{RuleId}] !!! Rule {RuleId} FAILED - {Total} issues: Critical={Critical}, High={High}, Medium={Medium}",
                                rule.RuleId, rule.RuleId, ruleResult.FailedCount,
                                ruleResult.CriticalCount, ruleResult.HighCount, ruleResult.MediumCount);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A rule that throws does not stop the run. It is counted as a failure and
                        // stands in the report as a Critical result carrying the exception text.
                        ruleTimings.Add((rule.RuleId, ruleStopwatch.ElapsedMilliseconds));
                        _logger?.Error(ex, "{RuleName} had an error: {Error}", rule.RuleId, ex.Message);
                        results.Add(ValidationRuleResult.Create(rule.RuleId, rule.RuleName, rule.Description, rule.Category,
                            0, [ValidationResult.Fail(rule.RuleId, ValidationSeverity.Critical,
                                $"Rule execution failed: {ex.Message}",
                                new Dictionary<string, object> { ["Exception"] = ex.ToString() })]));
                        // Counting the crash as a failure keeps ChecksRemaining accurate in the
                        // next progress report.
                        failedCount++;
                    }
                }

                // Commit is reached only after every rule has run; if anything escapes the loop,
                // disposing the transaction ends it without a commit.
                transaction.Commit();
                _logger?.Debug("OK Read-only validation transaction committed");
                totalStopwatch.Stop();

                // Cache the precheck results for export.
                // Replace (not append): re-running the precheck must not accumulate.
                _cachedPrecheckResults.Clear();
                // The cache is replaced only when a run completes. A run that throws leaves the
                // previous results in place for export.
                _cachedPrecheckResults.AddRange(results);

                // Calculate score
                var totalWeight = results.Sum(r => r.Coefficient);
                var weightedPass = results.Sum(r => r.IsSuccess ? r.Coefficient : 0);
                // Score is the share of rule weight held by passing rules, not the share of rules
                // that passed, so one heavy failing rule can outweigh several light passing ones.
                // With no rules, or only zero-weight rules, the percentage is 0 instead of a
                // division by zero.
                var scorePercentage = totalWeight > 0 ? weightedPass / totalWeight : 0;
                // The percentage is scaled to a 70-point scale, the maximum shown in the
                // completion log; for example 0.5 gives 35.
                var designScore = scorePercentage * 70;

                _logger?.Information("===== VALIDATION COMPLETE =====");
                _logger?.Information("Total duration: {Elapsed}ms, Score: {Score:F2}/70 ({Percentage:P1}), Passed: {Passed}, Issues: {Issues}",
                    totalStopwatch.ElapsedMilliseconds, designScore, scorePercentage, passedCount, failedCount);
                _logger?.Information(
                    "[VALIDATION_TIMING] Total={TotalMs}ms RuleSum={RuleSumMs}ms LoadEntities={LoadMs}ms Slowest=[{Slowest}]",
                    totalStopwatch.ElapsedMilliseconds,
                    ruleTimings.Sum(t => t.ElapsedMilliseconds),
                    loadStopwatch.ElapsedMilliseconds,
                    PrecheckTimings.Slowest(ruleTimings, 5));

                // The remaining score arguments are passed as 0; only the design score and its
                // percentage are computed here.
                return ValidationReport.Create(results, startTime, totalStopwatch.Elapsed, designScore, 0, scorePercentage, 0);
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "AutoCAD exception during validation: {Error}", ex.Message);
                // The exception is logged and then rethrown unchanged, so callers still see the
                // original failure.
                throw;
            }
        }

        /// <summary>
        /// Creates export data for passing to the IxtaTo.
        /// <paramref name="cachedPrecheckResults"/> (optional) supplies the results to export;
        /// when null, the most recent precheck results are used.
        /// </summary>
        public DesignAssistantData CreateExportData(IEnumerable<ValidationRuleResult>? cachedPrecheckResults)
        {
            // A null bill of materials becomes an empty BomFile, so the export always carries one.
            var bomData = _analyticsRepo.GetBomData(_workingDbModel!)
                ?? new BomFile();
            var projectInfo = _analyticsRepo.GetProjectInfo(_workingDbModel!);

            // Any non-null argument, even an empty one, is used instead of the cache. ToList takes
            // a snapshot so the summary and the rule list are built from the same items.
            var results = (cachedPrecheckResults ?? _cachedPrecheckResults).ToList();

            // Copy validation results into IxtaTo DTOs, keeping the per-rule findings.
            var preCheckResults = new PreCheckResults
            {
                ExportDate = DateTime.UtcNow,
                Summary = new ValidationSummary
                {
                    TotalIssues = results.Sum(r => r.FailedCount),
                    CriticalIssues = results.Sum(r => r.CriticalCount),
                    MajorIssues = results.Sum(r => r.HighCount),
                    ChecksPassed = results.Sum(r => r.PassedCount)
                },
                ValidationRules = results.Select(r => new ValidationRuleData
                {
                    RuleName = r.RuleName,
                    RuleId = r.RuleId,
                    Description = r.Description,
                    Category = r.Category,
                    Weight = r.Coefficient,
                    IsSuccess = r.IsSuccess,
                    FailedCount = r.FailedCount,
                    CriticalCount = r.CriticalCount,
                    HighCount = r.HighCount,
                    MediumCount = r.MediumCount,
                    PassedCount = r.PassedCount,
                    Results = r.Results.Select(vr => new ValidationResultData
                    {
                        Id = vr.Id,
                        Message = vr.Message,
                        Severity = vr.Severity.ToString(),
                        Details = vr.Details.ToDictionary(d => d.Key, d => d.Value?.ToString() ?? "")
                    }).ToList()
                }).ToList()
            };

            return new DesignAssistantData
            {
                BillOfMaterials = bomData,
                ProjectInfo = ProjectInfoDto.FromProjectInfo(
                    projectInfo,
                    _workingDbModel?.ProjectCodes.AsNoTracking().ToList()),
                PreCheckResults = preCheckResults
            };
        }


        /// <summary>
        /// Gets the count of rules for each type.
        /// </summary>
        public Dictionary<string, int> GetRuleCounts()
        {
            // Only precheck rules are counted; agent rules are left out, as they are in the
            // validation log.
            return new Dictionary<string, int>
            {
                ["Precheck"] = _precheckRules.Count
            };
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            _precheckRules.Clear();
            _workingDbModel?.Dispose();
        }

        #endregion
    }

    /// <summary>Pure formatting for per-rule timings, kept out of the service for unit testing.</summary>
    public static class PrecheckTimings
    {
        /// <summary>
        /// The <paramref name="count"/> slowest rules, slowest first, as “RuleId=ms, …”;
        /// rules with equal timings keep their original order.
        /// </summary>
        public static string Slowest(IEnumerable<(string RuleId, long ElapsedMilliseconds)> timings, int count)
        {
            // A null input or a non-positive count yields "(none)" rather than throwing, so a
            // timing log line can never fail the validation run.
            if (timings == null || count <= 0)
                return "(none)";
            // The original position is captured before sorting, so rules with equal timings stay
            // in registration order. For example, A=10, B=30, C=30 with count 2 gives "B=30ms,
            // C=30ms".
            var slowest = timings
                .Select((timing, index) => (timing.RuleId, timing.ElapsedMilliseconds, Index: index))
                .OrderByDescending(timing => timing.ElapsedMilliseconds)
                .ThenBy(timing => timing.Index)
                .Take(count)
                .Select(timing => $"{timing.RuleId}={timing.ElapsedMilliseconds}ms")
                .ToList();
            // Empty timings produce "(none)", the same as a null input or a non-positive count, so
            // the log field is never blank.
            return slowest.Count == 0 ? "(none)" : string.Join(", ", slowest);
        }
    }
}
