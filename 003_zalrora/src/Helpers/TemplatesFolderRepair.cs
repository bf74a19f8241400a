using System;
using System.IO;
using System.Linq;

namespace zalrora.Helpers;

/// <summary>
/// Repairs a saved templates folder that actually points at a project folder.
/// </summary>
public static class TemplatesFolderRepair
{
    /// <summary>
    /// True when <paramref name="folder"/> holds at least one project drawing
    /// (an .jalnenex file at its top level).
    /// </summary>
    public static bool IsProjectFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            // Only the top level is searched, so a templates folder holding projects in subfolders
            // is not treated as a project folder.
            return Directory.Exists(folder)
                && Directory.EnumerateFiles(folder, "*.jalnenex", SearchOption.TopDirectoryOnly).Any();
        }
        catch (Exception)
        {
            // An unreadable or invalid path counts as not a project folder, so the saved value is
            // kept.
            return false;
        }
    }

    /// <summary>
    /// The folder to load drawing templates from, given what was saved.
    /// Returns the default folder instead of the saved value when the
    /// saved value is actually a project folder.
    /// </summary>
    public static string Repair(string? saved, string defaultFolder) =>
        IsProjectFolder(saved) ? defaultFolder : saved!;
}
