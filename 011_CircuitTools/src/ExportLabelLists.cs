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

    /// <summary>
    /// Saves the open project under a new file name picked by the user, which then becomes the
    /// project's file; a failed save keeps the old name (missing from the first commit).
    /// </summary>
    internal static void SaveProjectAs()
    {
        string current = CircuitTools.Project.ProjectHelper.LocalProjectFilePath;
        if (current == null)
            return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            DefaultExt = System.IO.Path.GetExtension(current),
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = System.IO.Path.GetDirectoryName(current),
            FileName = System.IO.Path.GetFileName(current),
            Filter = "Project (*" + System.IO.Path.GetExtension(current) + ")|*" + System.IO.Path.GetExtension(current)
        };
        if (dialog.ShowDialog() != true)
            return;
        CircuitTools.Project.ProjectHelper.LocalProjectFilePath = dialog.FileName;
        if (!CircuitTools.Project.ProjectHelper.SaveProject())
            CircuitTools.Project.ProjectHelper.LocalProjectFilePath = current;
        zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
    }
}
