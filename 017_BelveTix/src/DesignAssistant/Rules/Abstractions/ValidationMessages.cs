namespace BelveTix.DesignAssistant.Rules.Abstractions;

/// <summary>
/// Centralized message strings used by precheck rules.
/// Keep all precheck copy here so the verbiage can be edited in one place without
/// hunting across the rule implementations. Values are user-facing strings,
/// frozen to preserve historical UI text verbatim.
/// </summary>
internal static class PrecheckValidationMessages
{
    /// <summary>
    /// Status and display strings pair up: the "Set"/"Not set" forms describe the project property
    /// value, while the Usage strings describe drawing references. Edit pairs together so the UI
    /// stays consistent.
    /// </summary>
    public const string StatusSetInProperties = "Set in project properties";
    public const string StatusNotSetInProperties = "Not set in project properties";

    /// <summary>
    /// The three usage strings cover referenced, not referenced, and the in-between case of
    /// referenced with an empty value. This maps onto the Valid, Missing and Empty states below.
    /// </summary>
    public const string UsageReferenced = "Referenced in drawing";
    public const string UsageNotReferenced = "Not referenced in drawing";
    /// <summary>
    /// Used when the drawing references a property whose value is empty. The field will render
    /// blank rather than fail.
    /// </summary>
    public const string UsageReferencedButEmpty = "Referenced in drawing but will show empty";

    /// <summary>
    /// These are short display forms for table cells, unlike the longer status and usage sentences
    /// above.
    /// </summary>
    public const string DisplayNotSet = "Not set";
    public const string DisplayNotReferenced = "Not referenced";
}

/// <summary>
/// Property validation state computed once per property in
/// <c>PropertyValidationRuleBase.ValidateCoreAsync</c> and consumed by the per-property
/// render contract. There is no "Valid" <c>RuleCheckStatus</c> in the enum, so this
/// local enum models the actual three-state (plus unscanned) decision.
/// </summary>
internal enum PropertyValidationState
{
    /// <summary>
    /// State has not been computed yet. Memoized accessors compute lazily and replace
    /// this with a real value before returning.
    /// </summary>
    NotScanned,
    /// <summary>
    /// Property has no value, or has a value but is not referenced anywhere in the drawing.
    /// Mapped to <c>RuleCheckStatus.Failed</c>.
    /// </summary>
    Missing,
    /// <summary>
    /// Property has a value but the drawing references it expecting a value
    /// (and it cannot fall back to empty-tolerant rendering).
    /// Mapped to <c>RuleCheckStatus.Warning</c>.
    /// </summary>
    Empty,
    /// <summary>
    /// Property has a non-empty value and the drawing references it.
    /// Mapped to <c>RuleCheckStatus.Passed</c>.
    /// </summary>
    Valid
}
