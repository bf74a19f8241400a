using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace zalrora.UI;

/// <summary>
/// Reads the handle a firecad.link open_device deep link carries - the MCP
/// shape ID (DXF handle) of the device the reply mentions - out of its URL so
/// opening the drawing can select it without a second dialog.
/// </summary>
public static class AssistantDeviceLinkLogic
{
    /// <summary>
    /// Most handles one link can carry.
    /// </summary>
    public const int MaxHandles = 50;

    /// <summary>
    /// Longest circuit key one link can carry.
    /// </summary>
    public const int MaxCircuitSpec = 80;

    /// <summary>
    /// The MCP handles a firecad.link device URL lists, uppercase,
    /// de-duplicated and capped at <see cref="MaxHandles"/>; null when the URL
    /// is not such a link or carries no well-formed handle.
    /// </summary>
    public static IReadOnlyList<string>? Handles(string? url)
    {
        var query = FirecadLinkQuery(url);
        if (query == null)
            return null;

        var handles = new List<string>();
        foreach (var pair in query.Split('&'))
        {
            var separator = pair.IndexOf('=');
            // The key match ignores case, and pairs with no "=" are skipped. Several "h" pairs add
            // to the same list.
            if (separator < 0 || !pair[..separator].Equals("h", StringComparison.OrdinalIgnoreCase))
                continue;

            // Handles may be separated by commas, spaces or semicolons, so "h=1a2b,3C" gives
            // "1A2B" and "3C".
            foreach (var raw in Uri.UnescapeDataString(pair[(separator + 1)..]).Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
            {
                // The cap is checked before each token, so the list is returned as soon as it
                // holds 50 handles.
                if (handles.Count >= MaxHandles)
                    return handles;
                // Handles are uppercased before the duplicate check, so "1a" and "1A" count once.
                var handle = raw.Trim().ToUpperInvariant();
                // A handle is hexadecimal.
                if (handle.Length > 0 && handle.Length <= 16 && handle.All(Uri.IsHexDigit) &&
                    !handles.Contains(handle))
                    handles.Add(handle);
            }
        }

        return handles.Count > 0 ? handles : null;
    }

    /// <summary>
    /// The circuit an open_circuit firecad.link URL names, url-decoded: a GUID
    /// in its canonical form, otherwise a short key of plain characters; null
    /// when the link carries neither.
    /// </summary>
    public static string? Circuit(string? url)
    {
        var query = FirecadLinkQuery(url);
        if (query == null)
            return null;

        foreach (var pair in query.Split('&'))
        {
            var separator = pair.IndexOf('=');
            if (separator < 0 || !pair[..separator].Equals("circuit", StringComparison.OrdinalIgnoreCase))
                continue;

            string value;
            try
            {
                // "+" is turned into a space before unescaping, as form encoding does. A pair that
                // fails to decode is skipped, and later circuit pairs are still tried.
                value = Uri.UnescapeDataString(pair[(separator + 1)..].Replace('+', ' ')).Trim();
            }
            catch (UriFormatException)
            {
                // A malformed percent-sequence in the link: no circuit target.
                continue;
            }

            // A GUID in any accepted layout comes back in the hyphenated "D" form, so callers
            // compare one spelling.
            if (Guid.TryParse(value, out var id))
                return id.ToString("D");

            // A value that is neither a GUID nor a valid plain key falls through to the next
            // circuit pair.
            if (value.Length > 0 && value.Length <= MaxCircuitSpec && value.All(IsHandleChar))
                return value;
        }

        return null;
    }

    /// <summary>
    /// The chat message an opened circuit link deserves, falling back to a
    /// reopen notice when the result only yields the generic header.
    /// </summary>
    public static string? CircuitMessage(string? showResult)
    {
        var trimmed = showResult?.TrimStart() ?? string.Empty;
        if (trimmed.StartsWith("Circuit opened", StringComparison.OrdinalIgnoreCase))
            return "The circuit has been opened.";

        if (trimmed.StartsWith("Circuit not found", StringComparison.OrdinalIgnoreCase))
            return "The circuit could not be found.";

        // Any other result goes through the general wording for a single-link open.
        var message = Message(showResult, 2);
        // When only the generic header would be shown, a clearer reopen notice replaces it.
        return message == DefaultHeader(2) ? "The circuit is being reopened." : message;
    }

    /// <summary>
    /// The ready-made chat message an open link deserves instead of a bare
    /// URL dump, built from the open result; null when there is nothing to add.
    /// </summary>
    public static string? Message(string? showResult, int linked)
    {
        // linked == 1 means the current drawing, and any other value means a new drawing, which
        // selects which wording is used.
        if (string.IsNullOrWhiteSpace(showResult))
            return DefaultHeader(linked);

        var trimmed = showResult.TrimStart();
        // A plain-text result is matched only by its leading word. Unknown text gets the header.
        if (!trimmed.StartsWith("{"))
        {
            if (trimmed.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                return "The link was opened " + (linked == 1 ? "in the current drawing." : "in a new drawing.");

            if (trimmed.StartsWith("Not found", StringComparison.OrdinalIgnoreCase))
                return "The link target was not found " + (linked == 1 ? "in the current drawing." : "in a new drawing.");

            return DefaultHeader(linked);
        }

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            // The root is cloned because the document is disposed when this block ends.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return DefaultHeader(linked);
        }

        var opened = JsonInt(root, "opened");
        // Negative or non-integer counts read as 0 through JsonInt, so the sum can't go below
        // zero.
        var skipped = JsonInt(root, "missing") + JsonInt(root, "locked") + JsonInt(root, "failed");
        var files = JsonStringArray(root);

        // Example: opened 3, missing 1, locked 1 and files ["a","b"] give "Opened drawings: 3 (2
        // drawings could not be opened, files: a и b)".
        if (opened > 0)
        {
            if (skipped == 0 && files.Count == 0)
                return null;

            var parts = new List<string>();
            if (skipped > 0)
                parts.Add($"{skipped} {(skipped == 1 ? "drawing" : "drawings")} could not be opened");
            if (files.Count > 0)
                parts.Add("files: " + ListAsWords(files));

            return $"Opened drawings: {opened} (" + string.Join(", ", parts) + ")";
        }

        // A "name" property, even an empty one, marks a circuit result. An empty name falls back
        // to a generic caption.
        var name = JsonString(root, "name");
        if (name != null)
        {
            var caption = name.Length > 0 ? name : "The circuit";
            var status = JsonString(root, "status");
            if (status == "reopened")
                return caption + " was reopened.";

            if (!string.IsNullOrWhiteSpace(status))
                return $"Circuit {(name.Length > 0 ? name : "without a name")} ({status})";

            return caption + " was opened.";
        }

        if (files.Count > 0 && root.TryGetProperty("alreadyOpen", out var alreadyOpen) && alreadyOpen.ValueKind == JsonValueKind.True)
            return (linked == 1 ? "Selected in " : "Opened in ") + ListAsWords(files) + " (already open).";

        if (files.Count > 0)
        {
            var lead = linked == 1 ? "Selected in " : "Opened in ";
            var list = ListAsWords(files);
            var tail = files.Count != 1
                ? "."
                : $" (file {files[0]} in {(linked == 1 ? "the current window" : "a new window")})";
            return lead + list + tail;
        }

        if (skipped > 0)
        {
            // Example: 2 skipped with linked 2 gives "All drawings could not be opened."; 3
            // skipped gives "3 drawings could not be opened."
            if (skipped != 1 || linked != 1)
                return (skipped != linked ? $"{skipped} drawings" : "All drawings") + " could not be opened.";

            return "The drawing could not be opened.";
        }

        return DefaultHeader(linked);
    }

    #region Private methods

    private static bool IsHandleChar(char c) => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.' or '/' or '#' or '(' or ')' or ':' or ',';

    /// <summary>
    /// The query string of a firecad.link URL, or null when the URL is not one.
    /// </summary>
    private static string? FirecadLinkQuery(string? url)
    {
        if (url == null || !url.StartsWith("firecad.link:", StringComparison.OrdinalIgnoreCase))
            return null;

        var rest = url[13..].TrimStart('/');
        var cut = rest.IndexOf('?');
        // Only the "open" action is accepted, and a link with no query string gives null.
        if (cut < 0 || !rest[..cut].Equals("open", StringComparison.OrdinalIgnoreCase))
            return null;

        return rest[(cut + 1)..];
    }

    private static string DefaultHeader(int linked) => linked == 1 ? "{jalnenex master}" : "{build master}";

    private static string? JsonString(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static int JsonInt(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n)
            ? Math.Max(0, n) : 0;

    private static List<string> JsonStringArray(JsonElement element)
    {
        var result = new List<string>();
        if (!element.TryGetProperty("files", out var items) || items.ValueKind != JsonValueKind.Array)
            return result;
        foreach (var item in items.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                result.Add(item.GetString()!);
        return result;
    }

    private static string ListAsWords(List<string> items)
        => items.Count <= 1 ? string.Concat(items) : string.Concat(string.Join(", ", items.Take(items.Count - 1)), " и ", items[^1]);

    #endregion
}
