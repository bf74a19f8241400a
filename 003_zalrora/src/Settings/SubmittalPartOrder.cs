using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Settings;

/// <summary>
/// Orders submittal parts: saved order first, the rest by manufacturer, then part number.
/// </summary>
public static class SubmittalPartOrder
{
    /// <summary>
    /// Items whose id appears in savedOrder come first by their position there; the rest follow,
    /// sorted by manufacturer then part number, ignoring case, with null treated as empty.
    /// </summary>
    public static List<T> Apply<T>(
        IEnumerable<T> items,
        Func<T, Guid> id,
        Func<T, string> manufacturer,
        Func<T, string> partNo,
        IReadOnlyList<string> savedOrder)
    {
        var rank = new Dictionary<Guid, int>();
        // A null savedOrder ranks nothing, giving plain manufacturer and part-number order.
        for (int i = 0; i < (savedOrder?.Count ?? 0); i++)
        {
            // Entries that are not GUIDs are skipped but still use up their index; for a duplicate
            // GUID the first position wins. For ["b", "x", "b", "a"] with GUIDs a and b, b ranks 0
            // and a ranks 3.
            if (Guid.TryParse(savedOrder[i], out var guid) && !rank.ContainsKey(guid))
            {
                rank[guid] = i;
            }
        }

        return items
            .OrderBy(item => rank.TryGetValue(id(item), out var position) ? position : int.MaxValue)
            .ThenBy(item => manufacturer(item) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => partNo(item) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Output is the string form that Apply parses back with Guid.TryParse.
    /// </summary>
    public static List<string> Save(IEnumerable<Guid> idsInOrder)
    {
        return idsInOrder.Select(guid => guid.ToString()).ToList();
    }

    /// <summary>
    /// True when the items are already sorted by manufacturer, then part number.
    /// </summary>
    public static bool IsDefault<T>(IReadOnlyList<T> items, Func<T, string> manufacturer, Func<T, string> partNo)
    {
        // Lists with fewer than two items count as default order.
        for (int i = 1; i < items.Count; i++)
        {
            int byManufacturer = string.Compare(
                manufacturer(items[i - 1]) ?? string.Empty,
                manufacturer(items[i]) ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);

            // Equal neighbours count as sorted; only a strict decrease fails, with the same null
            // and case rules as Apply.
            if (byManufacturer > 0 ||
                byManufacturer == 0 && string.Compare(
                    partNo(items[i - 1]) ?? string.Empty,
                    partNo(items[i]) ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase) > 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Positive when the first part comes before the second in default order (manufacturer, then
    /// part number, ignoring case, null as empty), zero when they tie, negative when it comes after.
    /// </summary>
    public static int Precedes(string manufacturerA, string partNoA, string manufacturerB, string partNoB)
    {
        int byManufacturer = string.Compare(manufacturerB ?? string.Empty, manufacturerA ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        return byManufacturer != 0
            ? byManufacturer
            : string.Compare(partNoB ?? string.Empty, partNoA ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }
}
