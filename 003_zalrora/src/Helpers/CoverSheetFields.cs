/*
 * Builds the values shown on a cover sheet: sprinkler text, messages about sync and save results,
 * blank placeholder properties, and the table of applicable codes as MText. CodeRows filters and
 * orders project code rows and turns them into heading and description pairs. CodesMText then
 * formats those pairs with a tab stop, passing every piece of text through Escape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace zalrora.Helpers;

public static class CoverSheetFields
{
    public const string RevisionRowPrefix = "Rev";

    public const string Blank = " ";

    public const string SprinklerStandardProperty = "SprinklerStandard";

    public const string SprinkleredProperty = "Sprinklered";

    public static readonly IReadOnlyList<string> TemplateOnlyProperties =
        Array.Empty<string>();

    public static readonly IReadOnlyList<string> ComputedProperties =
        new[] { ar.ys(-2141176187) };

    /// <summary>
    /// Both inputs are trimmed first. The result is null when both are empty, the non-empty one
    /// when only one is set, and both joined by a fixed separator otherwise.
    /// </summary>
    public static string? SprinkleredText(string? sprinklered, string? standard)
    {
        var spot = sprinklered?.Trim();
        var standardText = standard?.Trim();

        return string.IsNullOrEmpty(spot)
            ? string.IsNullOrEmpty(standardText) ? null : standardText
            : string.IsNullOrEmpty(standardText) ? spot : spot + ar.ys(-2141176129) + standardText;
    }

    /// <summary>
    /// A null, unparsable or empty GUID fingerprint never counts as a project drawing, even if
    /// Guid.Empty were in the collection.
    /// </summary>
    public static bool IsProjectDrawing(string? fingerprint, IReadOnlyCollection<Guid> projectDrawingIds) =>
        Guid.TryParse(fingerprint, out var id) && id != Guid.Empty
        && projectDrawingIds.Contains(id);

    /// <summary>
    /// Negative counts get their own message, 0 means no problem (null), 1 gets a singular message,
    /// and larger counts embed the number.
    /// </summary>
    public static string? SyncProblem(int failed) => failed switch
    {
        < 0 => ar.ys(-2141176155),
        0   => null,
        1   => ar.ys(-2141176275),
        var n => ar.ys(-2141176493) + n + ar.ys(-2141176451),
    };

    /// <summary>
    /// Branches are checked top to bottom. An unchanged sheet ignores the other flags, and a sync
    /// problem combined with a draft narrative gets its own suffix before the single-condition
    /// cases are tried.
    /// </summary>
    public static string SaveNote(
        bool changed, string? syncProblem, bool narrativeIsDraft) =>
        !changed                   ? ar.ys(-2141176609)
        : syncProblem is not null && narrativeIsDraft
                                   ? syncProblem + ar.ys(-2141176598)
        : syncProblem is not null  ? syncProblem + ar.ys(-2141176592)
        : narrativeIsDraft         ? ar.ys(-2141176871)
                                   : ar.ys(-2141176830);

    public static string? OpenSyncProblem(int failed) => failed switch
    {
        < 0 => ar.ys(-2141177014),
        0   => null,
        1   => ar.ys(-2141177105),
        var n => ar.ys(-2141177340) + n + ar.ys(-2141177292),
    };

    /// <summary>
    /// Only missing keys are added, each name under a fixed prefix. Existing values are left
    /// untouched, so running this again is harmless.
    /// </summary>
    public static void AddBlanks(IDictionary props, IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            if (!props.Contains(ar.ys(-2141177427) + name))
                props[ar.ys(-2141177427) + name] = ar.ys(-2141182793);
        }
    }

    public static List<(string drawing, string description)> CodeRows(
        IEnumerable<ProjectCodeRow> rows)
    {
        var sorted = ProjectCodeCatalog.Ordered(
            rows.Where(r => !ProjectCodeCatalog.IsExcluded(r.Document)));

        var grouped = new List<(string, string)>();
        string? previousCategory = null;

        foreach (var row in sorted)
        {
            // The category heading appears only on the first row of each run. Comparison with the
            // previous raw category ignores case, so a null category following null also stays
            // blank.
            var category = string.Equals(
                row.Category, previousCategory, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : (row.Category ?? string.Empty).ToUpperInvariant();
            previousCategory = row.Category;

            var edition = row.Edition?.Trim();
            // Without an edition the description is just the trimmed document. An edition
            // containing a fixed marker is appended without the trailing suffix that other
            // editions get.
            var description = string.IsNullOrEmpty(edition)
                ? row.Document.Trim()
                : edition.IndexOf(ar.ys(-2141177511), StringComparison.OrdinalIgnoreCase) >= 0
                    ? row.Document.Trim() + ar.ys(-2141182298) + edition
                    : row.Document.Trim() + ar.ys(-2141182298) + edition + ar.ys(-2141177525);

            // The first tuple element holds the uppercased category heading, or an empty string
            // for continuation rows.
            grouped.Add((category, description.ToUpperInvariant()));
        }

        return grouped;
    }

    public static string CodesMText(
        IReadOnlyList<(string drawing, string description)> rows, double tabStop)
    {
        // An empty row list returns a fixed string instead of an empty MText body.
        if (rows.Count == 0)
            return ar.ys(-2141182793);

        // The invariant culture keeps the decimal separator in the tab stop independent of machine
        // locale.
        var spacing = tabStop.ToString(ar.ys(-2141182785), CultureInfo.InvariantCulture);

        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < rows.Count; i++)
        {
            // The row separator goes between rows only, never before the first.
            if (i > 0)
                sb.Append(ar.ys(-2141177484));
            sb.Append(ar.ys(-2141177501)).Append(spacing).Append(';');
            // The braced heading group is emitted only when the first element is non-empty, so
            // continuation rows start directly with the tab and description.
            if (rows[i].drawing.Length > 0)
                sb.Append(ar.ys(-2141177496)).Append(Escape(rows[i].drawing)).Append('}');
            sb.Append('\t').Append(Escape(rows[i].description));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The replacements run in sequence, so each later one also sees any text inserted by an
    /// earlier one.
    /// </summary>
    public static string Escape(string s) => s
        .Replace(ar.ys(-2141177550), ar.ys(-2141177542))
        .Replace(ar.ys(-2141177567), ar.ys(-2141177559))
        .Replace(ar.ys(-2141177648), ar.ys(-2141177640));
}
