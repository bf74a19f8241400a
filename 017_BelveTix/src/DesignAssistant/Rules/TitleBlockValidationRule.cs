/*
 * Checks the drawing's title block in order: it must exist, it must open as a valid entity, and if
 * it is a table it must match the reference structure. Then six stamp properties are checked for
 * emptiness at Medium severity. Services come from the constructor arguments or else from the
 * service locator. ValidateAsync gathers everything into one list and returns early with a single
 * failure when the block is missing or unreadable. After the structure check it runs the base
 * class's property and field scans, passing the title block id, and appends GenerateResults. Any
 * exception is logged and becomes a High failure, so the method returns a result instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.DependencyInjection;

namespace BelveTix.DesignAssistant.Rules
{
    /// <summary>
    /// Правило валидации штампа основной надписи.
    /// Проверяет наличие штампа в чертеже, его тип и заполненность полей.
    /// </summary>
    public class TitleBlockValidationRule : PrecheckValidationRule, IValidationRule
    {
        /// <summary>
        /// The setter is internal, so code in the same assembly can replace the service after
        /// construction; the constructor assigns both services or throws.
        /// </summary>
        public ITitleBlockService TitleBlockService { get; internal set; } = default!;
        public IDrawingEntityService DrawingEntityService { get; internal set; } = default!;

        // Свойства, которые нужно проверить: имена и серьезность
        private static readonly string[] PropertiesToValidateNames = new[]
        {
            ProjectKnowledgeSchema.ProjectNameFullKey,
            ProjectKnowledgeSchema.ProjectNameShortKey,
            ProjectKnowledgeSchema.ExecutorNameShortKey,
            ProjectKnowledgeSchema.PageNumberKey,
            ProjectKnowledgeSchema.PageTotalKey,
            ProjectKnowledgeSchema.DocScaleKey
        };
        /// <summary>
        /// Medium applies only to the property emptiness checks; failures about the block itself
        /// use Severity, Medium or High.
        /// </summary>
        private static readonly ValidationSeverity DefaultSeverity = ValidationSeverity.Medium;

        public static readonly Dictionary<string, ValidationSeverity> PropertiesToValidate =
            PropertiesToValidateNames.ToDictionary(name => name, name => DefaultSeverity);

        /// <summary>
        /// Конструктор для внедрения зависимостей (для тестов)
        /// </summary>
        public TitleBlockValidationRule(
            ITitleBlockService? titleBlockService = null,
            IDrawingEntityService? drawingEntityService = null,
            IDrawingPropertiesService? drawingPropertiesService = null)
            : base(PropertiesToValidate, "TitleBlockValidation", "Стандартные требования к заполнению штампа", drawingPropertiesService)
        {
            // An explicit argument is used first, then the locator; if both give null,
            // ArgumentException is thrown, so a constructed rule never holds a null service.
            TitleBlockService = titleBlockService ??
                ServiceLocator.GetService<ITitleBlockService>() ??
                throw new ArgumentException("Не удалось получить ITitleBlockService");

            DrawingEntityService = drawingEntityService ??
                ServiceLocator.GetService<IDrawingEntityService>() ??
                throw new ArgumentException("Не удалось получить IDrawingEntityService");
        }

        /// <summary>
        /// Critical is used only for the two early-exit failures; a fingerprint mismatch uses
        /// Medium and a caught exception uses High.
        /// </summary>
        public ValidationSeverity Severity => ValidationSeverity.Critical;

        public string RuleName => nameof(TitleBlockValidationRule);

        public RuleCategory Category => RuleCategory.GeneralProject;

        public double Coefficient => 5.0;

        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // One list is shared by every branch, including the catch block, so an exception
            // thrown during the scans still returns the block result already added.
            var results = new List<ValidationResult>();

            try
            {
                var database = context.Database;
                var transaction = context.Transaction;

                // Проверяем наличие штампа
                var titleBlockInfo = TitleBlockService.GetDrawingTitleBlockInfo(database, transaction);

                // Without a title block nothing else can be checked, so one Critical failure is
                // returned and the property scan is skipped.
                if (titleBlockInfo == null)
                {
                    results.Add(ValidationResult.Fail(
                        RuleName,
                        Severity,
                        "В чертеже не найден штамп основной надписи"));

                    return ValidationRuleResult.Create(
                        RuleId,
                        RuleName,
                        Description,
                        Category,
                        Coefficient,
                        results);
                }

                // Получаем блок штампа
                var blockEntity = DrawingEntityService.GetBlockEntity(database, transaction, titleBlockInfo.TitleBlockHandle);
                // A handle that resolves to an entity that fails IsBlockEntityValid ends the check
                // the same way a missing block does.
                if (!DrawingEntityService.IsBlockEntityValid(blockEntity))
                {
                    results.Add(ValidationResult.Fail(
                        RuleName,
                        Severity,
                        "Не удалось открыть блок штампа для чтения"));

                    return ValidationRuleResult.Create(
                        RuleId,
                        RuleName,
                        Description,
                        Category,
                        Coefficient,
                        results);
                }

                // Если это таблица - проверяем по fingerprint
                if (blockEntity is Autodesk.AutoCAD.DatabaseServices.Table tableEntity)
                {
                    // Only a table-based stamp has a structure to compare; a plain block passes on
                    // presence alone in the else branch.
                    bool isFingerprintValid = TitleBlockService.ValidateTitleBlockFingerprint(titleBlockInfo, tableEntity);
                    if (!isFingerprintValid)
                    {
                        results.Add(ValidationResult.Fail(
                            RuleName,
                            ValidationSeverity.Medium,
                            "Структура штампа не совпадает с эталонной"));
                    }
                    else
                    {
                        // The details record which block definition passed and its InsertionDate
                        // in yyyy-MM-dd form.
                        results.Add(ValidationResult.Pass(
                            RuleName,
                            "Штамп проверен - структура корректна")
                            .WithDetail("BlockName", titleBlockInfo.BlockDefinitionName)
                            .WithDetail("TemplateDate", titleBlockInfo.InsertionDate.ToString("yyyy-MM-dd")));
                    }
                }
                else
                {
                    // No fingerprint check happens here, so any non-table block that opened as
                    // valid yields this Pass.
                    results.Add(ValidationResult.Pass(
                        RuleName,
                        "Штамп найден (блок)")
                        .WithDetail("BlockName", titleBlockInfo.BlockDefinitionName));
                }

                // ============================================================
                // ПРЕДВАРИТЕЛЬНОЕ СКАНИРОВАНИЕ ВСЕХ ПОЛЕЙ
                // ============================================================

                var titleBlockId = DrawingEntityService.GetObjectIdFromHandle(database, titleBlockInfo.TitleBlockHandle);

                ScanProjectProperties(context.Database);  // ← свойства проекта
                // Unlike ProjectNameAndAddressRule, the field scan here also receives
                // titleBlockId, and it runs only after the project property scan.
                ScanFieldsForPropertyReferences(database, context.Transaction, titleBlockId); // поля
                var propertyResults = GenerateResults();
                // Property results are appended after the block outcome, so the returned list
                // always starts with the block check result.
                results.AddRange(propertyResults);



                return ValidationRuleResult.Create(
                            RuleId,
                            RuleName,
                            Description,
                            Category,
                            Coefficient,
                            results);
            }
            catch (System.Exception ex)
            {
                // The exception is logged before the failure is added, and its message is copied
                // into the user-facing text.
                SytaRa.Logging.ErrorLogger.LogException(
                    ex,
                    "TitleBlockValidationRule.ValidateAsync");

                results.Add(ValidationResult.Fail(
                    RuleName,
                    ValidationSeverity.High,
                    $"Ошибка при проверке штампа: {ex.Message}"));

                // The method returns instead of rethrowing, so the caller receives a result
                // holding the High failure.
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
}
