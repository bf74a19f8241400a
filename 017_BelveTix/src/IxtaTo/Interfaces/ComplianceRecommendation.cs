/*
 * Pairs an overall status with an optional, possibly null list of compliance warnings.
 */
using System.Collections.Generic;

namespace BelveTix.IxtaTo.Interfaces;

public class ComplianceRecommendation
{
    public OverallStatus OverallStatus { get; set; }
    public List<ComplianceWarning>? ComplianceWarnings { get; set; }
}
