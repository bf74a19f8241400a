namespace BelveTix.Data.Utils;

/// <summary>
/// String utilities.
/// </summary>
public static class StringUtils
{
    /// <summary>
    /// Caps a description string to 35 characters followed by an ellipsis.
    /// </summary>
    public static String ShortenDescription(String? subjectString)
    {
        // A null input is treated as empty and returned as an empty string.
        subjectString = subjectString ?? String.Empty;

        String temp = subjectString;

        // Strings of up to 35 characters come back unchanged; longer ones are cut to 35 plus
        // "...", so 38 characters at most.
        if (subjectString.Length > 35)
        {
            temp = subjectString.Substring(0, 35) + "...";
        }
        return temp;
    }
}
