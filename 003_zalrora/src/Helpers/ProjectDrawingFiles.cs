using System.IO;
namespace zalrora.Helpers;

/// <summary>What a drawing is called once it lands in the project's folder. A drawing goes in named
/// for the project; when more than one drawing comes in, each keeps its own name after the
/// project's so they cannot share one.</summary>
public static class ProjectDrawingFiles
{
    public static string DestinationFileName(string source, IEnumerable<string> allSources, string projectName)
    {
        // Anything but a .dwg, or a blank project name, keeps its own name with the extension set
        // to lower-case .dwg.
        if (!source.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(projectName))
            return Path.GetFileNameWithoutExtension(source) + ".dwg";

        var invalid = Path.GetInvalidFileNameChars();
        // Characters a filename cannot hold become underscores, so a name like "A/B" gives
        // "A_B.dwg".
        var project = new string(projectName.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // Only other .dwg sources count here: a drawing with one .dwg among several other files
        // still takes the bare project name.
        var duplicateName = allSources.Count(s => s.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) > 1;

        return duplicateName
            ? project + "-" + Path.GetFileNameWithoutExtension(source) + ".dwg"
            : project + ".dwg";
    }
}
