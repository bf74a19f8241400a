/*
 * Holds a fixed, ordered list of sixteen submittal reports and looks them up by key, ignoring
 * case. Find returns the matching report or null. Ordered filters the list down to a set of
 * requested keys but keeps catalog order, so the order in which keys are given never changes the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Settings;

public static class SubmittalReportCatalog
{
    /// <summary>
    /// Array order is the canonical order that Ordered keeps, and the keys here are unique, so
    /// Find's first match is the only match.
    /// </summary>
    private static readonly IReadOnlyList<SubmittalReport> _all = new SubmittalReport[]
    {
        new SubmittalReport("report01", "Report 01", "Report 01 description"),
        new SubmittalReport("report02", "Report 02", "Report 02 description"),
        new SubmittalReport("report03", "Report 03", "Report 03 description"),
        new SubmittalReport("report04", "Report 04", "Report 04 description"),
        new SubmittalReport("report05", "Report 05", "Report 05 description"),
        new SubmittalReport("report06", "Report 06", "Report 06 description"),
        new SubmittalReport("report07", "Report 07", "Report 07 description"),
        new SubmittalReport("report08", "Report 08", "Report 08 description"),
        new SubmittalReport("report09", "Report 09", "Report 09 description"),
        new SubmittalReport("report10", "Report 10", "Report 10 description"),
        new SubmittalReport("report11", "Report 11", "Report 11 description"),
        new SubmittalReport("report12", "Report 12", "Report 12 description"),
        new SubmittalReport("report13", "Report 13", "Report 13 description"),
        new SubmittalReport("report14", "Report 14", "Report 14 description"),
        new SubmittalReport("report15", "Report 15", "Report 15 description"),
        new SubmittalReport("report16", "Report 16", "Report 16 description"),
    };

    public static IReadOnlyList<SubmittalReport> All => _all;

    public static SubmittalReport Find(string key)
    {
        // Returns null when no key matches, including when key is null.
        return All.FirstOrDefault(report => string.Equals(report.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The catalog's reports whose keys are in <paramref name="keys"/>, in catalog order.
    /// </summary>
    public static IReadOnlyList<SubmittalReport> Ordered(IEnumerable<string> keys)
    {
        // A null key list becomes empty, and duplicate and unknown keys drop out. For example, the
        // keys REPORT03, report01, report01 and x give report01, then report03.
        var selected = new HashSet<string>(keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        return All.Where(report => selected.Contains(report.Key)).ToList();
    }
}
