namespace BelveTix.DesignAssistant.Validation.Models;

/// <summary>
/// Texts that a precheck run shows in its progress before a rule runs.
/// </summary>
public static class ValidationState
{
    /// <summary>Shown as the current rule while the run loads what the rules read.</summary>
    public const string PreparingWhat = "Preparing validation";
}
