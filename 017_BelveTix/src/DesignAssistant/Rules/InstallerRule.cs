/*
 * Registers five installer-related drawing property names, each at Medium severity, with the
 * PrecheckValidationRule base and reports on them as a GeneralProject rule with coefficient 2.0.
 * ValidateAsync runs three inherited steps in a fixed order: it scans the context database's
 * project properties, then scans fields in that database under the context transaction for
 * references to those properties, and finally builds the results that go into the returned
 * ValidationRuleResult.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Rules
{
    /// <summary>
    /// Rule for validating installer properties according to compliance requirements
    /// Validates: INSTALLERNAME, HOEVLINSTALLATEUR, ERKENNINGSNUMMERINSTALLATEUR, NAAMINSTALLATEUR, BEDRIJFSNAAMINSTALLATEUR
    /// </summary>
    internal class InstallerRule : PrecheckValidationRule, IValidationRule
    {
        private static readonly string _rule = nameof(InstallerRule);
        private static readonly string _description = $"{nameof(InstallerRule)} : Validates installer information - company name, recognition number, contact details";
        /// <summary>
        /// These names become dictionary keys, so they must stay distinct, because ToDictionary
        /// throws on a duplicate key when the type is first initialised.
        /// </summary>
        private static readonly string[] propertyNames = new[] { "INSTALLERNAME", "HOEVLINSTALLATEUR", "ERKENNINGSNUMMERINSTALLATEUR", "NAAMINSTALLATEUR", "BEDRIJFSNAAMINSTALLATEUR" };
        private static readonly ValidationSeverity severity = ValidationSeverity.Medium;

        /// <summary>
        /// Static initialisers run in declaration order, so this field must stay below
        /// propertyNames and severity; if it were moved above them, it would read null and
        /// ToDictionary would throw.
        /// </summary>
        public static readonly Dictionary<string, ValidationSeverity> PropertiesToValidate =
            propertyNames.ToDictionary(name => name, _ => severity);

        /// <summary>
        /// The optional service is passed straight to the base, and null is the default when
        /// callers supply none.
        /// </summary>
        public InstallerRule(IDrawingPropertiesService? drawingPropertiesService = null)
            : base(PropertiesToValidate, _rule, _description, drawingPropertiesService)
        {
        }

        public string RuleName => nameof(InstallerRule);
        public RuleCategory Category => RuleCategory.GeneralProject;
        public double Coefficient => 2.0;

        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // Scan project properties first
            ScanProjectProperties(context.Database);

            // Scan fields for property references
            ScanFieldsForPropertyReferences(context.Database, context.Transaction);

            // Generate validation results
            var results = GenerateResults();

            // RuleId and Description come from the base, which received _rule and _description in
            // the constructor.
            return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
        }
    }
}
