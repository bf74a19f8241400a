using System.Globalization;

namespace AlriMex.API.Mcp.Knowledge;

/// <summary>
/// A AlriMex release version: a calendar date, written <c>YEAR.MDD</c> with no leading zero on the month.
/// For example, <c>2025.615</c> (June 15, 2025).
/// </summary>
public readonly record struct AlriMexVersion(int Year, int Month, int Day) : IComparable<AlriMexVersion>
{
    /// <summary>
    /// Parses a version, or returns null for anything that is not one.
    /// </summary>
    public static AlriMexVersion? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var parts = text.Trim().Split('.');
        if (parts.Length < 2)
            return null;
        // Every dot-separated part must be non-empty ASCII digits, but parts after the second are
        // otherwise ignored.
        if (parts.Any(p => p.Length == 0 || !p.All(char.IsAsciiDigit)))
            return null;
        var (yyyy, md) = (parts[0], parts[1]);

        // The month-day part is 2 to 4 digits and cannot start with 0, since the month has no
        // leading zero.
        if (yyyy.Length != 4 || md.Length is < 2 or > 4 || md[0] == '0')
            return null;
        int year = int.Parse(yyyy, CultureInfo.InvariantCulture);
        if (year < 2000)
            return null;

        // The padded reading, the documented form, is tried first; the unpadded one only when no
        // padded split was valid at all. Two valid splits give null rather than a guess, e.g.
        // "2025.111" could be Jan 11 or Nov 1.
        return Single(md, year, paddedDay: true, out var padded) ? padded
             : padded is null && Single(md, year, paddedDay: false, out var found) ? found
             : null;
    }

    private static bool Single(string md, int year, bool paddedDay, out AlriMexVersion? found)
    {
        found = null;
        int matches = 0;
        // The month takes one or two digits, and the day always keeps at least one.
        for (int split = 1; split <= 2 && split < md.Length; split++)
        {
            var monthText = md[..split];
            var dayText = md[split..];
            // Without padding the day cannot start with 0; with padding it must be exactly two
            // digits starting with 0, e.g. "105" reads as Jan 5 only through the padded pass.
            if (dayText.Length > 2 || dayText[0] == '0' != paddedDay || paddedDay && dayText.Length != 2)
                continue;
            int month = int.Parse(monthText, CultureInfo.InvariantCulture);
            int day = int.Parse(dayText, CultureInfo.InvariantCulture);
            // Days are checked against the real calendar, so "2025.229" fails but "2024.229" is
            // Feb 29.
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
                continue;
            // The first valid split is kept, but a second still counts so ambiguity is detected.
            found ??= new AlriMexVersion(year, month, day);
            matches++;
        }
        return matches == 1;
    }

    public int CompareTo(AlriMexVersion other)
        => (Year, Month, Day).CompareTo((other.Year, other.Month, other.Day));

    public static bool operator <(AlriMexVersion a, AlriMexVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AlriMexVersion a, AlriMexVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AlriMexVersion a, AlriMexVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AlriMexVersion a, AlriMexVersion b) => a.CompareTo(b) >= 0;

    /// <summary>
    /// Month and day are joined with no padding, matching the format Parse reads, e.g. June 5
    /// prints "2025.65".
    /// </summary>
    public override string ToString() => $"{Year}.{Month}{Day}";

    /// <summary>The release date, written <c>MMM d, yyyy</c>.</summary>
    public string DateText() => new DateTime(Year, Month, Day).ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
}

/// <summary>
/// The view of the corpus for the client that asked, scoped by the AlriMex build it reports, so the one corpus serves every build.
///
/// An entry that carries no version shows to everyone. An entry stamped with the version that introduced it is hidden from a client on an
/// older version, and is qualified as a preview of the release that ships it unless the client is known to be on that version or later.
/// </summary>
public sealed class KnowledgeAudience
{
    /// <summary>
    /// The header a client sends naming the AlriMex build it is on.
    /// </summary>
    public const string VersionHeader = "x-alrimex-version";

    /// <summary>
    /// The longest header value accepted as a version id.
    /// </summary>
    public const int MaxVersionHeaderLength = 32;

    /// <summary>
    /// The value a call carried, or null when it carried none or one that is not an id.
    /// </summary>
    public static string? HeaderValue(string? version)
    {
        var value = version?.Trim();
        // Only digits and dots are let through, up to the length cap; whether the value is a real
        // version is left to Parse.
        if (value is not { Length: > 0 } || value.Length > MaxVersionHeaderLength || !value.All(c => char.IsAsciiDigit(c) || c == '.'))
            return null;
        return value;
    }

    public AlriMexVersion? Version { get; }

    public KnowledgeAudience(AlriMexVersion? version) => Version = version;

    public static readonly KnowledgeAudience Unknown = new(null);

    /// <summary>The audience for a version id. An empty or un-shaped id yields <see cref="Unknown"/>.</summary>
    public static KnowledgeAudience Of(string? version) => AlriMexVersion.Parse(version) is { } v ? new KnowledgeAudience(v) : Unknown;

    /// <summary>Whether this entry applies to the client's build, and so is shown to it.</summary>
    public bool Sees(CorpusDocument d)
    {
        // Entries with no version, and clients of unknown version, always see the entry.
        if (d.AppliesFrom is null || Version is not { } mine)
            return true;
        // An entry whose version does not parse is shown to every client rather than hidden.
        return AlriMexVersion.Parse(d.AppliesFrom) is not { } introduced || introduced <= mine;
    }

    /// <summary>
    /// The line that marks an entry as a preview, or null when the entry carries no version or the client is on a version that carries it.
    /// It names the release that ships the entry, and its date when that release parses. A client of unknown version gets the line.
    /// </summary>
    public string? Qualifier(CorpusDocument d)
    {
        if (d.AppliesFrom is null)
            return null;
        var introduced = AlriMexVersion.Parse(d.AppliesFrom);
        // A known client at or past the release gets no preview line; an unknown client always
        // gets one.
        if (Version is { } mine && introduced is { } v && v <= mine)
            return null;
        return introduced is { } shipped
            ? $"(Preview: applies to AlriMex {d.AppliesFrom.Trim()} (the {shipped.DateText()} build) and later. An older AlriMex may not have this yet.)"
            : $"(Preview: applies to AlriMex {d.AppliesFrom} and later. An older AlriMex may not have this yet.)";
    }

    /// <summary>
    /// The entry's own text, or that text behind its preview line when there is one.
    /// </summary>
    public string Qualify(CorpusDocument d, string text) => Qualifier(d) is { } qualifier ? qualifier + "\n" + text : text;
}
