namespace BelveTix.Reports.Submittal;
/// <summary>
/// Edits the CSFM cell of a part: the text that lists its CSFM listings, read by
/// <see cref="CsfmSheetResolver"/>. A null result means the cell is left with no listing.
/// </summary>
public static class CsfmListingCell
{
    private const string Separator = "; ";

    /// <summary>The listings the cell names, joined in the order first seen; null when none parse.</summary>
    public static string? Normalize(string? cell)
    {
        var listings = CsfmSheetResolver.NormalizeListings(cell);
        return listings.Count == 0 ? null : string.Join(Separator, listings);
    }

    /// <summary>Appends the picked listing to the cell unless the cell already names it.</summary>
    public static string? Add(string? cell, string? listing)
    {
        if (string.IsNullOrWhiteSpace(listing)) return string.IsNullOrWhiteSpace(cell) ? null : cell.Trim();
        if (string.IsNullOrWhiteSpace(cell)) return listing.Trim();
        var existing = CsfmSheetResolver.NormalizeListings(cell);
        var picked = CsfmSheetResolver.NormalizeListings(listing);
        if (picked.Count > 0 && picked.All(p => existing.Contains(p, StringComparer.OrdinalIgnoreCase)))
            return cell.Trim();
        return cell.Trim() + Separator + listing.Trim();
    }

    /// <summary>The picked listing takes the place of whatever the cell held.</summary>
    public static string? Replace(string? cell, string? listing)
    {
        return string.IsNullOrWhiteSpace(listing) ? null : listing.Trim();
    }
}
