namespace BelveTix.DesignAssistant.Rules.Precheck.Report;

/// <summary>
/// The detail that marks a report rule's result as one the composite report rules pass over
/// (they look for it with HasFlag).
/// </summary>
internal static class ReportValidationHelper
{
    public const string SkipDetailName = "skipped";
    public const string CanSkipValue = "true";
}
