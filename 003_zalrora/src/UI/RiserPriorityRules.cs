/*
 * Works out default panel priorities for circuits and finds groups whose set priorities disagree
 * with their device counts. Circuits that share devices are merged into groups by a union-find
 * over their ids. Defaults first gives every circuit a type-based value, then numbers each group's
 * members 1, 2, 3… by descending device count, then name, then id. OutOfOrder builds groups and
 * orders them the same way, and reports only the groups whose priority order conflicts with their
 * device counts.
 */
namespace zalrora.UI;

/// <summary>Priority defaulting for the per-circuit panel-priority grid.</summary>
public static class RiserPriorityRules
{
    public readonly record struct Circuit(
        Guid Id,
        string Name,
        int Devices,
        string? LimitTypes,
        int Priority);

    public static int TypeDefault(string? limitTypes)
    {
        var text = limitTypes?.ToLowerInvariant() ?? string.Empty;
        // Text is lowercased before matching and the checks run in order, so the first match wins
        // (1 before 2 before 3); null or no match yields 0.
        if (text.Contains(ar.ys(-2141112207)) || text.Contains(ar.ys(-2141078502))) return 1;
        if (text.Contains(ar.ys(-2141112213)) || text.Contains(ar.ys(-2141112303))) return 2;
        if (text.Contains(ar.ys(-2141112193))) return 3;
        return 0;
    }

    public static List<List<Guid>> Groups(
        IEnumerable<Guid>? circuits,
        IEnumerable<IReadOnlyCollection<Guid>>? sharedDevices)
    {
        var uf = new Dictionary<Guid, Guid>();
        foreach (var circuit in circuits ?? Enumerable.Empty<Guid>()) uf[circuit] = circuit;
        // Walks parent links to the root without path compression; it is only called on ids that
        // are already keys.
        Guid Find(Guid x) { while (uf[x] != x) x = uf[x]; return x; }

        foreach (var shared in sharedDevices ?? Enumerable.Empty<IReadOnlyCollection<Guid>>())
        {
            // Ids not among the circuits are dropped and repeats removed; a set left with fewer
            // than two known circuits joins nothing.
            var joined = shared?.Where(uf.ContainsKey).Distinct().ToList();
            if (joined is null || joined.Count < 2) continue;
            var root = Find(joined[0]);
            foreach (var item in joined.Skip(1)) uf[Find(item)] = root;
        }

        // Single-circuit groups are dropped, so circuits that share no devices keep their type
        // default in Defaults.
        return uf.Keys.GroupBy(Find).Where(x => x.Count() > 1).Select(x => x.ToList()).ToList();
    }

    public static Dictionary<Guid, int> Defaults(
        IReadOnlyCollection<Circuit>? circuits,
        IEnumerable<IReadOnlyCollection<Guid>>? sharedDevices)
    {
        var defaults = new Dictionary<Guid, int>();
        if (circuits is null) return defaults;
        var byId = new Dictionary<Guid, Circuit>();
        foreach (var circuit in circuits)
        {
            // With duplicate ids the last circuit wins here, whereas OutOfOrder keeps the first.
            byId[circuit.Id] = circuit;
            defaults[circuit.Id] = TypeDefault(circuit.LimitTypes);
        }

        foreach (var group in Groups(byId.Keys, sharedDevices))
        {
            // Example: A (5 devices), B (8), C (5) in one group gives B=1, A=2, C=3, with A and C
            // ordered by case-insensitive name.
            var next = 1;
            foreach (var circuit in group.Select(x => byId[x])
                         .OrderByDescending(x => x.Devices)
                         .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(x => x.Id))
                defaults[circuit.Id] = next++;
        }
        return defaults;
    }

    public static List<List<Circuit>> OutOfOrder(
        IReadOnlyCollection<Circuit>? circuits,
        IEnumerable<IReadOnlyCollection<Guid>>? sharedDevices)
    {
        var result = new List<List<Circuit>>();
        if (circuits is null) return result;
        var byId = circuits.GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First());

        foreach (var group in Groups(byId.Keys, sharedDevices))
        {
            var ordered = group.Select(x => byId[x])
                .OrderByDescending(x => x.Devices)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Id)
                .ToList();
            var byPriority = ordered.OrderBy(x => x.Priority)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Id)
                .ToList();
            var outOfOrder = false;
            // Flags the group if any circuit earlier in priority order has fewer devices than a
            // later one; for example, A priority 1 with 3 devices and B priority 2 with 7 devices
            // is flagged. Equal priorities are ordered by name, then id.
            for (var i = 0; i < byPriority.Count && !outOfOrder; i++)
                for (var j = i + 1; j < byPriority.Count && !outOfOrder; j++)
                    if (byPriority[i].Devices < byPriority[j].Devices) outOfOrder = true;
            if (outOfOrder) result.Add(ordered);
        }

        // Larger groups come first; ties go by the first circuit's name, compared ordinally.
        return result.OrderByDescending(x => x.Count)
            .ThenBy(x => x[0].Name, StringComparer.Ordinal)
            .ToList();
    }
}
