/*
 * Turns circuit names into uppercase hyphenated keywords and finds an unused variant through a
 * caller-supplied check.
 */
using System;

namespace CircuitTools.Initialization;

/// <summary>
/// Keyword-normalization helpers for circuit names.
/// Unique appends "-2", "-3", ... until free.
/// </summary>
public static class CircuitKeywordHelper
{
    public static string Normalize(string name, string delimiter)
    {
        var cleaned = name ?? string.Empty;

        // A null or empty delimiter is skipped; any other delimiter is turned into a hyphen before
        // the fixed replacements run.
        if (!string.IsNullOrEmpty(delimiter))
            cleaned = cleaned.Replace(delimiter, "-");

        cleaned = cleaned
            .Replace(" ", "-")
            .Replace(":", "-")
            .Replace("&", string.Empty)
            .Replace("#", string.Empty);

        cleaned = cleaned.Replace('•', '-');
        // For example, "a&b c" becomes "AB-C".
        return cleaned.ToUpperInvariant();
    }

    public static string Unique(string keyword, Func<string, bool> taken)
    {
        var candidate = keyword;
        var n = 2;

        while (taken(candidate))
        {
            // Each suffix is added to the original keyword, giving "X-2", never "X-2-3".
            candidate = keyword + "-" + n;
            n++;
        }

        return candidate;
    }
}
