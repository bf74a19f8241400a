/*
 * One compliance finding, with description, severity, affected item names and a reference string;
 * only Severity is non-nullable.
 */
using System.Collections.Generic;

namespace BelveTix.IxtaTo.Interfaces;

public class ComplianceWarning
{
    public string? Description { get; set; }
    public List<string>? AffectedItems { get; set; }
    public ComplianceSeverity Severity { get; set; }
    public string? NfpaReference { get; set; }
}
