/*
 * Checks four device properties, all at medium severity, by passing them with the rule id and
 * description to the PrecheckValidationRule base. ValidateAsync scans the drawing's project
 * properties, then its fields for property references, then builds results and wraps them with
 * this rule's name, category and coefficient.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Rules.Precheck;

public class ClassificationTypesRule : PrecheckValidationRule, IValidationRule
{
    private static readonly ValidationSeverity Severity = ValidationSeverity.Medium;

    public ClassificationTypesRule(IDrawingPropertiesService? drawingPropertiesService = null)
        : base(PropertiesToValidate, RuleId, Description, drawingPropertiesService)
    {
    }

    private static readonly string[] _properties = new string[]
    {
        "KM_BackupBatteryCapacity",
        "KM_BackupBatteryType",
        "KM_ConnectionType",
        "KM_ClassificationType"
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below _properties; placed above
    /// it, ToDictionary would get a null source and the type would fail to initialize.
    /// </summary>
    public static readonly Dictionary<string, ValidationSeverity> PropertiesToValidate =
        _properties.ToDictionary(p => p, p => Severity);

    public static string RuleId => "PROJ-003";

    public string RuleName => "Classification Types";
    public static string Description => "Validates device classification types from project scan";

    public ValidationRuleType RuleType => ValidationRuleType.ProjectMetadata;
    public RuleCategory Category => RuleCategory.GeneralProject;
    public double Coefficient => 3.0;

    public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
    {
        // Both scans run before GenerateResults, which takes no input of its own, so these three
        // calls must stay in this order.
        ScanProjectProperties(context.Database);
        ScanFieldsForPropertyReferences(context.Database, context.Transaction);
        var results = GenerateResults();
        return ValidationRuleResult.Create(ClassificationTypesRule.RuleId, this.RuleName, ClassificationTypesRule.Description,
            Category, Coefficient, results);
    }
}
