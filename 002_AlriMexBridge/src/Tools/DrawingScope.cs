namespace AlriMex.Bridge.Tools;

/// <summary>How a drawing is named on the wire and in the undo record.</summary>
public static class DrawingScope
{
    /// <summary>One row per drawing: its id and where its .dwg sits. IsRemoved is
    /// carried so "does not exist" can be told apart from "was there, then removed".</summary>
    public sealed record Drawing(Guid DrawingId, string? Path, bool IsRemoved = false)
    {
        /// <summary>The file name, or the id when there is no path.</summary>
        public string Name
        {
            get
            {
                // GetFileName of "" is "", so a drawing with a null or empty path, or a path
                // ending in a separator, falls back to its id.
                string name = System.IO.Path.GetFileName(Path ?? "");
                return string.IsNullOrEmpty(name) ? DrawingId.ToString() : name;
            }
        }
    }

    /// <summary>
    /// Resolve a free-text drawing name (with or without ".dwg", exact or partial,
    /// full path accepted) to one drawing. On failure the second item is the
    /// reason, already worded to send back.
    /// </summary>
    public static (Drawing? drawing, string? error) Resolve(IReadOnlyList<Drawing> drawings, string spec)
    {
        // Trimmed twice so padding inside the quotes goes too: "  'K2.dwg' " becomes K2.dwg.
        string s = spec.Trim().Trim('"', '\'').Trim();
        if (s.Length == 0)
            return (null, "drawing is empty; give a file name such as 'fa drawing 2.dwg'.");

        // Removed drawings never match, so a name reused after a removal resolves to the live
        // drawing alone.
        var candidates = drawings.Where(d => !d.IsRemoved).ToList();
        if (candidates.Count == 0)
            return (null, "This project has no drawings.");

        // 1. Whole path.
        var byPath = candidates.Where(d => d.Path != null
            && string.Equals(Norm(d.Path), Norm(s), StringComparison.OrdinalIgnoreCase)).ToList();
        // Two drawings with the same path fall through to the name checks, which then refuse them
        // as ambiguous.
        if (byPath.Count == 1) return (byPath[0], null);

        // 2. Exact name, with or without the extension. Two drawings can share a name when
        //    they sit in different folders; that ambiguity has to be refused, not guessed.
        string wanted = WithoutExt(s);
        // Comparing both sides without ".dwg" lets "K2" and "K2.dwg" find the same drawing; a full
        // path in the spec never equals a bare name and so reaches the partial step.
        var byName = candidates
            .Where(d => string.Equals(WithoutExt(d.Name), wanted, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byName.Count == 1) return (byName[0], null);
        if (byName.Count > 1)
            return (null, $"{byName.Count} drawings are named '{byName[0].Name}'; give the full path: " +
                          string.Join("; ", byName.Select(d => d.Path)));

        // 3. Partial.
        var partial = candidates.Where(d =>
            d.Name.Contains(wanted, StringComparison.OrdinalIgnoreCase)).ToList();
        // Partial matching uses the spec without ".dwg", so "fa" matches "fa drawing 2.dwg" when
        // no other name contains it.
        if (partial.Count == 1) return (partial[0], null);
        if (partial.Count > 1)
            return (null, $"'{s}' matches {partial.Count} drawings ({string.Join(", ", partial.Select(d => d.Name))}); give the whole file name.");

        // The list of names lets the caller correct the spelling in one more call.
        return (null, $"No drawing '{s}' in this project. Drawings: " +
                      string.Join(", ", candidates.Select(d => d.Name)) + ".");
    }

    /// <summary>'on ' and one drawing's name.</summary>
    public static string On(Guid drawingId, IReadOnlyDictionary<Guid, string> names)
        => "on " + (names.TryGetValue(drawingId, out var n) ? n : "an unknown drawing");

    /// <summary>
    /// 'on K2.dwg' when one drawing is involved, 'on 3 drawings: ...' when
    /// several are, so a report can say where its rows are without a lookup table.
    /// </summary>
    public static string Scope(IEnumerable<Guid> drawingIds, IReadOnlyDictionary<Guid, string> names)
    {
        var ids = drawingIds.Distinct().ToList();
        // An empty list gives "on 0 drawings: ", not an error.
        if (ids.Count == 1) return On(ids[0], names);
        // Names are sorted so the same set always reads the same way; two unknown ids both read
        // "an unknown drawing".
        var ns = ids.Select(id => names.TryGetValue(id, out var n) ? n : "an unknown drawing")
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        return $"on {ids.Count} drawings: {string.Join(", ", ns)}";
    }

    /// <summary>
    /// The handles that occur on more than one drawing, in order. A handle is unique
    /// within a drawing, not across drawings.
    /// </summary>
    public static List<string> RepeatedHandles(
        IEnumerable<(Guid drawingId, string handle)> targets)
        => targets
            .GroupBy(t => t.handle, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(t => t.drawingId).Distinct().Count() > 1)
            .Select(g => g.Key)
            .OrderBy(h => h, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Normalise a path for comparison; paths may use both slash kinds.</summary>
    internal static string Norm(string p) => p.Replace('/', '\\').TrimEnd('\\');

    /// <summary>
    /// Slicing by 4 drops exactly ".dwg"; only that extension is removed, so "a.DWG" becomes "a"
    /// and "a.dxf" stays as is.
    /// </summary>
    internal static string WithoutExt(string name)
        => name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
}
