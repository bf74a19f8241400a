/*
 * Maps each design recommendation category to a human-readable label for display.
 */
namespace BelveTix.IxtaTo.Interfaces;

public static class DesignRecommendationCategoryExtensions
{
    public static string GetDisplayName(this DesignRecommendationCategory category)
    {
        // Named categories get spaced labels, so CostOptimization gives "Cost Optimization". Any
        // value without an arm, including an undefined cast integer, falls back to ToString, which
        // yields the member name or the number.
        return category switch
        {
            DesignRecommendationCategory.CircuitBalance => "Circuit Balance",
            DesignRecommendationCategory.DevicePlacement => "Device Placement",
            DesignRecommendationCategory.SystemEfficiency => "System Efficiency",
            DesignRecommendationCategory.CostOptimization => "Cost Optimization",
            DesignRecommendationCategory.Maintenance => "Maintenance",
            DesignRecommendationCategory.Reliability => "Reliability",
            _ => category.ToString()
        };
    }
}
