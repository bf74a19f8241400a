/*
 * Checks that five project properties (full and short project name, document index, executor and
 * organization) are filled in, each at High severity. The constructor hands the
 * property-to-severity map to the PrecheckValidationRule base. ValidateAsync then runs the base
 * scans of the project properties and of model fields referring to them. It wraps whatever
 * GenerateResults returns into one ValidationRuleResult carrying this rule's id, name,
 * description, category and coefficient.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.DependencyInjection;

namespace BelveTix.DesignAssistant.Rules
{
    /// <summary>
    /// Правило валидации: проверка на пустоту свойств проекта.
    /// Сканирует свойства проекта и поля в модели, ссылающиеся на них, и проверяет их значения на пустоту.
    /// </summary>
    public class ProjectNameAndAddressRule : PrecheckValidationRule, IValidationRule
    {
        public string RuleName => nameof(ProjectNameAndAddressRule);

        public RuleCategory Category => RuleCategory.GeneralProject;

        /// <summary>
        /// Weight of this rule's result is 6.0, against 5.0 for the title block rule.
        /// </summary>
        public double Coefficient => 6.0;

        // Свойства, которые нужно проверить: имена и серьезность
        private static readonly string[] PropertiesToValidateNames = new[]
        {
            ProjectKnowledgeSchema.ProjectNameFullKey,
            ProjectKnowledgeSchema.ProjectNameShortKey,
            ProjectKnowledgeSchema.DocumentIndexKey,
            ProjectKnowledgeSchema.ExecutorKey,
            ProjectKnowledgeSchema.OrganizationKey
        };
        private static readonly ValidationSeverity DefaultSeverity = ValidationSeverity.High;

        /// <summary>
        /// Every listed key maps to DefaultSeverity; ToDictionary throws during type initialization
        /// if the name array ever holds the same key twice.
        /// </summary>
        public static readonly Dictionary<string, ValidationSeverity> PropertiesToValidate =
            PropertiesToValidateNames.ToDictionary(name => name, name => DefaultSeverity);

        /// <summary>
        /// The base receives the severity map, an id string with the same text as RuleName, and a
        /// description; a null service is passed on as is.
        /// </summary>
        public ProjectNameAndAddressRule(IDrawingPropertiesService? drawingPropertiesService = null)
            : base(PropertiesToValidate, "ProjectNameAndAddressRule", "Стандартные требования к заполнению штампа", drawingPropertiesService)
        {
        }

        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // Предварительное сканирование свойств проекта
            ScanProjectProperties(context.Database);
            // Предварительное сканирование всех полей в модели
            ScanFieldsForPropertyReferences(context.Database, context.Transaction);
            
            // The property scan comes first and the field scan covers the whole database, with no
            // title block id. GenerateResults takes no arguments, so it reports from what the two
            // scans left on this instance.
            var results = GenerateResults();

            return ValidationRuleResult.Create(
                RuleId,
                RuleName,
                Description,
                Category,
                Coefficient,
                results);
        }
    }
}
