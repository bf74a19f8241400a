namespace BelveTix.DesignAssistant.Rules.Abstractions;

/// <summary>
/// Detail keys and values that the report rules put on their results.
/// </summary>
internal static class RuleValidationConstants
{
    public const string ResultKey_CircuitId = "CircuitId";
    public const string ResultKey_CircuitName = "CircuitName";
    public const string ResultKey_PanelName = "PanelName";
    public const string ResultKey_NodeName = "NodeName";
    public const string ResultKey_FixReason = "FixReason";
    public const string ResultKey_ExtraHashes = "ExtraHashes";
    public const string ResultKey_FilterExplanation = "FilterExplanation";
    /// <summary>Marks a result that the refresh step leaves alone.</summary>
    public const string ResultKey_RuleExecution = "RuleExecution";

    public const string ResultValue_Skipped = "Skipped";
    public const string ResultValue_NoRecords = "NoRecords";
}
