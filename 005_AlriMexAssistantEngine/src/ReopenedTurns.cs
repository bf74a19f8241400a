using System.Linq;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Tracks the turns of the open chat that the <c>turn_ids</c> log header names.
/// </summary>
/// <remarks>
/// Each recorded turn keeps the history index its request began at; a clear or a reopen
/// starts a chat the earlier turns are no longer part of.
/// </remarks>
internal sealed class ReopenedTurns
{
    /// <summary>The turn-history index where the current chat begins.</summary>
    public int Mark { get; private set; }

    /// <summary>Drops the turns a reopened chat lost with its in-memory history.</summary>
    public void Reopen(int historyCount) { Mark = historyCount; _turns.Clear(); }

    /// <summary>A clear starts a new chat: no earlier turn shares this one's log.</summary>
    public void Clear() { Mark = 0; _turns.Clear(); }

    /// <summary>Records a send's web turn under the slice start its request began at.</summary>
    public void Note(string turnId, int start)
    {
        // A send that begins at an earlier index replaces the turns recorded at or after it, as if
        // the history had been cut back there.
        Shortened(start);
        _turns.Add((turnId, start));
    }

    /// <summary>The history was cut back to <paramref name="count"/> entries: turns that began at or after it are dropped and the mark is clamped.</summary>
    public void Shortened(int count)
    {
        // A mark past the new end would name no entries, so it is pulled back to the count.
        if (Mark > count) Mark = count;
        _turns.RemoveAll(t => t.Start >= count);
    }

    /// <summary>
    /// Compaction removed <paramref name="removed"/> entries from index <paramref name="first"/>:
    /// turns that began inside the removed range are dropped, later ones and the mark shift down
    /// by the removed count, and a mark inside the range moves to its start.
    /// </summary>
    public void Dropped(int first, int removed)
    {
        if (removed <= 0) return;
        int end = first + removed;
        // Example: first=2, removed=3, so end=5. Turns starting at 2 to 4 are dropped, and one
        // starting at 7 moves to 4.
        _turns.RemoveAll(t => t.Start >= first && t.Start < end);
        for (int i = 0; i < _turns.Count; i++)
            if (_turns[i].Start >= end)
                _turns[i] = (_turns[i].TurnId, _turns[i].Start - removed);
        // Continuing the example, a mark of 6 becomes 3, a mark of 3 becomes 2, and a mark of 2
        // stays.
        if (Mark >= end) Mark -= removed;
        else if (Mark > first) Mark = first;
    }

    /// <summary>
    /// The log's turn_ids header: the named web turns from the mark on, excluding <paramref name="current"/>
    /// and any repeated turn id, at most the newest <paramref name="max"/> of them.
    /// <paramref name="from"/> is the history index the named turns start at.
    /// </summary>
    public string? Header(string? current, int max, out int from)
    {
        from = Mark;
        var held = _turns.Where(t => t.Start >= Mark && t.TurnId != current).ToList();
        if (held.Count == 0) return null;
        var names = new List<(string TurnId, int Start)>();
        // The scan runs newest first, so each duplicate id keeps its latest entry, and the oldest
        // turns fall off once max is reached.
        for (var i = held.Count - 1; i >= 0 && names.Count < max; i--)
            if (!names.Any(n => n.TurnId == held[i].TurnId)) names.Add(held[i]);
        names.Reverse();
        // After the reverse, the first name is the oldest kept turn, so from is where the named
        // slice begins and may lie after Mark.
        from = names[0].Start;
        return string.Join(",", names.Select(n => n.TurnId));
    }

    public string? Header(string? current, int max) => Header(current, max, out _);

    private readonly List<(string TurnId, int Start)> _turns = new();
}
