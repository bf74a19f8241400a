using System.Text;

namespace AlriMex.EntityCache.LabelGenerators;

/// <summary>
/// Helper class for label formatting operations
/// Handles delimiters, replacements, and formatting logic
/// </summary>
public static class LabelFormatHelper
{
    /// <summary>
    /// Cleans up label by removing consecutive delimiters and unnecessary parts
    /// </summary>
    public static string CleanLabel(string label, string delimiter = " ")
    {
        if (string.IsNullOrWhiteSpace(label))
            return string.Empty;

        // Remove consecutive delimiters
        var doubleDelimiter = delimiter + delimiter;
        string result = label;
        
        // Loop until no doubled delimiter remains, because one pass over four spaces leaves two.
        // The empty check matters because every string contains "", and Replace throws on an empty
        // old value.
        while (!string.IsNullOrEmpty(delimiter) && result.Contains(doubleDelimiter))
        {
            result = result.Replace(doubleDelimiter, delimiter);
        }
        
        // Trim
        result = result.Trim();
        
        // Remove leading/trailing delimiters
        if (!string.IsNullOrEmpty(delimiter))
        {
            // Trim treats the delimiter as a set of characters. With ", " it strips any commas and
            // spaces at either end, in any order.
            result = result.Trim(delimiter.ToCharArray());
            result = result.Trim(); // Trim spaces again after delimiter removal
        }
        
        return result;
    }

    /// <summary>
    /// Replaces all tokens in template with actual values
    /// Example: ReplaceTokens("[DRAWINGNUMBER] [DRAWINGNAME]", dictionary) → "DRW-001 PIPING_DETAIL"
    /// </summary>
    public static string ReplaceTokens(string template, Dictionary<string, string> replacements)
    {
        if (string.IsNullOrWhiteSpace(template))
            return string.Empty;

        string result = template;
        
        // Tokens are replaced in dictionary order with case-sensitive matching. A value that
        // itself contains "[KEY]" can be rewritten by a later entry.
        foreach (var kvp in replacements)
        {
            var token = "[" + kvp.Key + "]";
            var value = kvp.Value ?? string.Empty;
            
            result = result.Replace(token, value);
        }
        
        return result;
    }

    /// <summary>
    /// Formats address range for sheet number generation
    /// Shows sub-addresses only if they differ
    /// Examples:
    ///   Same address, same sub: "28.03"
    ///   Same address, diff subs: "28.03 to 28.04"
    ///   Different addresses: "28.01 to 32.03"
    /// </summary>
    public static string FormatAddressRange(
        int min, 
        int max, 
        int? minSub = null, 
        int? maxSub = null)
    {
        // Both sub-addresses must be present. If only one is given, both are ignored and the plain
        // form is used.
        if (minSub.HasValue && maxSub.HasValue)
        {
            // Main address + Sub-addresses
            if (min == max && minSub == maxSub)
            {
                // Same main and sub → show "28.03"
                return $"{min}.{minSub.Value:D2}";
            }
            else if (min == max)
            {
                // Same main, different sub → show "28.03 to 28.04"
                return $"{min}.{minSub.Value:D2} to {min}.{maxSub.Value:D2}";
            }
            else
            {
                // Different main → show "28.01 to 32.03"
                return $"{min}.{minSub.Value:D2} to {max}.{maxSub.Value:D2}";
            }
        }
        else
        {
            // Simple addresses
            if (min == max)
            {
                return $"{min}";
            }
            else
            {
                return $"{min} to {max}";
            }
        }
    }

    /// <summary>
    /// Concatenates non-empty strings with delimiter
    /// </summary>
    public static string ConcatenateNonEmpty(string delimiter, params string[] values)
    {
        // Null and whitespace-only values are dropped and the rest are trimmed, so ("-", "A", " ",
        // " B ") gives "A-B".
        var nonEmpty = values
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim());
        
        return string.Join(delimiter, nonEmpty);
    }

    /// <summary>
    /// Removes consecutive duplicate characters (e.g., "--" → "-", "  " → " ")
    /// </summary>
    public static string RemoveConsecutiveDuplicates(string input, char character)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var result = new StringBuilder();
        char? lastChar = null;

        foreach (var c in input)
        {
            // Only runs of the given character collapse. Other repeats stay, so "aa--b" with '-'
            // gives "aa-b".
            if (c == character && lastChar == character)
            {
                // Skip this character (it's a consecutive duplicate)
                continue;
            }
            
            result.Append(c);
            lastChar = c;
        }

        return result.ToString();
    }
}
