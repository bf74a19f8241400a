/*
 * Validates four decibel loss and speaker schedule reports by running one child rule per report
 * and combining their results into a single composite result. The constructor builds the children
 * around one shared fingerprint service and repository. ValidateAsync runs the children
 * concurrently and sorts their results by the flags they carry: up to date, outdated, fingerprint
 * mismatch, or numbers not generated. From those groups it picks exactly one outcome: full pass,
 * prerequisite failure, partial pass, or mismatch failure. Several steps index results by
 * position, so the order of GetChildRules ties each index to a report name.
 */
using System.Linq;
using System.Threading.Tasks;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using Microsoft.Extensions.DependencyInjection;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    /// <summary>
    /// Composite rule that checks all computed decibel loss report tables (SpeakerSchedule,
    /// SpeakerScheduleSummary, DecibelLoss, DecibelLossSummary): their ComputedReportMetadata
    /// entries are in the DB and their fingerprints match what the drawing would emit.
    /// Delegates to the four individual report rules.
    /// </summary>
    public class DecibelLossReportsRule : CompositeReportValidationRule
    {
        /// <summary>
        /// Each child field is set once in the constructor and returned by GetChildRules, so the
        /// composite and any code in the assembly that reads these fields see the same instances.
        /// </summary>
        internal SpeakerScheduleRule SpeakerScheduleRule;
        internal SpeakerScheduleSummaryRule SpeakerScheduleSummaryRule;
        internal DecibelLossRule DecibelLossRule;
        internal DecibelLossSummaryRule DecibelLossSummaryRule;

        /// <summary>
        /// Both parameters default to null and are passed through unchanged to every child, so all
        /// four children share the same service and repository instances, including when they are
        /// null.
        /// </summary>
        public DecibelLossReportsRule(
            IDrawingFingerprintService reportFingerprintService = null,
            IDecibelLossReportRepository repository = null)
        {
            SpeakerScheduleRule = new SpeakerScheduleRule(reportFingerprintService, repository);
            SpeakerScheduleSummaryRule = new SpeakerScheduleSummaryRule(reportFingerprintService, repository);
            DecibelLossRule = new DecibelLossRule(reportFingerprintService, repository);
            DecibelLossSummaryRule = new DecibelLossSummaryRule(reportFingerprintService, repository, null);
        }

        public override string RuleId => "decibelloss_reports";
        public override string RuleName => "Decibel loss reports";
        public override string Description => "Verifies that decibel loss and speaker schedule reports are computed and up to date";
        public override ValidationRuleType RuleType => ValidationRuleType.Report;
        public override RuleCategory Category => RuleCategory.Report;
        protected override string ReportDisplayName => "Decibel loss reports";

        /// <summary>
        /// The order here fixes the index of each child's result: 0 speaker schedule, 1 its
        /// summary, 2 decibel loss, 3 its summary. Both GetOutdatedReportNames and ValidateAsync
        /// read results by these positions, so reordering or adding children means updating those
        /// index checks too.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<IValidationRule> GetChildRules()
        {
            return new IValidationRule[]
            {
                SpeakerScheduleRule,
                SpeakerScheduleSummaryRule,
                DecibelLossRule,
                DecibelLossSummaryRule
            };
        }

        /// <summary>
        /// Maps each unsuccessful result to its display name by position alone, without looking at
        /// flags. For example, if only results 1 and 3 fail, it returns "Speaker schedule summary"
        /// and "Decibel loss summary". It expects at least four results.
        /// </summary>
        protected override System.Collections.Generic.List<string> GetOutdatedReportNames(
            System.Collections.Generic.List<IValidationRule> childRules,
            ValidationRuleResult[] allResults)
        {
            var outdatedReports = new System.Collections.Generic.List<string>();

            if (!allResults[0].IsSuccess) outdatedReports.Add("Speaker schedule");
            if (!allResults[1].IsSuccess) outdatedReports.Add("Speaker schedule summary");
            if (!allResults[2].IsSuccess) outdatedReports.Add("Decibel loss");
            if (!allResults[3].IsSuccess) outdatedReports.Add("Decibel loss summary");

            return outdatedReports;
        }

        public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // The composite result is created before any child runs, and each branch below adds
            // one or more results to it.
            var result = ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient);

            var childRules = GetChildRules().ToList();

            // All child validations start before any is awaited, so they run concurrently against
            // the same context.
            var childTasks = childRules.Select(rule => rule.ValidateAsync(context)).ToArray();

            // If any child throws, the await rethrows and no composite result is returned.
            // Otherwise every task is complete, so reading Result below does not block.
            await Task.WhenAll(childTasks);

            var allResults = childTasks.Select(task => task.Result).ToArray();

            // A single result may land in more than one group if it carries more than one flag.
            // Results with none of these flags fall into no group but still count toward
            // allResults.Length.
            var upToDateReports = allResults.Where(r => CompositeReportValidationRule.HasFlag(r, "report_metadata_up_to_date")).ToList();
            var outdatedReports = allResults.Where(r => CompositeReportValidationRule.HasFlag(r, "report_metadata_outdated")).ToList();
            var mismatchedReports = allResults.Where(r => CompositeReportValidationRule.HasFlag(r, "drawing_fingerprint_mismatch")).ToList();
            var notGeneratedReports = allResults.Where(r => CompositeReportValidationRule.HasFlag(r, "report_numbers_not_generated")).ToList();

            // Outdated and mismatched counts are added so the next checks can tell "no staleness
            // of either kind" apart from the cases that have some.
            int mismatchOrOutdatedCount = mismatchedReports.Count + outdatedReports.Count;

            // ALL reports are fully up to date
            if (upToDateReports.Count == allResults.Length)
            {
                var allUpToDatePass = ValidationResult.Pass(
                    RuleName,
                    $"{ReportDisplayName} metadata is up to date - fingerprint matches the drawing");
                allUpToDatePass = allUpToDatePass.WithDetail(
                    "validationmessage",
                    $"REPORT RULE PASSED: {ReportDisplayName}");
                result.AddResult(allUpToDatePass);
            }
            else if (mismatchOrOutdatedCount == 0)
            {
                // Reached when not every report is up to date but none is outdated or mismatched,
                // for example when a report's numbers were never generated. Failed reports flagged
                // "skipped" are left out of the names in the message.
                var failedReports = new System.Collections.Generic.List<string>();
                if (!allResults[0].IsSuccess && !CompositeReportValidationRule.HasFlag(allResults[0], "skipped")) failedReports.Add("Speaker schedule");
                if (!allResults[1].IsSuccess && !CompositeReportValidationRule.HasFlag(allResults[1], "skipped")) failedReports.Add("Speaker schedule summary");
                if (!allResults[2].IsSuccess && !CompositeReportValidationRule.HasFlag(allResults[2], "skipped")) failedReports.Add("Decibel loss");
                if (!allResults[3].IsSuccess && !CompositeReportValidationRule.HasFlag(allResults[3], "skipped")) failedReports.Add("Decibel loss summary");

                var refreshResults = CompositeReportValidationRule.GetResultsWithRefreshMetadata(notGeneratedReports.ToArray());
                foreach (var refreshResult in refreshResults)
                {
                    result.AddResult(refreshResult);
                }

                // The generic prerequisite failure is added only when
                // GetResultsWithRefreshMetadata returns nothing for the not-generated results.
                if (!refreshResults.Any())
                {
                    var prerequisitesNotMetFail = ValidationResult.Fail(
                        RuleName,
                        ValidationSeverity.High,
                        $"REPORT PREREQUISITE(S) FAILED: The following reports have issues: {string.Join(", ", failedReports)}. " +
                        "Please ensure the FireCAD module has successfully generated the required report data (ComputedReportMetadata) and all prerequisite Precheck runs (e.g. Tag Calculations, Speaker Data, Emergency Voice Coverage) pass before retrying.");

                    // Details come from the not-generated results when there are any, and from all
                    // four results otherwise, so the failure always carries some child detail.
                    prerequisitesNotMetFail = CompositeReportValidationRule.AddDetailsFromResults(
                        prerequisitesNotMetFail,
                        notGeneratedReports.Any() ? notGeneratedReports : (System.Collections.Generic.IEnumerable<ValidationRuleResult>)allResults);
                    result.AddResult(prerequisitesNotMetFail);
                }
            }
            else if (mismatchedReports.Count == 0)
            {
                // Reached when at least one report is outdated and none is mismatched. For
                // example, three up to date plus one outdated gives mismatchOrOutdatedCount 1 and
                // zero mismatches, so this branch passes and lists the successful, non-skipped
                // reports.
                var passedReports = new System.Collections.Generic.List<string>();
                if (allResults[0].IsSuccess && !CompositeReportValidationRule.HasFlag(allResults[0], "skipped")) passedReports.Add("Speaker schedule");
                if (allResults[1].IsSuccess && !CompositeReportValidationRule.HasFlag(allResults[1], "skipped")) passedReports.Add("Speaker schedule summary");
                if (allResults[2].IsSuccess && !CompositeReportValidationRule.HasFlag(allResults[2], "skipped")) passedReports.Add("Decibel loss");
                if (allResults[3].IsSuccess && !CompositeReportValidationRule.HasFlag(allResults[3], "skipped")) passedReports.Add("Decibel loss summary");

                var partialPass = ValidationResult.Pass(
                    RuleName,
                    $"{ReportDisplayName} properly computed")
                    .WithDetail("validationmessage", string.Join(", ", passedReports));
                result.AddResult(partialPass);
            }
            else
            {
                // Reached when at least one report has a fingerprint mismatch, whatever the other
                // reports show. Only mismatched reports are named, checked by position.
                var issues = new System.Collections.Generic.List<string>();
                if (CompositeReportValidationRule.HasFlag(allResults[0], "drawing_fingerprint_mismatch")) issues.Add("Speaker schedule");
                if (CompositeReportValidationRule.HasFlag(allResults[1], "drawing_fingerprint_mismatch")) issues.Add("Speaker schedule summary");
                if (CompositeReportValidationRule.HasFlag(allResults[2], "drawing_fingerprint_mismatch")) issues.Add("Decibel loss");
                if (CompositeReportValidationRule.HasFlag(allResults[3], "drawing_fingerprint_mismatch")) issues.Add("Decibel loss summary");

                // Refresh results are built only from the mismatched reports. If any come back,
                // they replace the mismatch failure below.
                var refreshResults = CompositeReportValidationRule.GetResultsWithRefreshMetadata(mismatchedReports.ToArray());
                foreach (var refreshResult in refreshResults)
                {
                    result.AddResult(refreshResult);
                }

                if (!refreshResults.Any())
                {
                    var mismatchFail = ValidationResult.Fail(
                        RuleName,
                        ValidationSeverity.High,
                        $"REPORT FINGERPRINT MISMATCH: The following reports were computed against a different version of the drawing than what's currently open: {string.Join(", ", issues)}. " +
                        "All prerequisite Precheck runs (e.g. Tag Calculations, Speaker Data, Emergency Voice Coverage) must pass BEFORE the module computes these reports, so that all inputs are fresh.");

                    // Details are copied only from the mismatched results, so reports that passed
                    // or were outdated add nothing to this failure.
                    mismatchFail = CompositeReportValidationRule.AddDetailsFromResults(mismatchFail, mismatchedReports);
                    result.AddResult(mismatchFail);
                }
            }

            // On every path the result has been given at least one entry, unless a refresh call in
            // a failure branch returned no results.
            return result;
        }
    }
}
