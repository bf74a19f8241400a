using System.Collections.Generic;
using System.Text;

namespace SytaRa.Search;

/// <summary>
/// Разобранный запрос поиска по устройствам. Токены могут содержать
/// спецсимволы ("OP-A"), знаки препинания ("WNМ2-1.0-1200-4-15") и пробелы.
/// </summary>
public sealed class DeviceFilter
{
    public sealed record Token(string Text, bool IsQuoted, string Raw);

    /// <summary>
    /// Разбивает входную строку: пробелы внутри двойных
    /// кавычек сохраняются как часть токена, без кавычек — разделяют токены.
    /// </summary>
    private static IEnumerable<Token> Tokenise(string input)
    {
        var text = new StringBuilder();
        var inQuotes = false;
        var wasQuoted = false;
        var startIndex = -1;
        var hasAnyChar = false;

        for (var i = 0; i < input.Length; i++)
        {
            var ch = input[i];
            if (ch == '"')
            {
                if (!hasAnyChar)
                    startIndex = i;
                // A token counts as quoted only when its first character is a quote; a quote
                // opening mid-token (ab"c d") leaves the flag false.
                wasQuoted = !hasAnyChar || wasQuoted;
                inQuotes = !inQuotes;
                // A quote marks the token as started, so a bare "" still yields a token with empty
                // Text.
                hasAnyChar = true;
                continue;
            }

            if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                if (hasAnyChar)
                {
                    // Raw runs from the token's first character, quotes included, up to but
                    // excluding the separating whitespace.
                    yield return new Token(text.ToString(), wasQuoted, input.Substring(startIndex, i - startIndex));
                    text.Clear();
                    hasAnyChar = false;
                    wasQuoted = false;
                }
                continue;
            }

            if (!hasAnyChar)
                startIndex = i;
            text.Append(ch);
            hasAnyChar = true;
        }

        // An unclosed quote reaches here, so the final token takes the rest of the input.
        if (hasAnyChar)
            yield return new Token(text.ToString(), wasQuoted, input.Substring(startIndex));
    }
}
