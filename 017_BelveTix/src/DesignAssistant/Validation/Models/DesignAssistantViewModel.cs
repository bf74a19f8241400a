/*
 * Holds the state behind the Design Assistant tab: pre-check rule results grouped by category, and
 * a fixed set of AI agent slots. LoadValidationResults and LoadAIValidationResults each build a
 * new collection and assign it through its property setter. Those setters recompute the pass and
 * issue counts, which in turn raise change notifications for their formatted text. The static
 * helpers group, order and relabel individual ValidationResult items, and strip NFPA and document
 * citations from text; none of them touches instance state.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace BelveTix.DesignAssistant.Validation.Models;

/// <summary>
/// Root ViewModel for Design Assistant tab
/// Matches unified layout with header at top and vertical tabs below
/// </summary>
public class DesignAssistantViewModel : INotifyPropertyChanged
{
    #region Fields

    /// <summary>
    /// Starts as four empty groups from CreateCategoryGroups, and is replaced as a whole by
    /// LoadValidationResults, which keeps only the categories that have results.
    /// </summary>
    private ObservableCollection<CategoryGroupViewModel> _precheckCategories;
    private int _checksPassedCount = 0;
    private int _issuesCount = 0;
    private int _totalIssuesCount = 0;
    private double _totalScore;
    private double _precheckScore;
    private double _aiScore;
    private int _checksRemainingCount = 0;
    private bool _isValidating;
    private string? _currentRuleName;
    /// <summary>
    /// Always holds three slots after construction or LoadAIValidationResults: two real agents
    /// followed by the placeholder.
    /// </summary>
    private ObservableCollection<AIAgentViewModel> _aiAgentsWithResults;
    private int _agentsPassedCount = 0;
    private int _agentsIssuesCount = 0;
    private string _validationBusyMessage = "جاري التقييم";

    #endregion

    #region Constructor

    /// <summary>
    /// Both collections are assigned to their fields here, not through the setters, so no summary
    /// recalculation runs yet. CollectionChanged is only hooked once AIAgentsWithResults is
    /// assigned, for example by LoadAIValidationResults.
    /// </summary>
    public DesignAssistantViewModel()
    {
        // Initialize with 4 categories (one group per category)
        _precheckCategories = new ObservableCollection<CategoryGroupViewModel>(
            CreateCategoryGroups());

        // Initialize AI agents with 3 ordered placeholders (Agent 1, 2, 3)
        // This ensures tabs are always visible before validation
        _aiAgentsWithResults = new ObservableCollection<AIAgentViewModel>(
            CreatePlaceholderAgents());
    }
    #endregion

    #region Report-Driven Score Summary Properties

    /// <summary>
    /// Every setter in this class raises its notifications on each assignment, even when the value
    /// is unchanged. It also raises the dependent formatted property, so bindings to the text
    /// refresh together with the number.
    /// </summary>
    public int ChecksPassedCount
    {
        get => _checksPassedCount;
        set
        {
            _checksPassedCount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ChecksPassedFormatted));
        }
    }

    public string ChecksPassedFormatted => $"{ChecksPassedCount} فحص{(ChecksPassedCount != 1 ? string.Empty : string.Empty)} ناجح";

    public string ValidationBusyMessage
    {
        get => _validationBusyMessage;
        set
        {
            _validationBusyMessage = value;
            OnPropertyChanged();
        }
    }

    public int IssuesCount
    {
        get => _issuesCount;
        set
        {
            _issuesCount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IssuesFormatted));
        }
    }

    public string IssuesFormatted => $"{IssuesCount} فحص{(IssuesCount != 1 ? string.Empty : string.Empty)} مشكلة{(IssuesCount != 1 ? string.Empty : string.Empty)}";

    public int TotalIssuesCount
    {
        get => _totalIssuesCount;
        set
        {
            _totalIssuesCount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IssuesSummaryFormatted));
        }
    }

    public string IssuesSummaryFormatted => $"{TotalIssuesCount} مشكلة{(TotalIssuesCount != 1 ? string.Empty : string.Empty)} إجمالاً";

    #endregion

    #region Score Properties

    /// <summary>
    /// Setting this also refreshes ScoreMessage, because the grade text is derived only from
    /// TotalScore.
    /// </summary>
    public double TotalScore
    {
        get => _totalScore;
        set
        {
            _totalScore = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TotalScoreFormatted));
            OnPropertyChanged(nameof(ScoreMessage));
        }
    }

    /// <summary>
    /// Raises ScoreExplanation because that text embeds PrecheckScore with one decimal place.
    /// </summary>
    public double PrecheckScore
    {
        get => _precheckScore;
        set
        {
            _precheckScore = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PrecheckScoreFormatted));
            OnPropertyChanged(nameof(ScoreExplanation));
        }
    }

    public double AIScore
    {
        get => _aiScore;
        set
        {
            _aiScore = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AIScoreFormatted));
            OnPropertyChanged(nameof(ScoreExplanation));
        }
    }

    /// <summary>
    /// The word is shown only when the score is exactly 100. A score of 99.96 fails that test and
    /// is printed as "100.0", because F1 rounds only the displayed digits.
    /// </summary>
    public string TotalScoreFormatted => TotalScore == 100 ? "مثالي" : $"{TotalScore:F1}";
    public string PrecheckScoreFormatted => $"{PrecheckScore:F1}";
    public string AIScoreFormatted => $"{AIScore:F1}";

    #endregion

    #region Progress Properties

    public int ChecksRemainingCount
    {
        get => _checksRemainingCount;
        set
        {
            _checksRemainingCount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ChecksRemainingFormatted));
        }
    }

    public string ChecksRemainingFormatted => $"{ChecksRemainingCount} فحص{(ChecksRemainingCount != 1 ? string.Empty : string.Empty)} متبقٍ";

    /// <summary>
    /// Only stores and notifies; nothing in this class sets it, so whoever runs validation must
    /// toggle it around the run.
    /// </summary>
    public bool IsValidating
    {
        get => _isValidating;
        set
        {
            _isValidating = value;
            OnPropertyChanged();
        }
    }

    public string? CurrentRuleName
    {
        get => _currentRuleName;
        set
        {
            _currentRuleName = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Score message based on grade
    /// </summary>
    public string ScoreMessage
    {
        // Thresholds are checked from the highest down, so the first match wins. For example, 85
        // fails the 90 test and returns the second tier, and 59.9 falls through to the last
        // message.
        get
        {
            if (TotalScore >= 90)
                return "ممتاز";
            if (TotalScore >= 80)
                return "جيد جداً";
            if (TotalScore >= 70)
                return "جيد";
            if (TotalScore >= 60)
                return "مقبول";
            return "يحتاج إلى تحسين";
        }
    }

    #endregion

    #region AI Agents Summary Properties

    public int AgentsPassedCount
    {
        get => _agentsPassedCount;
        set
        {
            _agentsPassedCount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AgentsPassedFormatted));
        }
    }

    public string AgentsPassedFormatted => $"{AgentsPassedCount} وكيل{(AgentsPassedCount != 1 ? string.Empty : string.Empty)} ناجح";

    public int AgentsIssuesCount
    {
        get => _agentsIssuesCount;
        set
        {
            _agentsIssuesCount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AgentsIssuesFormatted));
        }
    }

    public string AgentsIssuesFormatted => $"{AgentsIssuesCount} وكيل{(AgentsIssuesCount != 1 ? string.Empty : string.Empty)} مشكلة{(AgentsIssuesCount != 1 ? string.Empty : string.Empty)}";

    #endregion

    #region Header Properties

    /// <summary>
    /// Replacing the collection recomputes ChecksPassedCount, IssuesCount and TotalIssuesCount from
    /// the new groups. Changes made later inside the same collection are not watched, so the counts
    /// only refresh when a new collection is assigned.
    /// </summary>
    public ObservableCollection<CategoryGroupViewModel> PrecheckCategories
    {
        get => _precheckCategories;
        set
        {
            _precheckCategories = value;
            OnPropertyChanged();
            UpdateSummaryLabels();
            OnPropertyChanged(nameof(PrecheckIssueSummary));
        }
    }

    /// <summary>
    /// Moves the CollectionChanged handler from the old collection to the new one, so only the
    /// current collection drives the agent counts. Assigning null leaves no handler attached, and
    /// the summary falls back to zero counts.
    /// </summary>
    public ObservableCollection<AIAgentViewModel> AIAgentsWithResults
    {
        get => _aiAgentsWithResults;
        set
        {
            if (_aiAgentsWithResults != null)
            {
                _aiAgentsWithResults.CollectionChanged -= AIAgentsWithResults_CollectionChanged;
            }
            _aiAgentsWithResults = value;
            if (_aiAgentsWithResults != null)
            {
                _aiAgentsWithResults.CollectionChanged += AIAgentsWithResults_CollectionChanged;
            }
            OnPropertyChanged();
            UpdateAISummaryProperties();
        }
    }

    /// <summary>
    /// Keeps the agent counts and scores current when agents are added, removed or replaced in the
    /// existing collection without the property being reassigned.
    /// </summary>
    private void AIAgentsWithResults_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateAISummaryProperties();
    }

    /// <summary>
    /// Formatted Pre-check issue summary text (replaces Issues in Header).
    /// </summary>
    public string PrecheckIssueSummary
    {
        get
        {
            // A null collection gives 0, which produces the no-issues text instead of a count.
            var totalIssues = PrecheckCategories?.Sum(cat => cat.TotalIssues) ?? 0;
            return totalIssues > 0 ? $"{totalIssues} مشكلة{(totalIssues != 1 ? string.Empty : string.Empty)} إجمالاً" : "لا توجد مشاكل";
        }
    }

    /// <summary>
    /// Compliance Score (for Score Details popup)
    /// </summary>
    public double ComplianceScore
    {
        get
        {
            if (AIAgentsWithResults == null)
                return 0;
            // Looks the agent up by RuleId, so this string must stay the same as the one used in
            // CreatePlaceholderAgents and LoadAIValidationResults, or the score reads 0.
            var coefficientAudit = AIAgentsWithResults.FirstOrDefault(r => r.RuleId == "NFPA_72_COEFFICIENT_AUDIT");
            // The null-forgiving Result access relies on LoadAIValidationResults setting IsSuccess
            // only from an actual result, so a successful agent always has one. An agent that is
            // missing, unsuccessful, or still the initial placeholder scores 0.
            return coefficientAudit?.IsSuccess == true
                ? coefficientAudit.Result!.Coefficient
                : 0;
        }
    }

    /// <summary>
    /// Design Quality Score (for Score Details popup)
    /// </summary>
    public double DesignQualityScore
    {
        get
        {
            if (AIAgentsWithResults == null)
                return 0;
            // Same rule as ComplianceScore, for the professional review agent.
            var professionalReview = AIAgentsWithResults.FirstOrDefault(r => r.RuleId == "NFPA_72_PROFESSIONAL_REVIEW");
            return professionalReview?.IsSuccess == true
                ? professionalReview.Result!.Coefficient
                : 0;
        }
    }

    /// <summary>
    /// Score explanation formatted text
    /// </summary>
    public string ScoreExplanation => $"الفحص الأولي: {PrecheckScore:F1} نقاط. يتحقق الفحص الأولي من العناصر المستجيبة وحدود تصميم الفئة B. " +
               "وكيل الذكاء الاصطناعي: تقييم قائم على NFPA 72";

    /// <summary>
    /// Formatted AI Agents issue summary text (replaces Issues in Header).
    /// </summary>
    public string AIReviewIssueSummary
    {
        get
        {
            if (AIAgentsWithResults == null)
                return "لا توجد مشاكل";
            // Only agents that succeeded and carry a result contribute their FailedCount, so an
            // agent whose run failed adds nothing to the total.
            var totalIssues = AIAgentsWithResults
                .Where(r => r.IsSuccess && r.Result != null)
                .Sum(r => r.Result!.FailedCount);
            return totalIssues > 0 ? $"{totalIssues} مشكلة{(totalIssues != 1 ? string.Empty : string.Empty)} إجمالاً" : "لا توجد مشاكل";
        }
    }

    /// <summary>
    /// Check if AI Agents with Results are available
    /// </summary>
    public bool HasAIResults => AIAgentsWithResults?.Any(agent => agent.Result != null) == true;
    #endregion

    #region Methods

    /// <summary>
    /// Sorting the array by the switch keys keeps the listed order, because the keys rise 1, 2, 3,
    /// 5. Any other category value would get 99 and sort last. All four groups are created even
    /// with no results, so the tabs exist before the first validation.
    /// </summary>
    private static List<CategoryGroupViewModel> CreateCategoryGroups()
    {
        // Order categories: GeneralProject → CircuitAndDevice → Electrical → Report
        var categories = new[]
        {
            RuleCategory.GeneralProject,
            RuleCategory.CircuitAndDevice,
            RuleCategory.Electrical,
            RuleCategory.Report
        };

        var groups = new List<CategoryGroupViewModel>();
        
        // Sort categories by order
        var sortedCategories = categories.OrderBy(cat =>
        {
            return cat switch
            {
                RuleCategory.GeneralProject => 1,
                RuleCategory.CircuitAndDevice => 2,
                RuleCategory.Electrical => 3,
                RuleCategory.Report => 5,
                _ => 99
            };
        });
        
        foreach (var category in sortedCategories)
        {
            groups.Add(new CategoryGroupViewModel
            {
                Category = category,
                IsPrecheckGroup = true,
                ValidationResults = new List<ValidationRuleResult>()
            });
        }

        return groups.ToList();
    }

    /// <summary>
    /// Create 3 ordered placeholder agents for AI tabs
    /// </summary>
    private static List<AIAgentViewModel> CreatePlaceholderAgents()
    {
        // These three entries mirror the slots in LoadAIValidationResults: the same names, RuleIds
        // and SortOrder. The first two are real agents with no result yet, and only the third is
        // flagged as the placeholder.
        var placeholders = new List<AIAgentViewModel>
        {
            new AIAgentViewModel
            {
                Name = "تدقيق معاملات NFPA 72 NFC",
                RuleId = "NFPA_72_COEFFICIENT_AUDIT",
                SortOrder = 0,
                IsPlaceholder = false,
                IsSuccess = false,
                Result = null,
                ResultGroups = new List<ResultGroupViewModel>()
            },
            new AIAgentViewModel
            {
                Name = "المراجعة الفنية الاحترافية المخصصة",
                RuleId = "NFPA_72_PROFESSIONAL_REVIEW",
                SortOrder = 1,
                IsPlaceholder = false,
                IsSuccess = false,
                Result = null,
                ResultGroups = new List<ResultGroupViewModel>()
            },
            new AIAgentViewModel
            {
                Name = "إضافة وكيل AI",  // Add AI Agent
                RuleId = string.Empty,
                SortOrder = 2,
                IsPlaceholder = true,
                IsSuccess = false,
                Result = null,
                ResultGroups = new List<ResultGroupViewModel>()
            }
        };

        return placeholders;
    }

    /// <summary>
    /// Load AI Agents with Results from validation results
    /// Keeps all 3 tabs always visible with ordered structure: Agent 1, Agent 2, + Agent
    /// Real agents are matched by RuleId; unresolved slots remain placeholders.
    /// </summary>
    public void LoadAIValidationResults(IEnumerable<ValidationRuleResult>? results)
    {
        // A null input is treated as an empty list, which produces all three slots with no results
        // and IsSuccess false.
        var resultsList = results?.ToList() ?? new List<ValidationRuleResult>();

        // 3 ordered slots: Agent 1, Agent 2, + Agent (placeholder)
        var agentSlots = new (string Name, string RuleId, int SortOrder, bool IsPlaceholder)[]
        {
            ("تدقيق معاملات NFPA 72 NFC", "NFPA_72_COEFFICIENT_AUDIT", 0, false),
            ("المراجعة الفنية الاحترافية المخصصة", "NFPA_72_PROFESSIONAL_REVIEW", 1, false),
            ("إضافة وكيل AI", string.Empty, 2, true)  // Add AI Agent
        };

        // Fill each slot with the matching validation result, if any
        var orderedAgents = agentSlots
            .Select(slot =>
            {
                // The placeholder slot never takes a result, even though its RuleId is empty. For
                // a real slot, if several results share its RuleId, only the first is used.
                var validationResult = slot.IsPlaceholder
                    ? null
                    : resultsList.FirstOrDefault(r => r.RuleId == slot.RuleId);

                // The name from the result wins over the slot's default name. IsSuccess comes only
                // from a matched result, which is what ComplianceScore and DesignQualityScore
                // depend on.
                return new AIAgentViewModel
                {
                    Name = validationResult?.RuleName ?? slot.Name,
                    RuleId = slot.RuleId,
                    SortOrder = slot.SortOrder,
                    IsPlaceholder = slot.IsPlaceholder,
                    IsSuccess = validationResult?.IsSuccess ?? false,
                    Result = validationResult,
                    ResultGroups = new List<ResultGroupViewModel>()
                };
            })
            .Where(agent => agent != null)
            // Placeholder agent is always last, then Agent 1, Agent 2 by SortOrder
            .OrderBy(agent => agent.IsPlaceholder)
            .ThenBy(agent => agent.SortOrder)
            .ToList();

        // Assigning through the property, not the field, attaches the CollectionChanged handler
        // and recomputes the agent summary.
        AIAgentsWithResults = new ObservableCollection<AIAgentViewModel>(orderedAgents);
    }

    /// <summary>
    /// Update AI Summary Properties for Design Quality Tab
    /// </summary>
    private void UpdateAISummaryProperties()
    {
        // The placeholder never counts as an agent, so at most two agents feed the counts.
        var realAgents = AIAgentsWithResults?.Where(agent => !agent.IsPlaceholder).ToList();

        if (realAgents == null || !realAgents.Any())
        {
            AgentsPassedCount = 0;
            AgentsIssuesCount = 0;
            OnPropertyChanged(nameof(ScoreExplanation));
            OnPropertyChanged(nameof(ComplianceScore));
            OnPropertyChanged(nameof(DesignQualityScore));
            return;
        }

        // AgentsPassedCount counts successful agents. AgentsIssuesCount relies on each agent's own
        // HasIssues, so one agent is not forced into exactly one of the two counts.
        AgentsPassedCount = realAgents.Count(a => a.IsSuccess);
        AgentsIssuesCount = realAgents.Count(a => a.HasIssues);
        OnPropertyChanged(nameof(ComplianceScore));
        OnPropertyChanged(nameof(DesignQualityScore));
        OnPropertyChanged(nameof(AIReviewIssueSummary));
        OnPropertyChanged(nameof(HasAIResults));
    }

    /// <summary>
    /// Load validation results from DesignAssistantValidationService
    /// Matches results to appropriate category groups
    /// </summary>
    public void LoadValidationResults(IEnumerable<ValidationRuleResult>? results)
    {
        // ToList copies only the references, so the calls below act on the caller's own result
        // objects.
        var resultsList = results?.ToList() ?? new List<ValidationRuleResult>();

        // Clear all nfpaReference fields before loading into groups
        foreach (var ruleResult in resultsList)
        {
            // Each inner result has its NFPA references removed before grouping, so everything
            // shown in the pre-check groups is already stripped.
            foreach (var result in ruleResult.Results)
            {
                result.RemoveNfpaReferences();
            }
        }

        // Create category groups in the right order
        var categories = new[]
        {
            RuleCategory.GeneralProject,
            RuleCategory.CircuitAndDevice,
            RuleCategory.Electrical,
            RuleCategory.Report
        };

        // Uses the same order keys as CreateCategoryGroups. A result whose Category is not one of
        // the four listed appears in no group and is left out of every count.
        var newGroups = categories
            .OrderBy(cat =>
            {
                return cat switch
                {
                    RuleCategory.GeneralProject => 1,
                    RuleCategory.CircuitAndDevice => 2,
                    RuleCategory.Electrical => 3,
                    RuleCategory.Report => 5,
                    _ => 99
                };
            })
            .Select(category => new CategoryGroupViewModel
            {
                Category = category,
                IsPrecheckGroup = true,
                ValidationResults = resultsList.Where(r => r.Category == category).ToList()
            })
            .Where(group => group.ValidationResults.Any()) // Only show categories that have validation results
            .ToList();

        // The setter recomputes the summary counts and PrecheckIssueSummary from these groups.
        PrecheckCategories = new ObservableCollection<CategoryGroupViewModel>(newGroups);
    }

    /// <summary>
    /// Update all Report summary/badge fields from PrecheckCategories.
    /// </summary>
    private void UpdateSummaryLabels()
    {
        // With no groups, all three counts reset to 0.
        if (PrecheckCategories == null || !PrecheckCategories.Any())
        {
            ChecksPassedCount = 0;
            IssuesCount = 0;
            TotalIssuesCount = 0;
            return;
        }

        // For example, a passing rule with PassedCount 3 and FailedCount 0, plus a failing rule
        // with PassedCount 1 and FailedCount 2, gives 4 passed, 1 issue and 3 total issues.
        var allResults = PrecheckCategories.SelectMany(cat => cat.ValidationResults).ToList();
        ChecksPassedCount = allResults.Sum(r => r.PassedCount);
        IssuesCount = allResults.Count(r => !r.IsSuccess);
        TotalIssuesCount = allResults.Sum(r => r.FailedCount);
    }

    /// <summary>
    /// Group validation results by complianceStatus for Compliance Tab
    /// Groups: ◇ Warning, ◇ Pass, ◇ Info, Non-Compliance
    /// </summary>
    public static IEnumerable<System.Linq.IGrouping<string, ValidationResult>> GroupComplianceResults(
        IEnumerable<ValidationResult> results)
    {
        // A missing or null ComplianceStatus entry puts the item under "Unknown". GroupBy is
        // deferred, so the grouping runs again each time the result is enumerated.
        var grouped = results.GroupBy(r => r.Details.GetValueOrDefault("ComplianceStatus")?.ToString() ?? "Unknown");
        return grouped;
    }

    /// <summary>
    /// Group validation results by category for Design Quality Tab
    /// Groups: ✗ Non-Compliance, ✓ Best Practice, ⚠ Warning, ◇ Info
    /// </summary>
    public static IEnumerable<System.Linq.IGrouping<string, ValidationResult>> GroupDesignQualityResults(
        IEnumerable<ValidationResult> results)
    {
        // Items with no RecommendationCategory value are grouped under "Uncategorized", which the
        // order and label helpers below treat as an unmatched key.
        var grouped = results.GroupBy(r => r.Details.GetValueOrDefault("RecommendationCategory")?.ToString() ?? "Uncategorized");
        return grouped;
    }

    /// <summary>
    /// Get order for design quality category sorting
    /// </summary>
    public static int GetDesignQualityCategoryOrder(string category)
    {
        // Matching is exact and case-sensitive, including the lowercase "unverified". Any other
        // key, such as "Uncategorized", gets 50, placing it after Info and before General
        // Recommendations.
        return category switch
        {
            "Non-Compliance" => 1,
            "unverified" => 2,
            "Best Practice" => 3,
            "Warning" => 4,
            "Info" => 5,
            "General Recommendations" => 99,
            _ => 50
        };
    }

    /// <summary>
    /// Format design quality group key with header text
    /// </summary>
    public static string FormatDesignQualityGroupKey(string groupKey)
    {
        // Keys that are not listed are returned unchanged as their own header, so a new category
        // still shows, just without a translated label.
        return groupKey switch
        {
            "Non-Compliance" => "♦ عدم المطابقة",
            "unverified" => "♦ الحالات غير المحققة",
            "Best Practice" => "♦ الممارسة المثلى",
            "Warning" => "♦ تحذير",
            "Info" => "♦ معلومات",
            "General Recommendations" => "— التوصيات العامة —",
            _ => groupKey
        };
    }

    /// <summary>
    /// Remove NFPA references and document details from text
    /// </summary>
    public static string RemoveNFPAReferences(string text)
    {
        // Null, empty or whitespace-only input is returned as it is, not trimmed.
        if (string.IsNullOrWhiteSpace(text))
            return text;

        // The spacing and colon are optional, so "NFPA72 2019" is removed as well.
        text = Regex.Replace(text, @"NFPA\s*72\s*:?\s*\d{4}", string.Empty, RegexOptions.IgnoreCase);  // Remove "NFPA 72:2025"

        // Remove document details
        text = Regex.Replace(text, @"(?:Doc(?:ument)?|مستند|ملف)\s*(?::|\s)?\s*[^,./:=\n\r]{3,}?\s*,\s*(?:Page|صفحة)\s*(?:#|رقم\s*)?\s*[\d٠-٩]+(?:\s*(?:[-–—]|to|إلى)\s*[\d٠-٩]+)?\s*\.?", string.Empty, RegexOptions.IgnoreCase);

        // Clean up extra spaces
        text = Regex.Replace(text, @"\s+", " ");

        // This pattern is case-sensitive, unlike the earlier ones, so only a capitalised "Doc" or
        // "Document" that survived the citation removal is replaced.
        text = Regex.Replace(text, @"Doc(?:ument)?\s*[:]?\s*", "جزء");

        // Remove redundant prefix
        text = Regex.Replace(text, @"^(?:,\s*|℄\s*|⚠️\s*)+", string.Empty);

        return text.Trim();
    }
    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, which is why the setters call this
    /// with no argument for their own notification.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
}
