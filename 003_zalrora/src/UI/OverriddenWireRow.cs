/*
 * Models one row of a grid that lists wire segments carrying override markers, plus the static
 * helpers that build those rows and the text around them. BuildRows tests each distinct segment id
 * against three id sets and combines the hits into one WireRowKind value using bit-flag operators.
 * It then normalises the label and circuits through FirstLine and CircuitList and returns the rows
 * sorted. The grid's tick box writes Delete, which raises PropertyChanged. Kept later reads every
 * unticked row back as the set of segment ids to keep. KindName, Describe, Headline and Note only
 * produce display strings and hold no state.
 */
using System.ComponentModel;

namespace zalrora.UI;

/// <summary>
/// One row of the override dialog's grid.
///
/// An override can belong to a wire you drew yourself, to a wire that already
/// existed with a label typed onto it, or to one of a circuit pair's two
/// wires.
///
/// Label / Kind / Circuits: the kind names the situation, in plain words,
/// because the label alone says none of it.
/// </summary>
public sealed class OverriddenWireRow : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for Delete; it starts false, so every new row counts as kept until the
    /// designer ticks it.
    /// </summary>
    private bool delete;
    /// <summary>
    /// Shortcut for a row that is only a label override, with no circuits; it forwards to the full
    /// constructor with an empty Circuits value.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0045:Do not use blocking calls in a sync method (need to make it async)", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0040:Flow the cancellation token", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "<Pending>")]
    public OverriddenWireRow(Guid segmentId, string label)
        : this(segmentId, label, WireRowKind.LabelOverride, string.Empty) { }

    /// <summary>
    /// Stores the values as given without checking them, so any Kind combination, including None,
    /// can be built here; only BuildRows filters out None.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0045:Do not use blocking calls in a sync method (need to make it async)", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0040:Flow the cancellation token", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "<Pending>")]
    public OverriddenWireRow(Guid segmentId, string label, WireRowKind kind, string? circuits)
    {
        SegmentId = segmentId;
        Label = label;
        Kind = kind;
        // A wire with no Circuits value reads as empty rather than as null.
        Circuits = circuits ?? string.Empty;
    }

    /// <summary>
    /// The id that Kept hands back, so it must match the ids the caller passed into BuildRows.
    /// </summary>
    public Guid SegmentId { get; }

    /// First line of the resolved label, which is how the designer recognises a
    /// wire they drew themselves.
    public string Label { get; }

    /// <summary>
    /// May hold several flags at once, for example DrawnByYou together with LabelOverride; KindText
    /// and the BuildRows sort both read it.
    /// </summary>
    public WireRowKind Kind { get; }

    /// Shown in its own column because the kind is what the designer needs
    /// before they read the label.
    public string KindText => KindName(Kind);

    /// Empty when no circuit is known for the wire.
    public string Circuits { get; }

    /// Ticking the row marks its override for removal; Kept leaves such rows out.
    public bool Delete
    {
        get => delete;
        set
        {
            // An unchanged value returns early, so re-setting the same tick raises no
            // PropertyChanged and triggers no redundant binding refresh.
            if (delete == value)
            {
                return;
            }

            delete = value;
            // Raised only after the field is written, so a handler that reads Delete sees the new
            // value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Delete)));
        }
    }

    /// <summary>
    /// Only Delete raises this event; every other property is fixed at construction.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The names of every kind flag the row carries, joined in one line.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0045:Do not use blocking calls in a sync method (need to make it async)", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0040:Flow the cancellation token", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "<Pending>")]
    public static string KindName(WireRowKind kind)
    {
        // Each flag is tested on its own, in a fixed order, so combined kinds list every part. For
        // example, DrawnByYou with CircuitPair gives "Drawn by you + Circuit pair". A kind with
        // none of the three flags set gives an empty string.
        var parts = new List<string>();
        if ((kind & WireRowKind.DrawnByYou) == WireRowKind.DrawnByYou)
        {
            parts.Add("Drawn by you");
        }

        if ((kind & WireRowKind.LabelOverride) == WireRowKind.LabelOverride)
        {
            parts.Add("Label override");
        }

        if ((kind & WireRowKind.CircuitPair) == WireRowKind.CircuitPair)
        {
            parts.Add("Circuit pair");
        }

        return string.Join(" + ", parts);
    }

    /// The first non-empty line of the label, treating the LineBreak marker and
    /// carriage returns as line ends.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0045:Do not use blocking calls in a sync method (need to make it async)", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0040:Flow the cancellation token", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "<Pending>")]
    public static string FirstLine(string? labelText)
    {
        // Null becomes empty. The marker is replaced first, and the match is exact and
        // case-sensitive. Each carriage return then becomes a newline, so "\r\n" splits into an
        // extra empty piece, which the length test skips. Trace "  \r\nMain feed<LineBreak />B":
        // the pieces are "  ", "", "Main feed" and "B", which trim to "", "", "Main feed" and "B",
        // so the result is "Main feed".
        var line = (labelText ?? string.Empty)
            .Replace("<LineBreak />", "\n")
            .Replace('\r', '\n')
            .Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0);
        // The fallback means a row built by BuildRows never shows a blank label, even for a
        // segment whose text is empty or whitespace.
        return string.IsNullOrEmpty(line) ? "(no label - cables only)" : line;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0045:Do not use blocking calls in a sync method (need to make it async)", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0040:Flow the cancellation token", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "<Pending>")]
    public static string CircuitList(IEnumerable<string> circuits)
    {
        // Blank and null entries are dropped and the rest are trimmed. Duplicates are removed
        // ignoring case, keeping the first spelling seen, and the result is sorted ignoring case.
        // Trace [" B2", "a1", "b2", ""]: this gives "B2", "a1", then "a1", "B2", joined as "a1,
        // B2". An empty input gives an empty string.
        var joined = string.Join(", ", circuits
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        return joined;
    }

    /// <summary>
    /// One row's worth of prose, so an override aimed at a circuit pair says so rather
    /// than reading like an edit to the wire the designer can see on screen.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0045:Do not use blocking calls in a sync method (need to make it async)", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0040:Flow the cancellation token", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "<Pending>")]
    public static string Describe(string? labelText, IEnumerable<string> circuits, bool isCircuitPair)
    {
        // Reuses FirstLine and CircuitList, so the prose matches the grid's own label and circuit
        // formatting. Trace "Main\nX" with ["C1"] and a circuit pair: the result is "Main  [C1]
        // [circuit pair]".
        var label = FirstLine(labelText);
        var circuitList = CircuitList(circuits);
        // The circuit bracket is left out entirely when no circuit survives CircuitList, rather
        // than shown as empty brackets.
        if (circuitList.Length > 0)
        {
            label += $"  [{circuitList}]";
        }

        if (isCircuitPair)
        {
            label += "  [circuit pair]";
        }

        return label;
    }

    /// <summary>
    /// Built for the dialog's own grid.
    ///
    /// One row per segment, and a row that was both hand-drawn and overridden reads as
    /// such rather than appearing twice.
    ///
    /// The label and circuits come from caller-supplied delegates.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0045:Do not use blocking calls in a sync method (need to make it async)", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0040:Flow the cancellation token", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "<Pending>")]
    public static List<OverriddenWireRow> BuildRows(
        IEnumerable<Guid> segmentIds,
        ICollection<Guid> overridden,
        ICollection<Guid> circuitPairs,
        ICollection<Guid> userRouted,
        Func<Guid, string?> labelOf,
        Func<Guid, IEnumerable<string>> circuitsOf)
    {
        // Each id set is only probed with Contains, so the caller picks the collection type and
        // its lookup cost. The two delegates run only for segments that end up with a row.
        var rows = new List<OverriddenWireRow>();
        // Distinct stops a repeated id in segmentIds from producing a second row for the same
        // segment.
        foreach (var id in segmentIds.Distinct())
        {
            // One category per segment rather than one row per marker it carries, so a
            // wire that was drawn by hand AND overridden is not listed twice.
            var kind = WireRowKind.None;
            // The three checks are independent, so one segment can pick up any mix of the three
            // flags.
            if (userRouted.Contains(id))
            {
                kind |= WireRowKind.DrawnByYou;
            }

            if (overridden.Contains(id))
            {
                kind |= WireRowKind.LabelOverride;
            }

            if (circuitPairs.Contains(id))
            {
                kind |= WireRowKind.CircuitPair;
            }

            // A segment in none of the three sets has nothing to override, so it gets no row. This
            // keeps None out of the grid.
            if (kind == WireRowKind.None)
            {
                continue;
            }

            // Label and Circuits are stored already normalised, so the sort below and the grid
            // both work on the displayed text.
            rows.Add(new OverriddenWireRow(id, FirstLine(labelOf(id)), kind, CircuitList(circuitsOf(id))));
        }

        // Sorting first by the numeric value of the flag combination groups rows of the same kind
        // together. Label and then Circuits order rows within a group, both ignoring case. ToList
        // fixes the order in a new list.
        var sorted = rows.OrderBy(r => (int)r.Kind)
            .ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Circuits, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return sorted;
    }

    /// <summary>
    /// The ids the caller keeps, read from the grid's final state rather than from
    /// whichever button the designer pressed.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0045:Do not use blocking calls in a sync method (need to make it async)", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0040:Flow the cancellation token", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "<Pending>")]
    public static HashSet<Guid> Kept(IEnumerable<OverriddenWireRow> rows) =>
        rows.Where(r => !r.Delete).Select(r => r.SegmentId).ToHashSet();

    /// <summary>
    /// The note that explains what happens to kept overrides after the dialog closes.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0045:Do not use blocking calls in a sync method (need to make it async)", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0040:Flow the cancellation token", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "<Pending>")]
    public static string Note(bool replacing, int lockedKept)
    {
        // The replacing flag only chooses the first sentence. The locked count then adds at most
        // one more.
        var note = replacing
            ? "Kept ones are minted as this schematic's own and survive a template update."
            : "The next template update may move kept wires onto a new set.";
        // A count of zero or below adds nothing. One gives the singular sentence, and 3 gives "  3
        // are on locked runs and stay where they are either way."
        if (lockedKept == 1)
        {
            note += "  One is on a locked run and stays where it is either way.";
        }
        else if (lockedKept > 1)
        {
            note += $"  {lockedKept} are on locked runs and stay where they are either way.";
        }

        return note;
    }

    /// <summary>
    /// Builds the dialog's opening line from the number of changed wires, then adds a lead-in that
    /// depends on whether they are being replaced.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0045:Do not use blocking calls in a sync method (need to make it async)", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Threading", "MA0040:Flow the cancellation token", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name", Justification = "<Pending>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "<Pending>")]
    public static string Headline(bool replacing, int count)
    {
        // Only a count of exactly 1 uses the singular form, so 0 reads "0 wires in this run
        // already carried a change."
        var headline = count == 1
            ? "1 wire in this run already carried a change."
            : $"{count} wires in this run already carried a change.";
        // The tail is appended after two spaces, matching the spacing Describe and Note use
        // between their parts.
        return replacing ? headline + "  Redraw all of them:" : headline + "  Keep these three ways:";
    }
}
