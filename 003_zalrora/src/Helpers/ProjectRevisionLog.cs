using System.IO;
using System.Text.RegularExpressions;

namespace zalrora.Helpers;

/// <summary>Project revisions stamp drawings with the project's name plus the revision's number, so a
/// revision keeps a distinct filename instead of overwriting the last one's files. This is what holds
/// the name and the next number once the dialog hands them over.</summary>
public static class ProjectRevisionLog
{
    /// <summary>The longest name a project may have. Drawings stamp the name with the revision on the
    /// end, so a longer one would be cut short.</summary>
    public const int MaxProjectNameLength = 100;

    /// <summary>What a project saved as a new one (not as a revision) gets after its name by default.</summary>
    public const string ProjectSuffix = " - Copy";

    /// <summary>
    /// Matches one or two letters after whitespace at the very end, so "Tower B" and "Tower ab"
    /// both lose their suffix.
    /// </summary>
    static readonly Regex trailingRevision = new(@"\s+[A-Z]{1,2}\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The number a new revision of a project should carry on from: the most recent one,
    /// counted on by one. The history is oldest-first, so the last number in it is the most recent one.
    /// Empty when it cannot be counted on.</summary>
    public static string NextNumber(IReadOnlyList<string> numbersOldestFirst)
    {
        var latest = numbersOldestFirst?.LastOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim();
        // No usable history starts the count at "0", not at an empty string.
        if (latest is null) return "0";

        // Plain numbers count on: "7" gives "8".
        if (int.TryParse(latest, out var issue)) return (issue + 1).ToString();

        // A single letter steps on, upper-cased: "b" gives "C". "Z" has no next letter and falls
        // through to the pattern below.
        if (latest.Length == 1 && char.IsLetter(latest[0]) && char.ToUpperInvariant(latest[0]) < 'Z')
            return ((char)(char.ToUpperInvariant(latest[0]) + 1)).ToString();

        // Letters then digits: "A9" gives "A10". Letters with no digits, such as "Z" or "AB",
        // leave group 2 empty, fail the parse and give an empty string.
        var letters = Regex.Match(latest, @"^([A-Za-z]*?)([0-9]*)$");
        return letters.Success && int.TryParse(letters.Groups[2].Value, out var n) && n < int.MaxValue
            ? letters.Groups[1].Value + (n + 1)
            : string.Empty;
    }

    /// <summary>The name a drawing's revision is stamped as: the project's name with any revision letters
    /// already on its end taken off, then the revision's number after one space. An empty number leaves
    /// the name alone, so nothing is stamped until there is one.</summary>
    public static string RevisionName(string projectName, string revisionNumber)
    {
        // Only one trailing suffix is taken off, so stamping "Tower B" with "C" gives "Tower C"
        // rather than "Tower B C".
        var name = trailingRevision.Replace(projectName?.Trim() ?? string.Empty, string.Empty);
        return string.IsNullOrWhiteSpace(revisionNumber) ? name : name + " " + revisionNumber.Trim();
    }

    /// <summary>What is wrong with a project's name, or null when it is usable. A project's name becomes
    /// its folder and the first part of every drawing in it, so it has to survive being a path.</summary>
    public static string ProjectNameProblem(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "A project name is needed.";

        if (name.Length > MaxProjectNameLength)
            return $"A project name can be at most {MaxProjectNameLength} characters - drawings are named with the "
                 + "revision on the end of it, and a longer one would be cut short.";

        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "A project name cannot contain  \\  /  :  *  ?  \"  <  >  |  - it becomes the name of its folder.";

        // Reached only once no invalid characters are left, so these messages never stack.
        if (name != name.Trim() || name.EndsWith('.'))
            return "A project name cannot end in a space or a full stop - Windows drops those from a folder's name.";

        return null;
    }

    /// <summary>What a renamed project's drawings come out as: the name they began with is swapped for
    /// the new one and the rest of their own name and their extension are kept. Returns the name
    /// unchanged when it does not begin with the old name, or when the old name runs on into a longer
    /// word.</summary>
    public static string CopiedDrawingName(string fileName, string oldProjectName, string newProjectName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);

        if (string.IsNullOrWhiteSpace(oldProjectName)
            || string.IsNullOrWhiteSpace(newProjectName)
            || !stem.StartsWith(oldProjectName, StringComparison.OrdinalIgnoreCase))
            return fileName;

        // Slicing by the old name's length holds because the case-insensitive match only compared
        // that many characters.
        var rest = stem[oldProjectName.Length..];
        // Stops "Tower" matching "Towers-1.dwg": a letter or digit straight after the old name
        // means a different word.
        if (rest.Length > 0 && char.IsLetterOrDigit(rest[0])) return fileName;

        return newProjectName + rest + extension;
    }
}
