using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.UI;

/// <summary>
///     Pure range logic for reserving address ranges on a circuit.
/// </summary>
public static class LockedAddressRanges
{
    public const int MaxRange = 1000;

    /// <summary>
    ///     Validate and normalize "from"/"to" inputs.
    ///     Returns a non-null error message to display, or null on success and
    ///     sets <paramref name="from" />/<paramref name="to" />.
    /// </summary>
    public static string? Parse(string? fromText, string? toText, out int from, out int to)
    {
        // The out value must be set before any early return.
        to = 0;
        // Null or blank input fails parsing and yields the error message.
        if (!int.TryParse((fromText ?? string.Empty).Trim(), out from) || from < 1)
            return "From 必须为正整数";

        var t = (toText ?? string.Empty).Trim();
        // An empty "to" means a single address, so from 1 gives range 1..1.
        if (t.Length == 0)
        {
            to = from;
            return null;
        }
        if (!int.TryParse(t, out to) || to < 1)
            return "To 必须为正整数";
        if (to < from)
            return "To 不能小于 From";
        // Example: from 1, to 1000 is 1000 addresses and passes; to 1001 fails.
        if (to - from + 1 > MaxRange)
            return $"范围过大（一次最多 {MaxRange} 个）";
        return null;
    }

    /// <summary>
    ///     Split the requested range into addresses that are free for this type
    ///     (<paramref name="lockedForType" /> does not contain) and ones that are
    ///     already locked for this exact type.
    /// </summary>
    public static (List<int> toAdd, List<int> existing) Plan(int from, int to, IEnumerable<int> lockedForType)
    {
        // A null set is treated as empty, so every address goes to toAdd.
        var lockedSet = new HashSet<int>(lockedForType ?? Enumerable.Empty<int>());

        var toAdd = new List<int>();
        var existing = new List<int>();
        // Both lists come out in ascending order because the loop walks upward.
        for (var a = from; a <= to; a++)
            (lockedSet.Contains(a) ? existing : toAdd).Add(a);
        return (toAdd, existing);
    }

    /// <summary>
    ///     Returns the first (Address, TypeId) pair seen twice, or null.
    /// </summary>
    public static (int Address, Guid? TypeId)? FirstDuplicate(IEnumerable<(int Address, Guid? TypeId)> locks)
    {
        var seen = new HashSet<(int Address, Guid? TypeId)>();
        foreach (var k in locks ?? Enumerable.Empty<(int, Guid?)>())
        {
            // HashSet.Add returns false on a repeat, so the second occurrence is returned.
            if (!seen.Add(k)) return k;
        }
        return null;
    }

    /// <summary>
    ///     Collapse a list of addresses into a compact "1-3,7,10-12" style label.
    /// </summary>
    public static string Describe(IReadOnlyList<int>? addresses)
    {
        if (addresses == null || addresses.Count == 0) return string.Empty;

        // Duplicates are removed first so a repeated address cannot break a run.
        var sorted = addresses.Distinct().OrderBy(a => a).ToList();
        var groups = new List<string>();
        var start = sorted[0];
        var prev = start;
        // The int.MinValue sentinel never continues a run, so the last group is flushed. Example:
        // 1,2,3,7 gives "1-3,7".
        foreach (var a in sorted.Skip(1).Append(int.MinValue))
        {
            // Example: with prev 3, only 4 extends the run.
            if (a == prev + 1)
            {
                prev = a;
                continue;
            }

            groups.Add(start == prev ? start.ToString() : $"{start}-{prev}");
            start = prev = a;
        }

        return string.Join(",", groups);
    }
}
