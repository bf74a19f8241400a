/*
 * Pre-check export holding a timestamp, an optional validation summary and an optional rule list.
 */
using System.Collections.Generic;

namespace BelveTix.IxtaTo.Interfaces;

public class PreCheckResults
{
    public DateTime ExportDate { get; set; }
    public ValidationSummary? Summary { get; set; }
    public List<ValidationRuleData>? ValidationRules { get; set; }
}
