namespace BelveTix.Reports.Circuit;

/// <summary>
/// Part numbers recognised in assembly configurations.
/// </summary>
public static class AssemblyConfigurationParser
{
    /// <summary>Assembly parts whose part number contains this are verify devices.</summary>
    public const string VerifyPartNumber = "Verify";
}
