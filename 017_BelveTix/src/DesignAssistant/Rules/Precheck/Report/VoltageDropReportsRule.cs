/*
 * Checks whether the four voltage drop reports (lump sums, point-to-point, and the summary of
 * each) are current, by running one child rule per report and merging their outcomes into a single
 * result. The constructor builds the four children from a shared fingerprint service and
 * repository, and gives each child the report service that matches its kind. ValidateAsync runs
 * the children concurrently, then sorts their results by success and by the refresh flags read
 * through CompositeReportValidationRule.HasFlag. It ends in exactly one outcome branch, which adds
 * a pass, the children's refresh results, or one high-severity failure. Positions 0 to 3 in the
 * child order map to fixed display names, so that order must stay the same throughout the file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Interfaces;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    public class VoltageDropReportsRule : CompositeReportValidationRule
    {
        /// <summary>
        /// These fields are not readonly, and GetChildRules reads them each time it is called, so
        /// whatever instance a field holds when ValidateAsync runs is the one that gets validated.
        /// </summary>
        internal LumpSumRule LumpSumRule;
        internal PointToPointRule PointToPointRule;
        internal LumpSumSummaryRule LumpSumSummaryRule;
        internal PointToPointSummaryRule PointToPointSummaryRule;

        public VoltageDropReportsRule(
            IDrawingFingerprintService reportFingerprintService = null,
            IVoltageDropReportRepository repository = null,
            ILumpSumReport lumpSumReportService = null,
            IPointToPointReport pointToPointReportService = null)
        {
            // All four children share the same fingerprint service and repository. The two
            // lump-sum rules receive lumpSumReportService and the two point-to-point rules receive
            // pointToPointReportService. Any null defaults are passed through unchanged.
            LumpSumRule = new LumpSumRule(
                reportFingerprintService,
                repository,
                lumpSumReportService);

            PointToPointRule = new PointToPointRule(
                reportFingerprintService,
                repository,
                pointToPointReportService);

            LumpSumSummaryRule = new LumpSumSummaryRule(
                reportFingerprintService,
                repository,
                lumpSumReportService);

            PointToPointSummaryRule = new PointToPointSummaryRule(
                reportFingerprintService,
                repository,
                pointToPointReportService);
        }

        public override string RuleId => "Precheck.Reports.VoltageDrops";

        public override string RuleName => "VoltageDropReports";

        public override string Description => "VoltageDropReports";

        public override ValidationRuleType RuleType => ValidationRuleType.Report;

        public override RuleCategory Category => RuleCategory.Report;

        protected override string ReportDisplayName => "Voltage Drop Report";

        /// <summary>
        /// The order here (Lump Sums, Point-to-Point, Lump Sum Summary, Point-to-Point Summary)
        /// defines the result indexes that GetOutdatedReportNames and ValidateAsync read by
        /// position. Reordering or adding entries without updating those indexes would attach the
        /// wrong names.
        /// </summary>
        protected override IEnumerable<IValidationRule> GetChildRules()
        {
            return new IValidationRule[]
            {
                LumpSumRule,
                PointToPointRule,
                LumpSumSummaryRule,
                PointToPointSummaryRule
            };
        }

        /// <summary>
        /// Reads allResults positionally, so it needs at least four results in child order;
        /// childRules is not consulted. For example, if results 1 and 3 failed, the method returns
        /// "Point-to-Point" and "Point-to-Point Summary".
        /// </summary>
        protected override List<string> GetOutdatedReportNames(List<IValidationRule> childRules, ValidationRuleResult[] allResults)
        {
            List<string> outdatedReports = new List<string>();

            if (!allResults[0].IsSuccess)
            {
                outdatedReports.Add("Lump Sums");
            }

            if (!allResults[1].IsSuccess)
            {
                outdatedReports.Add("Point-to-Point");
            }

            if (!allResults[2].IsSuccess)
            {
                outdatedReports.Add("Lump Sum Summary");
            }

            if (!allResults[3].IsSuccess)
            {
                outdatedReports.Add("Point-to-Point Summary");
            }

            return outdatedReports;
        }

        public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // The composite result carries this rule's own identity and Coefficient; child
            // outcomes are only added into it below.
            ValidationRuleResult ruleResult = ValidationRuleResult.Create(
                RuleId,
                RuleName,
                Description,
                Category,
                Coefficient);

            List<IValidationRule> childRules = GetChildRules().ToList();
            // Each child is started before any is awaited, so the four validations can run
            // concurrently against the same context.
            Task<ValidationRuleResult>[] validationTasks = childRules.Select(rule => rule.ValidateAsync(context)).ToArray();
            // Task.WhenAll returns results in the order of the task array, which keeps index 0 to
            // 3 aligned with GetChildRules.
            ValidationRuleResult[] childResults = (await Task.WhenAll(validationTasks)).ToArray();

            List<ValidationRuleResult> validResults = childResults.Where(r => r.IsSuccess).ToList();
            List<ValidationRuleResult> invalidResults = childResults.Where(r => !r.IsSuccess).ToList();
            // This list also picks up successful results that carry the ignored flag, not only
            // failed ones.
            List<ValidationRuleResult> ignoredResults = childResults.Where(r => CompositeReportValidationRule.HasFlag(r, "Refresh.IsIgnored")).ToList();
            // A failed child counts as not ready unless it is flagged as a modified drawing.
            List<ValidationRuleResult> notReadyResults = childResults.Where(r => !r.IsSuccess && !CompositeReportValidationRule.HasFlag(r, "Refresh.Precheck.Drawing.IsModified")).ToList();

            // Counts failed children flagged as ignored; zero here selects the not-ready branch
            // below.
            int validInvalidCount = invalidResults.Count(r => CompositeReportValidationRule.HasFlag(r, "Refresh.IsIgnored"));

            // Full pass: every child succeeded, so one pass result is added and no child results
            // are attached.
            if (validResults.Count == childResults.Length)
            {
                ValidationResult successResult = ValidationResult.Pass(
                    RuleName,
                    ReportDisplayName + " validation succeeded.");
                successResult = successResult.WithDetail("passedDetails", $"Up-to-date: {ReportDisplayName}");
                ruleResult.AddResult(successResult);
            }
            else if (validInvalidCount == 0)
            {
                // Reached when at least one child failed and none of the failures is flagged
                // ignored. For example, if only Lump Sums fails with no flags, this list becomes
                // "Lump Sums".
                List<string> notReadyReports = new List<string>();
                if (!childResults[0].IsSuccess && !CompositeReportValidationRule.HasFlag(childResults[0], "Refresh.Precheck.Drawing.IsModified"))
                {
                    notReadyReports.Add("Lump Sums");
                }
                if (!childResults[1].IsSuccess && !CompositeReportValidationRule.HasFlag(childResults[1], "Refresh.Precheck.Drawing.IsModified"))
                {
                    notReadyReports.Add("Point-to-Point");
                }
                if (!childResults[2].IsSuccess && !CompositeReportValidationRule.HasFlag(childResults[2], "Refresh.Precheck.Drawing.IsModified"))
                {
                    notReadyReports.Add("Lump Sum Summary");
                }
                if (!childResults[3].IsSuccess && !CompositeReportValidationRule.HasFlag(childResults[3], "Refresh.Precheck.Drawing.IsModified"))
                {
                    notReadyReports.Add("Point-to-Point Summary");
                }

                // Child results that carry refresh metadata are attached directly. When any exist,
                // they replace the generic failure message below.
                List<ValidationResult> notReadyChildResults = CompositeReportValidationRule.GetResultsWithRefreshMetadata(notReadyResults.ToArray());

                foreach (var childResult in notReadyChildResults)
                {
                    ruleResult.AddResult(childResult);
                }

                if (!notReadyChildResults.Any())
                {
                    ValidationResult notReadyResult = ValidationResult.Fail(
                        RuleName,
                        ValidationSeverity.High,
                        $"One or more records are outdated: {string.Join(", ", notReadyReports)}. Please generate reports.");
                    // Falls back to all child results for details when every failure was flagged
                    // as a modified drawing, which leaves notReadyResults empty.
                    IEnumerable<ValidationRuleResult> detailResults = notReadyResults.Any() ? notReadyResults : childResults;
                    notReadyResult = CompositeReportValidationRule.AddDetailsFromResults(notReadyResult, detailResults);
                    ruleResult.AddResult(notReadyResult);
                }
            }
            else if (ignoredResults.Count == 0)
            {
                List<string> upToDateReports = new List<string>();
                if (childResults[0].IsSuccess && !CompositeReportValidationRule.HasFlag(childResults[0], "Refresh.Precheck.Drawing.IsModified"))
                {
                    upToDateReports.Add("Lump Sums");
                }
                if (childResults[1].IsSuccess && !CompositeReportValidationRule.HasFlag(childResults[1], "Refresh.Precheck.Drawing.IsModified"))
                {
                    upToDateReports.Add("Point-to-Point");
                }
                if (childResults[2].IsSuccess && !CompositeReportValidationRule.HasFlag(childResults[2], "Refresh.Precheck.Drawing.IsModified"))
                {
                    upToDateReports.Add("Lump Sum Summary");
                }
                if (childResults[3].IsSuccess && !CompositeReportValidationRule.HasFlag(childResults[3], "Refresh.Precheck.Drawing.IsModified"))
                {
                    upToDateReports.Add("Point-to-Point Summary");
                }

                ValidationResult partialResult = ValidationResult.Pass(
                    RuleName,
                    ReportDisplayName + " validation passed for up-to-date reports.")
                    .WithDetail("upToDateReports", string.Join(", ", upToDateReports));
                ruleResult.AddResult(partialResult);
            }
            else
            {
                // Reached when at least one failed child is flagged ignored. Only children flagged
                // as outdated are named here, whether or not they succeeded.
                List<string> outdatedReports = new List<string>();
                if (CompositeReportValidationRule.HasFlag(childResults[0], "Refresh.IsOutdated"))
                {
                    outdatedReports.Add("Lump Sums");
                }
                if (CompositeReportValidationRule.HasFlag(childResults[1], "Refresh.IsOutdated"))
                {
                    outdatedReports.Add("Point-to-Point");
                }
                if (CompositeReportValidationRule.HasFlag(childResults[2], "Refresh.IsOutdated"))
                {
                    outdatedReports.Add("Lump Sum Summary");
                }
                if (CompositeReportValidationRule.HasFlag(childResults[3], "Refresh.IsOutdated"))
                {
                    outdatedReports.Add("Point-to-Point Summary");
                }

                // Refresh metadata is gathered from every ignored-flagged child, including
                // successful ones.
                List<ValidationResult> outdatedChildResults = CompositeReportValidationRule.GetResultsWithRefreshMetadata(ignoredResults.ToArray());

                foreach (var childResult in outdatedChildResults)
                {
                    ruleResult.AddResult(childResult);
                }

                // The generic partial-outdated failure is added only when no child supplied
                // refresh metadata, so the user sees either the specific child results or this
                // summary, never both.
                if (!outdatedChildResults.Any())
                {
                    ValidationResult outdatedResult = ValidationResult.Fail(
                        RuleName,
                        ValidationSeverity.High,
                        $"Voltage Drop Report is partially outdated: {string.Join(", ", outdatedReports)}. Please refresh the outdated reports before running this check again.");
                    outdatedResult = CompositeReportValidationRule.AddDetailsFromResults(outdatedResult, ignoredResults);
                    ruleResult.AddResult(outdatedResult);
                }
            }

            // The returned result contains exactly the entries added by the one branch that ran.
            return ruleResult;
        }
    }
}
