namespace BelveTix.IxtaTo.Interfaces;

/// <summary>
/// Severity of a compliance finding in the exported design review.
/// </summary>
public enum ComplianceSeverity
{
    /// <summary>
    /// Critical is 0, the default for an unset finding. Order runs most to least severe.
    /// </summary>
    Critical,
    Major,
    Minor
}

/// <summary>
/// Category of a design recommendation in the exported design review.
/// </summary>
public enum DesignRecommendationCategory
{
    CircuitBalance,
    DevicePlacement,
    SystemEfficiency,
    CostOptimization,
    Maintenance,
    Reliability
}

/// <summary>
/// Overall outcome of the exported design review.
/// </summary>
public enum OverallStatus
{
    /// <summary>
    /// Pass is 0, so an unset status reads as Pass.
    /// </summary>
    Pass,
    Fail
}
