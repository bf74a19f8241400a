/*
 * Checks that the drawing carries scale information and that the entity it refers to still exists,
 * returning one rule result under PROJ_007. The scale and entity services come from the
 * constructor; a null argument falls back to the service locator. ValidateAsync reads the stored
 * scale info and fails early when the info or its text is missing. When an entity handle is
 * recorded, it checks that the entity exists and removes the stale scale info if it does not. A
 * fingerprint mismatch adds a Medium failure but still continues to the Pass entry, and any
 * exception becomes one High failure carrying the exception message.
 */
using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.AutocadDrawing.Models;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using SytaRa.Logging;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelveTix.DesignAssistant.Rules
{
    /// <summary>
    /// Validation rule for drawing scale compliance.
    /// Validates that the drawing has exactly one scale marking entity and the scaleText metadata exists.
    /// </summary>
    public class DrawingScaleValidationRule : IValidationRule
    {
        // ==================== Properties ====================
        private static readonly string _ruleId = "PROJ_007";
        public string RuleId => _ruleId;
        
        public string RuleName { get; } = "DrawingScaleCheck";
        /// <summary>
        /// With RuleName fixed at initialization, this reads "Validates that the drawing
        /// DrawingScaleCheck is defined".
        /// </summary>
        public string Description => $"Validates that the drawing {RuleName} is defined";
        public ValidationRuleType RuleType => ValidationRuleType.ProjectMetadata;
        public ValidationSeverity Severity => ValidationSeverity.High;
        public RuleCategory Category => RuleCategory.GeneralProject;
        public double Coefficient => 4.0;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly IDrawingScaleService drawingScaleService;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly IDrawingEntityService drawingEntityService;

        // ==================== Constructors ====================
        /// <summary>
        /// Initializes a new instance of the <see cref="DrawingScaleValidationRule"/> class.
        /// </summary>
        /// <param name="drawingScaleService">The drawing scale service.</param>
        /// <param name="drawingEntityService">The drawing entity service.</param>
        public DrawingScaleValidationRule(
            IDrawingScaleService drawingScaleService = null,
            IDrawingEntityService drawingEntityService = null)
        {
            // An explicitly passed service takes precedence; only a null argument is resolved
            // through the locator.
            this.drawingScaleService = drawingScaleService ?? ServiceLocator.GetRequiredService<IDrawingScaleService>();
            this.drawingEntityService = drawingEntityService ?? ServiceLocator.GetRequiredService<IDrawingEntityService>();
        }

        // ==================== Properties ====================
        public IDrawingScaleService DrawingScaleService => drawingScaleService;
        public IDrawingEntityService DrawingEntityService => drawingEntityService;

        // ==================== Methods ====================
        /// <summary>
        /// Validates the drawing scale.
        /// </summary>
        /// <param name="context">The validation context.</param>
        /// <returns>Validation rule result.</returns>
        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // Shared by the try and catch paths, and every return builds the rule result from this
            // list.
            var results = new List<ValidationResult>();
            
            try
            {
                var database = context.Database;
                var transaction = context.Transaction;
                
                // Load drawing scale using service
                var scaleInfo = DrawingScaleService.GetDrawingScale(database, transaction);
                
                // Validate: scaleInfo exists
                if (scaleInfo == null)
                {
                    // Missing scale info ends validation here with one High-severity failure and
                    // no further checks.
                    results.Add(ValidationResult.Fail(
                       RuleName,
                        Severity,
                        RuleMessages.DrawingScaleMissing));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // Validate: scaleText exists and is not empty
                if (string.IsNullOrWhiteSpace(scaleInfo.ScaleText))
                {
                    results.Add(ValidationResult.Fail(
                        RuleName,
                        Severity,
                        RuleMessages.DrawingScaleStringMissing));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // Validate: scale entity exists (if scale information is populated)
                if (!string.IsNullOrEmpty(scaleInfo.ScaleEntityHandle))
                {
                    // Check if entity still exists
                    var entityExists = DrawingScaleService.ValidateScaleEntityExists(scaleInfo, database, transaction);
                    
                    if (!entityExists)
                    {
                        // The stale record is logged and then removed through the current
                        // transaction before failing. The reported message matches the case where
                        // no scale info exists at all.
                        Log.Information("Drawing scale entity not found. Handle: {Handle}, ScaleText: {ScaleText}", 
                            scaleInfo.ScaleEntityHandle, scaleInfo.ScaleText);
                        
                        // Clean up scale information using service
                        DrawingScaleService.RemoveDrawingScale(database, transaction);
                        
                        results.Add(ValidationResult.Fail(
                            RuleName,
                            Severity,
                            RuleMessages.DrawingScaleMissing));
                        return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                    }
                    
                    // Additional validation: check if entity fingerprint matches (optional - can be used for integrity check)
                    var entityObjectId = DrawingEntityService.GetObjectIdFromHandle(database, scaleInfo.ScaleEntityHandle);
                    var scaleEntity = transaction.GetObject(entityObjectId, OpenMode.ForRead);
                    
                    // An object that is not an Entity skips the fingerprint check and goes
                    // straight to the Pass entry.
                    if (scaleEntity is Entity entity)
                    {
                        // Optional: Validate fingerprint to ensure entity hasn't been significantly modified
                        if (!string.IsNullOrEmpty(scaleInfo.EntityFingerprint) && 
                            !DrawingScaleService.ValidateScaleFingerprint(scaleInfo, entity))
                        {
                            results.Add(ValidationResult.Fail(
                                RuleName,
                                ValidationSeverity.Medium,
                                RuleMessages.ScalingEntityModified));
                        }
                    }
                }

                // Success: all validations passed
                Log.Debug("Drawing scale validation passed. Scale: {ScaleText}", scaleInfo.ScaleText);
                // The Pass entry is added even after a fingerprint failure, so the results can
                // hold both a Medium failure and this Pass entry.
                var passResult = ValidationResult.Pass(
                    RuleName,
                    $"Drawing scale: {scaleInfo.ScaleText}");
                
                // The annotation scale name is optional and is attached as a detail only when
                // present.
                if (!string.IsNullOrEmpty(scaleInfo.AnnotationScaleName))
                {
                    passResult.WithDetail("AnnotationScaleName", scaleInfo.AnnotationScaleName);
                }
                
                results.Add(passResult);
                
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }
            catch (Exception ex)
            {
                // Errors from any service call or from GetObject land here. The rule logs them and
                // still returns a result instead of rethrowing.
                ErrorLogger.LogException(ex,"DrawingScaleValidationRule.ValidateAsync", "BelveTix.DesignAssistant.Rules");
                results.Add(ValidationResult.Fail(
                    RuleName,
                    ValidationSeverity.High,
                    $"Validation error: {ex.Message}"));
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }
        }
    }
}
