using System.Text.RegularExpressions;

namespace AlriMex.EntityCache.Core;

/// <summary>
/// Process-global settings for label formatting.
/// </summary>
public static class LabelFormattingSettings
{
    private static bool _splitRatingsAroundAddress;
    private static string[] _circuitLabelOrderPatterns = Array.Empty<string>();

    /// <summary>
    /// Selects how address ranges are displayed. Defaults to
    /// <see cref="AddressRangeDisplayMode.Range"/>.
    /// </summary>
    public static AddressRangeDisplayMode AddressRangeDisplay { get; set; }
        = AddressRangeDisplayMode.Range;

    /// <summary>
    /// Regular-expression patterns for limit-type names. Limits whose type
    /// name matches one of these patterns are ordered by the index of the
    /// first matching pattern. Setting the value stores a copy of the array
    /// (an empty one for <c>null</c>) and recompiles the patterns.
    /// </summary>
    public static string[] CircuitLabelOrderPatterns
    {
        get => _circuitLabelOrderPatterns;
        set
        {
            // Copying the array means later edits to the caller's array have no effect on the
            // compiled patterns.
            _circuitLabelOrderPatterns = (value ?? Array.Empty<string>()).ToArray();
            // Compiled once here rather than per lookup; an invalid pattern throws
            // ArgumentException and leaves the old regexes in place while the new strings are
            // already stored.
            _ahjOrderRegexes = _circuitLabelOrderPatterns
                .Select(p => new Regex(p ?? string.Empty, RegexOptions.Compiled | RegexOptions.CultureInvariant))
                .ToArray();
        }
    }

    /// <summary>
    /// Gets or sets whether rating markups are split around the address.
    /// Defaults to <c>false</c>.
    /// </summary>
    public static bool SplitRatingsAroundAddress
    {
        get => _splitRatingsAroundAddress;
        set => _splitRatingsAroundAddress = value;
    }

    /// <summary>
    /// Selects the line layout for wirepath labels. Defaults to
    /// <see cref="WirepathLabelLineMode.Default"/>.
    /// </summary>
    public static WirepathLabelLineMode WirepathLabelLines { get; set; }
        = WirepathLabelLineMode.Default;

    /// <summary>
    /// Joins wirepath label lines when <see cref="WirepathLabelLines"/> is
    /// <see cref="WirepathLabelLineMode.SingleLine"/>. Defaults to a space.
    /// </summary>
    public static string WirepathSingleLineBreak { get; set; } = " ";

    /// <summary>
    /// Text between the conduit type and its fill percentage in fill annotations. Defaults to a space.
    /// </summary>
    public static string AnnotationFillPrefix { get; set; } = " ";

    /// <summary>
    /// Text after the fill percentage in fill annotations. Defaults to empty.
    /// </summary>
    public static string AnnotationUnitSuffix { get; set; } = string.Empty;

    /// <summary>
    /// Lower number = printed earlier in the limit-label column. Returns the
    /// index of the first matching pattern, or <see cref="int.MaxValue"/> for
    /// empty or unmatched type names.
    /// </summary>
    public static int GetCircuitOrderPriority(string? limitTypeName)
    {
        if (string.IsNullOrEmpty(limitTypeName))
        {
            return int.MaxValue;
        }
        // Reads the array reference once, so a concurrent setter swap cannot mix old and new
        // patterns within one lookup.
        var patterns = _ahjOrderRegexes;
        for (var i = 0; i < patterns.Length; i++)
        {
            if (patterns[i].IsMatch(limitTypeName))
            {
                // The first match wins, so pattern order in the array decides the priority; e.g.
                // with patterns A and B both matching, the result is 0.
                return i;
            }
        }
        return int.MaxValue;
    }

    /// <summary>
    /// Declared after the methods, but as a static field with an initializer it is set before any
    /// static member runs, so lookups before the first assignment see no patterns.
    /// </summary>
    private static Regex[] _ahjOrderRegexes = Array.Empty<Regex>();
}
