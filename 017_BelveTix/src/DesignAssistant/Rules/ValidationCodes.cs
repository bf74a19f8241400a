namespace BelveTix.DesignAssistant.Rules;

/// <summary>
/// Stands behind the rule texts that are looked up by validation code (e.g. "FC-PRC-010:ej"). The text
/// is not restored: each lookup returns its code as a placeholder, so a rule id stays its code.
/// </summary>
internal static class ValidationCodes
{
    public static string Text(string code) => code;
}
