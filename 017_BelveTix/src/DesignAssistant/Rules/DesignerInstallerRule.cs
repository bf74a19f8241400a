/*
 * Runs the Designer and Installer property checks as one rule, PROJ_009, and merges their output.
 * Both sub-rules are built in the constructor from the same optional drawing properties service,
 * and the combined coefficient is the sum of theirs. ValidateAsync awaits each sub-rule in turn.
 * It then reads the property status maps they filled during that run to decide whether to add a
 * single summary Pass entry. Finally it appends all designer results followed by all installer
 * results.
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
    /// Combined rule for validating Designer and Installer project properties.
    /// Combines results from DesignerRule and InstallerRule.
    /// </summary>
    public class DesignerInstallerRule : IValidationRule
    {
        public string RuleId => "PROJ_009";
        public string RuleName { get; } = "DesignerInstaller";
        public string Description => "Validates Designer and Installer properties in the drawing";
        public ValidationRuleType RuleType => ValidationRuleType.ProjectMetadata;
        public RuleCategory Category => RuleCategory.GeneralProject;
        /// <summary>
        /// Computed on every read from the two sub-rules, so the total follows whatever
        /// coefficients they report.
        /// </summary>
        public double Coefficient => DesignerRule.Coefficient + InstallerRule.Coefficient;

        internal DesignerRule DesignerRule;
        internal InstallerRule InstallerRule;

        public DesignerInstallerRule(IDrawingPropertiesService drawingPropertiesService = null)
        {
            DesignerRule = new DesignerRule(drawingPropertiesService);
            InstallerRule = new InstallerRule(drawingPropertiesService);
        }

        /// <summary>
        /// The sub-rule fills this map during its own ValidateAsync, so reading it before that call
        /// gives no result for the current drawing.
        /// </summary>
        internal System.Collections.Generic.Dictionary<string, PropertyState> DesignerStatusMap => DesignerRule.PropertyStatusMap;
        
        internal System.Collections.Generic.Dictionary<string, PropertyState> InstallerStatusMap => InstallerRule.PropertyStatusMap;

        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {

            var combinedResult = ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient);

            // Run both rules
            var designerResult = await DesignerRule.ValidateAsync(context);
            var installerResult = await InstallerRule.ValidateAsync(context);
            // Must run after both awaits above, because the maps only reflect the scans done
            // inside each sub-rule's ValidateAsync.
            bool isInstallerPass = IsAllPass(this.InstallerStatusMap, InstallerRule.PropertiesToValidate.Keys.ToArray());
            bool isDesignerPass = IsAllPass(this.DesignerStatusMap, DesignerRule.PropertiesToValidate.Keys.ToArray());
            var hasPass = isDesignerPass && isInstallerPass;
            // Combine results from both rules
            if (hasPass)
            {
                // Added before the sub-rule entries, so the summary Pass appears first in the
                // combined list.
                combinedResult.AddResult(ValidationResult.Pass(RuleId, "All Designer/Installer properties defined"));
            }

            foreach (var result in designerResult.Results)
            {
                combinedResult.AddResult(result);
            }

            foreach (var result in installerResult.Results)
            {
                combinedResult.AddResult(result);
            }

            return combinedResult;
        }

        private bool IsAllPass(System.Collections.Generic.Dictionary<string, PropertyState> map, string[] keys)
        {
            // A key missing from the map counts as not valid. An empty key array returns true
            // because All is vacuously satisfied.
            return keys
                .All(k => map.TryGetValue(k, out var state) && state.PropertyStatus == PropertyValidationState.Valid);
        }
    }
}
