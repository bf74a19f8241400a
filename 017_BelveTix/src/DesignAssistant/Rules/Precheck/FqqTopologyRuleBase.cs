/*
 * Runs an FQQ topology check as one validation rule. ValidateAsync loads the channel map for the
 * context's working model, passes it with an empty findings list to the subclass's Check, and
 * wraps the outcome in a single ValidationRuleResult. Subclasses supply only their identity
 * strings and Check. Type, category and a default coefficient of 3.0 are fixed here. Any exception
 * from loading or checking is logged and reported as one Critical failure, so it does not reach
 * the caller.
 */
using SytaRa.Logging;
using BelveTix.Data.Repositories;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Topology;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelveTix.DesignAssistant.Rules.Precheck
{
    /// <summary>
    /// Shared base for rules that walk each channel's FQQ topology tree.
    /// Loads channel topologies via IChannelTopologyRepository, then calls Check.
    /// </summary>
    public abstract class FqqTopologyRuleBase : IValidationRule
    {
        /// <summary>
        /// The constructor fills this field in a fixed order, and the last step creates a new
        /// instance, so it is never null afterwards.
        /// </summary>
        private readonly IChannelTopologyRepository _repository;

        public abstract string RuleId { get; }
        public abstract string RuleName { get; }
        public abstract string Description { get; }

        public ValidationRuleType RuleType { get; } = ValidationRuleType.CalculationValidation;
        public RuleCategory Category { get; } = RuleCategory.Electrical;
        /// <summary>
        /// Virtual so a subclass can change the weight passed to ValidationRuleResult.Create
        /// without changing the rest of the pipeline.
        /// </summary>
        public virtual double Coefficient => 3.0;

        /// <summary>Append findings; return the count of channels that were evaluated.</summary>
        protected abstract int Check(
            System.Collections.Generic.IReadOnlyDictionary<Guid, ChannelTopology> channels,
            System.Collections.Generic.List<ValidationResult> findings);

        protected FqqTopologyRuleBase(IChannelTopologyRepository repository)
        {
            // The fallback order is the explicit argument, then the service locator, then a
            // default ChannelTopologyRepository.
            _repository = repository
                ?? ServiceLocator.GetService<IChannelTopologyRepository>()
                ?? new ChannelTopologyRepository();
        }

        public Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            var results = new List<ValidationResult>();

            try
            {
                var channels = _repository.GetChannels(context.WorkingDbModel);
                var findings = new List<ValidationResult>();
                int checkedCount = Check(channels, findings);

                // Findings and the pass message never appear together. With no findings and a
                // count of 4, the single pass reads "RuleName: 4 channels passed". With a count of
                // 0 it reads "RuleName: no channels evaluated".
                if (findings.Count > 0)
                    results.AddRange(findings);
                else
                    results.Add(ValidationResult.Pass(RuleId,
                        checkedCount != 0 ? $"{RuleName}: {checkedCount} channels passed" : RuleName + ": no channels evaluated"));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, "FQQ 规则执行失败: " + RuleId, "Validation", "FqqTopologyRuleBase", 47);
                // The failure carries the exception type name as a detail, so a failing rule still
                // produces a result entry rather than an empty list.
                results.Add(ValidationResult.Fail(RuleId, ValidationSeverity.Critical,
                    "规则执行失败: " + RuleName + ": " + ex.Message,
                    details: null).WithDetail("ExceptionType", ex.GetType().Name));
            }

            // All work is synchronous, so an already completed task is returned.
            return Task.FromResult(ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results));
        }
    }
}
