/*
 * Checks a fixed list of drawing properties by handing the work to PrecheckValidationRule. The
 * constructor passes the base class the property-to-severity dictionary, the designer property
 * name and the library-version property name. ValidateAsync scans the project properties, then
 * scans fields for property references, and then builds results from what both scans found.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using System.Linq;
using System.Threading.Tasks;

namespace BelveTix.DesignAssistant.Rules
{
    /// <summary>
    /// Rule for validating Designer project property.
    /// </summary>
    internal class DesignerRule : PrecheckValidationRule, IValidationRule
    {
        public DesignerRule(IDrawingPropertiesService drawingPropertiesService = null) : base(PropertiesToValidate, DesignerPropertyName, LibraryVersionPropertyName, drawingPropertiesService)
        {
        }

        private static readonly string DesignerPropertyName = "Designer";
        private static readonly string LibraryVersionPropertyName = "制定版本";
        private const ValidationSeverity DesignerPropertyMissingSeverity = ValidationSeverity.Medium;

        private static readonly string[] PropertyNames = new[]
        {
            DesignerPropertyName,
            LibraryVersionPropertyName,
            "公共基础库",
            "设计基础库",
            "人防设计库",
            "灭火系统设计库",
            "工厂设计库",
            "开发人",
            "开发软件"
        };

        /// <summary>
        /// Built once at type initialization from PropertyNames, so every name maps to Medium
        /// severity. A repeated name in that array would make ToDictionary throw. Static
        /// initializers run in declaration order, which is why the name constants and PropertyNames
        /// are declared above this field.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, ValidationSeverity> PropertiesToValidate =
            PropertyNames.ToDictionary(
                name => name,
                _ => DesignerPropertyMissingSeverity);

        public string RuleName { get; } = "Designer";
        public RuleCategory Category => RuleCategory.GeneralProject;
        public double Coefficient => 2.0;

        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // Both scans run before GenerateResults, which takes no arguments and so works from
            // state the scans leave in the base class. RuleId and Description are not declared
            // here and come from the base class.
            ScanProjectProperties(context.Database);
            ScanFieldsForPropertyReferences(context.Database,context.Transaction);
            var results = GenerateResults();
            return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
        }
    }
}
