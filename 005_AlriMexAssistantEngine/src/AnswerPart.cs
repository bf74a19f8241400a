using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// One renderable piece of an answer. Every case has a flat text form
/// (<see cref="ToText"/>) and a JSON form (<see cref="ToJson"/>) with a
/// type and a version. Cases are records, so they compare by value.
/// </summary>
internal abstract record AnswerPart
{
    /// <summary>
    /// A part that belongs to the turn it was produced in only and is
    /// never written to history.
    /// </summary>
    public bool OneTime { get; init; }

    public abstract string Type { get; }
    public virtual int Version => 1;

    public abstract string ToText();

    protected abstract void AddFields(JsonObject node);

    public JsonObject ToJson()
    {
        // Type and version are written first so every stored part carries them. The case's own
        // fields are added afterwards to the same object.
        var node = new JsonObject { ["type"] = Type, ["version"] = Version };
        AddFields(node);
        return node;
    }
}

/// <summary>
/// A run of model prose.
/// </summary>
internal sealed record MarkdownPart(string Text) : AnswerPart
{
    public override string Type => "markdown";

    public override string ToText() => Text;

    protected override void AddFields(JsonObject node) => node["text"] = Text;
}

/// <summary>
/// A device a tool named: its label, the drawing it sits on, and its
/// handle. The handle is only used when it is a plain hex handle.
/// </summary>
internal sealed record DevicePart(string Label, string Drawing, string Handle) : AnswerPart
{
    public override string Type => "device";

    /// <summary>
    /// The trimmed handle when it is 1 to 16 hex digits, otherwise null.
    /// </summary>
    public string UsableHandle
    {
        get
        {
            var handle = Handle?.Trim();
            // Surrounding spaces are trimmed first, so " 1A2F " is usable as "1A2F". "0x1A" and
            // 17-digit values give null.
            return handle is null || !HexHandle.IsMatch(handle) ? null : handle;
        }
    }

    /// <summary>
    /// The label and its drawing; with a usable handle the label becomes
    /// a `[label (handle …)](alrimex:show?handles=…)` link to the device.
    /// </summary>
    public override string ToText()
    {
        string label = CleanLabel(Label);
        string inDrawing = string.IsNullOrWhiteSpace(Drawing) ? "" : " on " + Drawing.Trim();
        var handle = UsableHandle;
        // For example, label "Pump 1", drawing "P-01" and handle "2B" give "[Pump 1 (handle
        // 2B)](alrimex:show?handles=2B) on P-01".
        return handle is null ? label + inDrawing : $"[{label} (handle {handle})](alrimex:show?handles={handle}){inDrawing}";
    }

    protected override void AddFields(JsonObject node)
    {
        // The label is stored as given, not cleaned. A blank drawing and an unusable handle are
        // left out of the JSON.
        node["label"] = Label;
        if (!string.IsNullOrWhiteSpace(Drawing)) node["drawing"] = Drawing;
        var handle = UsableHandle;
        if (handle is not null) node["handle"] = handle;
    }

    // Bracket/newline-safe label for the markdown link text.
    private static string CleanLabel(string label)
    {
        // Runs of brackets and whitespace collapse to one space, so the label cannot close the
        // link text early or break the line. For example, "Valve [A]\nB" becomes "Valve A B".
        string cleaned = System.Text.RegularExpressions.Regex.Replace(label ?? "", "[\\[\\]\\s]+", " ").Trim();
        // A null label, or one made only of brackets and spaces, falls back to "Device" so the
        // link text is never empty.
        return cleaned.Length > 0 ? cleaned : "Device";
    }

    // A handle is 1 to 16 hex digits.
    private static readonly Regex HexHandle =
        new("^[0-9A-Fa-f]{1,16}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
