using System.Collections.Concurrent;

internal sealed class PatternCache
{
    public PatternCache()
    {
    }

    /// <summary>
    /// Compiled once and shared by all instances, so building it is a one-time cost.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _pattern = new System.Text.RegularExpressions.Regex(StringLookup.LookupString(735473875), System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Static and concurrent, so every instance and thread shares one text-per-item cache.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, string> _textById = new System.Collections.Concurrent.ConcurrentDictionary<System.Guid, string>();
}
