/*
 * Pairs an overall status with an optional list of design recommendation details.
 */
using System.Collections.Generic;

namespace BelveTix.IxtaTo.Interfaces;

public class DesignRecommendation
{
    public OverallStatus OverallStatus { get; set; }
    public List<DesignRecommendationDetail>? DesignRecommendations { get; set; }
}
