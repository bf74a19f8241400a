/*
 * Turns a free-text CSFM cell into normalized listing numbers and then into sheet links by filling
 * a URL template. NormalizeListings scans the cell with TokenRe and expands each token's
 * slash-separated ids. ResolveSheets builds on it, and ResolveSheetUrls builds on ResolveSheets.
 * ToDisplayListing shortens a listing to its header for display, and FormatExpiry separately
 * reformats an ISO date string.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace BelveTix.Reports.Submittal;
public sealed record CsfmSheetRef(string Listing, string Url)
{
    public string DisplayListing => CsfmSheetResolver.ToDisplayListing(Listing);
}
public static class CsfmSheetResolver
{
    /// <summary>
    /// Matches a two-digit code followed by either a dotted two-digit division or dashes plus a
    /// capital letter and two digits. An optional dash-led tail of ids may follow, and several
    /// Unicode dash forms are accepted.
    /// </summary>
    private static readonly Regex TokenRe = new(
        @"(?<code>\d{2})\s*(?:(?:\.(?<div>\d{2}))|[‐‒–—-]+\s*(?<prefix>[A-Z])(?<divCompact>\d{2}))"
        + @"\s*(?:(?:[‐‒–—-](?<tail>[\d\-–—‐‒ /]+))|(?:\.(?!\d)(?<keep>)))?",
        RegexOptions.Compiled);
    private static readonly char[] TailSplit = { '/' };
    private static readonly Regex ListingSplitRe = new(
        @"^(\d{2})(?:\.(\d{2})[-‐‒–—].*|[A-Z]\d{2}[-‐‒–—].*)$",
        RegexOptions.Compiled);
    public static IReadOnlyList<string> NormalizeListings(string? csfmCell)
    {
        if (string.IsNullOrWhiteSpace(csfmCell)) return Array.Empty<string>();

        var listings = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in TokenRe.Matches(csfmCell))
        {
            // Dotted tokens keep the code.div form, and the other form is rebuilt as
            // code-letter-digits.
            var header = m.Groups["div"].Success
                ? m.Groups["code"].Value + "." + m.Groups["div"].Value
                : m.Groups["code"].Value + "-" + m.Groups["prefix"].Value + m.Groups["divCompact"].Value;
            var ids = m.Groups["tail"].Value.Split(TailSplit);
            foreach (var id in ids)
            {
                // Each id is trimmed and left-padded to four digits, so a tail of 5/67 after 12.34
                // yields 12.34-0005 and 12.34-0067. A token with no tail yields one id of 0000.
                var listing = header + "-" + id.Trim().PadLeft(4, '0');
                // Duplicates are dropped case-insensitively, and the first-seen order is kept.
                if (seen.Add(listing))
                    listings.Add(listing);
            }
        }

        return listings;
    }
    public static string ToDisplayListing(string? normalized)
    {
        if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;
        // A listing such as 12.34-0005 shortens to 12.34, and text that does not match the pattern
        // comes back trimmed.
        var match = ListingSplitRe.Match(normalized.Trim());
        return match.Success
            ? match.Groups[1].Value + "." + match.Groups[2].Value
            : normalized.Trim();
    }
    public static IReadOnlyList<CsfmSheetRef> ResolveSheets(string? csfmCell, string urlTemplate)
    {
        // A blank template, or one lacking {0}, yields an empty list; otherwise each listing is
        // substituted for {0} below.
        if (string.IsNullOrWhiteSpace(urlTemplate) || !urlTemplate.Contains("{0}", StringComparison.Ordinal))
            return Array.Empty<CsfmSheetRef>();
        var listings = NormalizeListings(csfmCell);
        if (listings.Count == 0) return Array.Empty<CsfmSheetRef>();
        var result = new List<CsfmSheetRef>(listings.Count);
        foreach (var listing in listings)
            result.Add(new CsfmSheetRef(listing, string.Format(urlTemplate, listing)));
        return result;
    }
    public static IReadOnlyList<string> ResolveSheetUrls(string? csfmCell, string urlTemplate)
    {
        var sheets = ResolveSheets(csfmCell, urlTemplate);
        var urls = new List<string>(sheets.Count);
        foreach (var sheet in sheets)
            urls.Add(sheet.Url);
        return urls;
    }
    public static string? FormatExpiry(string? expires)
    {
        if (string.IsNullOrWhiteSpace(expires)) return null;
        var trimmed = expires.Trim();
        // Only exact yyyy-MM-dd input is reformatted, using invariant month names; anything else
        // is returned trimmed.
        return DateTime.TryParseExact(trimmed, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? dt.ToString("MMM dd, yyyy", CultureInfo.InvariantCulture)
            : trimmed;
    }
}
