/*
 * Maps each RuleCategory to a display label, an icon string and a sort position, so category
 * headings can be named and ordered consistently. Each switch has a fallback arm, so a category
 * not listed still gets its enum name, a default icon and the last position.
 */
namespace BelveTix.DesignAssistant.Validation.Models;

public static class RuleCategoryExtensions
{
    public static string GetDisplayName(this RuleCategory category)
    {
        return category switch
        {
            RuleCategory.GeneralProject => "General",
            RuleCategory.CircuitAndDevice => "Device/Circuit",
            RuleCategory.Electrical => "Electrical",
            RuleCategory.Report => "Report",
            RuleCategory.AgentReview => "Agent Review",
            _ => category.ToString()
        };
    }

    public static string GetIcon(this RuleCategory category)
    {
        return category switch
        {
            RuleCategory.GeneralProject => "üìò",
            RuleCategory.CircuitAndDevice => "üîß",
            RuleCategory.Electrical => "‚ö°",
            RuleCategory.Report => "üìÑ",
            RuleCategory.AgentReview => "ü§ñ",
            _ => "ÔøΩÔøΩ"
        };
    }

    /// <summary>
    /// Categories outside the five listed get 99, so they sort after all known ones.
    /// </summary>
    public static int GetSortOrder(this RuleCategory category)
    {
        return category switch
        {
            RuleCategory.GeneralProject => 1,
            RuleCategory.CircuitAndDevice => 2,
            RuleCategory.Electrical => 3,
            RuleCategory.Report => 4,
            RuleCategory.AgentReview => 5,
            _ => 99
        };
    }
}
