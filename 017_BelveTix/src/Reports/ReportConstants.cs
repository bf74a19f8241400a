namespace BelveTix.Reports;

/// <summary>
/// Names that the report repositories read from the working data.
/// </summary>
internal static class ReportConstants
{
    /// <summary>The entity property that holds a device's location.</summary>
    public const string PROP_NAME_LOCATION = "Location";
}
