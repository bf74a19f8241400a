/*
 * Holds one tracked name's scan outcome for PrecheckValidationRule: the severity used when it
 * fails, plus a status and text from the custom-property scan and from the field scan, both
 * starting at NotScanned.
 */
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Rules.Abstractions;

internal class PropertyState
{
    internal PropertyState(ValidationSeverity severity = ValidationSeverity.Informational)
    {
        Severity = severity;
        PropertyStatus = PropertyValidationState.NotScanned;
        FieldStatus = PropertyValidationState.NotScanned;
    }

    public ValidationSeverity Severity { get; set; }
    public PropertyValidationState PropertyStatus { get; set; }
    public string? PropertyValue { get; set; }
    public PropertyValidationState FieldStatus { get; set; }
    public string? FieldValue { get; set; }
}
