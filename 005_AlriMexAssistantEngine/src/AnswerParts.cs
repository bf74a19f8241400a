using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Builds AnswerParts for a response and converts them to the durable storage shape without synthesizing Markdown links.
/// </summary>
internal static class AnswerParts
{
    // At most this many parts are carried into a history record.
    internal const int MaxStored = 20;

    /// <summary>
    /// The answer as prose, followed by each device the answer mentions by
    /// handle or label, once per drawing and handle (or label).
    /// </summary>
    public static List<AnswerPart> Build(string answer, IEnumerable<DevicePart> devices)
    {
        var parts = new List<AnswerPart>();
        if (!string.IsNullOrWhiteSpace(answer))
        {
            parts.Add(new MarkdownPart(answer));
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in devices)
        {
            if (!Mentioned(answer, device)) continue;
            // Keys compare case-insensitively, so handles "2b" and "2B" on one drawing count as
            // one device.
            string identity = device.UsableHandle is { } handle ? device.Drawing + "|" + handle : "label|" + device.Drawing + "|" + device.Label;
            if (seen.Add(identity)) parts.Add(device);
        }
        return parts;
    }

    private static bool Mentioned(string answer, DevicePart device)
    {
        // This guards the regex against a null answer. With a null or blank answer no device
        // matches, so Build returns an empty list.
        if (string.IsNullOrEmpty(answer)) return false;
        // The handle must stand alone: "2B" matches in "see 2B." but not in "A2B3".
        if (device.UsableHandle is { } handle && ContainsWord(answer, handle)) return true;
        return !string.IsNullOrWhiteSpace(device.Label) && ContainsWord(answer, device.Label.Trim());
    }

    private static bool ContainsWord(string text, string word)
        => Regex.IsMatch(text, "(?<![0-9A-Za-z])" + Regex.Escape(word) + "(?![0-9A-Za-z])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string ToText(IReadOnlyList<AnswerPart> parts)
    {
        var body = new StringBuilder();
        foreach (var markdown in parts.OfType<MarkdownPart>()) body.Append(markdown.Text);
        string linked = body.ToString();
        // Devices whose handle already appears in a show link in the prose are not listed again.
        // Devices without a usable handle are always listed.
        var extra = parts.OfType<DevicePart>()
            .Where(device => device.UsableHandle is not { } handle || !Linked(linked, handle))
            .Select(device => "- " + device.ToText()).ToList();
        if (extra.Count > 0) body.Append("\n\nDevices:\n").Append(string.Join("\n", extra));
        return body.ToString();
    }

    private static bool Linked(string text, string handle)
    {
        foreach (Match match in Regex.Matches(text, "alrimex:show\\?handles=(?<hs>[^)\\s]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            // One link may carry several handles, so "handles=1A,2B" counts as linking 2b.
            if (match.Groups["hs"].Value.Split(',').Contains(handle, StringComparer.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// The parts carried into history, as JSON: structured parts such as
    /// devices with a usable handle. One-time parts and prose stay out.
    /// Null when nothing is left.
    /// </summary>
    public static JsonArray ForRecord(IEnumerable<AnswerPart> parts)
    {
        var stored = new JsonArray();
        // The filter runs before Take, so the cap of MaxStored counts only parts that are kept.
        foreach (var part in parts.Where(p => !p.OneTime && p is not MarkdownPart and not DevicePart { UsableHandle: null }).Take(MaxStored))
            stored.Add(part.ToJson());
        return stored.Count > 0 ? stored : null;
    }
}
