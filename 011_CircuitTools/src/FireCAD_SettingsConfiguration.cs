/// <summary>
/// Names of the settings records the plug-in keeps on drawing objects.
/// </summary>
internal static class FireCAD_SettingsConfiguration
{
    /// <summary>
    /// The record of a device block's coverage settings: the one the coverage overrule and the
    /// coverage tool read.
    /// </summary>
    internal static string ShowCoverageXRecordName => StringLookup.LookupString(735524873);
}
