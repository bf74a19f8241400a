namespace BelveTix.DesignAssistant.Rules;

/// <summary>
/// Messages of the drawing scale rule's failures.
/// </summary>
internal static class RuleMessages
{
    public const string DrawingScaleMissing = "Drawing scale is not set";
    public const string DrawingScaleStringMissing = "Drawing scale text is empty";
    public const string ScalingEntityModified = "Drawing scale entity was modified after the scale was set";
}
