internal static class ExportLabelLists
{
    /// <summary>
    /// Entries resolve through StringLookup once, when the class is first initialized.
    /// </summary>
    private static readonly string[] PrimaryLabels = new string[] { StringLookup.LookupString(735339501) };
    /// <summary>
    /// Order here is kept as written, seven entries.
    /// </summary>
    private static readonly string[] SecondaryLabels = new string[]
    {
        StringLookup.LookupString(735372097),
        StringLookup.LookupString(735339519),
        StringLookup.LookupString(735339508),
        StringLookup.LookupString(735339457),
        StringLookup.LookupString(735339486),
        StringLookup.LookupString(735339306),
        StringLookup.LookupString(735339303)
    };
}
