/*
 * Registers seven owner and occupant drawing property names, each at Medium severity, with the
 * PrecheckValidationRule base. ValidateAsync scans project properties, then scans fields for
 * references to them, and then builds results in that order, returning them under this rule's
 * name, GeneralProject category and coefficient 2.0.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Rules
{
    public class OwnerAndOccupantRule : PrecheckValidationRule, IValidationRule
    {
        private static readonly string _rule = nameof(OwnerAndOccupantRule);
        private static readonly string _description = $"{nameof(OwnerAndOccupantRule)} : Validates that owner and occupant information properties are defined";
        private static readonly ValidationSeverity severity = ValidationSeverity.Medium;
        /// <summary>
        /// The names are used as dictionary keys, so a repeated entry would make ToDictionary throw
        /// during static initialisation.
        /// </summary>
        private static readonly string[] propertyNames = new[] { "OWNERNATURALPERSONNAME", "OWNERCOMPANYNAME", "OWNERPHONENUMBER", "OCCUPANTCONTACTNAME", "OCCUPANTNATURALPERSONNAME", "OCCUPANTCOMPANYNAME", "OCCUPANTPHONENUMBER" };

        /// <summary>
        /// This must follow severity and propertyNames, since static fields initialise top to
        /// bottom; placed earlier, it would see null.
        /// </summary>
        public static readonly Dictionary<string, ValidationSeverity> PropertiesToValidate =
            propertyNames.ToDictionary(name => name, _ => severity);

        public OwnerAndOccupantRule(IDrawingPropertiesService? drawingPropertiesService = null) : base(PropertiesToValidate, _rule, _description, drawingPropertiesService)
        {
        }

        public string RuleName => nameof(OwnerAndOccupantRule);
        public RuleCategory Category => RuleCategory.GeneralProject;
        public double Coefficient => 2.0;

        /// <summary>
        /// Both scans use context.Database, and the field scan also needs context.Transaction, so
        /// the context must carry an open transaction.
        /// </summary>
        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // Scan project properties first
            ScanProjectProperties(context.Database);

            // Scan fields for property references
            ScanFieldsForPropertyReferences(context.Database, context.Transaction);

            // Generate validation results
            var results = GenerateResults();

            return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
        }
    }
}
