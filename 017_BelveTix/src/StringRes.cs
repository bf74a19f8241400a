namespace BelveTix;

/// <summary>
/// Stands behind the rules' hidden strings. The text is not restored: each call returns a placeholder
/// made from its argument.
/// </summary>
internal static class StringRes
{
    public static string kw(int id) => "kw" + id;
}
