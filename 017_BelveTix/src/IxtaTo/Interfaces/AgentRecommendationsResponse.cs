/*
 * Agent result holding an integer score and optional compliance and design recommendation blocks.
 */
namespace BelveTix.IxtaTo.Interfaces;

public class AgentRecommendationsResponse
{
    public int Score { get; set; }
    public ComplianceRecommendation? ComplianceRecommendation { get; set; }
    public DesignRecommendation? DesignRecommendation { get; set; }
}
