namespace BelveTix.Reports.Models;

/// <summary>
/// Values that report checks write into their results.
/// </summary>
internal static class ReportFormatConstants
{
    /// <summary>Whether a report's source data could be found again.</summary>
    public static class StatusValues
    {
        public const string Resolved = "Resolved";
    }
}
