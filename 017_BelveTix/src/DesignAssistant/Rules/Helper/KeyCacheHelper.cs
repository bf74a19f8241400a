namespace BelveTix.DesignAssistant.Rules.Helper;

/// <summary>
/// Stands behind the report rules' hidden strings. The text is not restored: each call returns a
/// placeholder made from its argument.
/// </summary>
internal static class KeyCacheHelper
{
    public static string _cmn(int id) => "_cmn" + id;
}
