using System.Text.RegularExpressions;

namespace AlriMex.Bridge.Project;

/// <summary>
/// Lets one read-only statement through to the project query tool: a single SELECT (or a WITH
/// that ends in one), without comments, without a second statement and without any word that
/// writes, runs code or reaches outside the database.
/// </summary>
public static class SqlGuard
{
    // Words that change data or schema, run procedures, or read other servers and files.
    private static readonly Regex Forbidden = new(
        @"\b(insert|update|delete|merge|drop|alter|create|truncate|exec|execute|grant|revoke|deny|into|"
      + @"openrowset|opendatasource|openquery|openxml|bulk|waitfor|shutdown|dbcc|backup|restore|declare|"
      + @"set|use|kill|reconfigure|xp_\w*|sp_\w*)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The statement to run, or null and the reason it is refused.
    /// </summary>
    public static (string? Statement, string? Problem) Validate(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return (null, "the query is empty.");
        if (sql.Contains("--", StringComparison.Ordinal) || sql.Contains("/*", StringComparison.Ordinal))
            return (null, "comments are not allowed; send the bare statement.");

        var statement = sql.Trim().TrimEnd(';').TrimEnd();
        // String literals and bracketed names are blanked before the checks, so a word inside
        // them is neither a keyword nor a statement break.
        var bare = Regex.Replace(statement, @"'([^']|'')*'|\[[^\]]*\]", "x");
        if (bare.Contains(';')) return (null, "only one statement may be sent.");
        if (!Regex.IsMatch(bare, @"^\s*(select|with)\b", RegexOptions.IgnoreCase))
            return (null, "only a SELECT statement may be run; use the action tools for changes.");
        if (Forbidden.Match(bare) is { Success: true } word)
            return (null, $"\"{word.Value}\" is not allowed in a read-only query.");
        return (statement, null);
    }
}
