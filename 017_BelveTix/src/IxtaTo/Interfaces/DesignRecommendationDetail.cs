/*
 * One design recommendation, with free-text description and its category.
 */
namespace BelveTix.IxtaTo.Interfaces;

public class DesignRecommendationDetail
{
    public string? Description { get; set; }
    public DesignRecommendationCategory Category { get; set; }
}
