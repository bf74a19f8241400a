/*
 * Checks a fixed set of named properties against two sources: the drawing's custom properties,
 * stored under keys prefixed with "Props.", and field references found in the whole drawing or in
 * one entity. The per-name outcome lives in PropertyStatusMap, which is built once from the
 * constructor's severity map. ScanProjectProperties fills the property side, and either
 * ScanFieldsForPropertyReferences overload fills the field side. GenerateResults must run after
 * the scans, because it skips names whose two statuses are both still NotScanned and picks a
 * result builder from which sides were scanned.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Rules.Abstractions;

public abstract class PrecheckValidationRule
{
    /// <summary>
    /// Each name gets a new PropertyState carrying its severity, with both statuses at NotScanned.
    /// When no service is passed, one is resolved through ServiceLocator, so the locator must be
    /// able to supply IDrawingPropertiesService at construction time.
    /// </summary>
    protected PrecheckValidationRule(Dictionary<string, ValidationSeverity> propertiesToValidate, string ruleId,
        string description, IDrawingPropertiesService? drawingPropertiesService = null)
    {
        RuleId = ruleId;
        Description = description;
        // ToDictionary builds a separate map, so later edits to propertiesToValidate do not change
        // which names this rule tracks.
        PropertyStatusMap = propertiesToValidate.ToDictionary(
            kvp => kvp.Key,
            kvp => new PropertyState(kvp.Value)
        );
        DrawingPropertiesService = drawingPropertiesService ?? ServiceLocator.GetRequiredService<IDrawingPropertiesService>();
    } 
    
    public ValidationRuleType RuleType => ValidationRuleType.ProjectMetadata;
    public string RuleId { get; set; }
    public string Description { get; set; }
    public virtual IDrawingPropertiesService DrawingPropertiesService { get; internal set; }
    internal Dictionary<string, PropertyState> PropertyStatusMap { get; }

    /// <summary>
    /// Each call overwrites the property side of every tracked name. For example, "Client" is
    /// looked up as "Props.Client": if the key is absent the status is Missing with a null value,
    /// if the value is blank it is Empty with the raw text kept, and otherwise it is Valid.
    /// </summary>
    protected internal virtual void ScanProjectProperties(Autodesk.AutoCAD.DatabaseServices.Database database)
    {
        var customProperties = DrawingPropertiesService.GetCustomProperties(database);

        foreach (var p in PropertyStatusMap.Keys)
        {
            if (!customProperties.TryGetValue("Props." + p, out var value))
            {
                PropertyStatusMap[p].PropertyStatus = PropertyValidationState.Missing;
                PropertyStatusMap[p].PropertyValue = null;
            }
            else
            {
                var check = value;
                // Whitespace-only text such as "   " counts as Empty, not Valid.
                if (string.IsNullOrWhiteSpace(check))
                {
                    PropertyStatusMap[p].PropertyStatus = PropertyValidationState.Empty;
                    PropertyStatusMap[p].PropertyValue = check;
                }
                else
                {
                    PropertyStatusMap[p].PropertyStatus = PropertyValidationState.Valid;
                    PropertyStatusMap[p].PropertyValue = check;
                }
            }
        }
    }

    protected internal virtual void ScanFieldsForPropertyReferences(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        // The scan is limited to the tracked names, and its result is applied through the same
        // mapping as the single-entity overload.
        var propertyFieldMap = DrawingPropertiesService.ScanDrawingForPropertyReferences(database, transaction, PropertyStatusMap.Keys);
        ApplyFieldScanResult(propertyFieldMap);
    }

    protected internal virtual void ScanFieldsForPropertyReferences(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
        Autodesk.AutoCAD.DatabaseServices.ObjectId entityId)
    {
        // Only fields on the given entity are searched, so a name referenced elsewhere in the
        // drawing is reported as Missing on the field side.
        var propertyFieldMap = DrawingPropertiesService.ScanEntityForFieldReferences(entityId, transaction, PropertyStatusMap.Keys);
        ApplyFieldScanResult(propertyFieldMap);
    }

    /// <summary>
    /// A name absent from the scan map becomes Missing. A name present with a null value becomes
    /// Empty, meaning it is referenced but has no text. Any other value becomes Valid. Extra keys
    /// in the scan map are ignored.
    /// </summary>
    private void ApplyFieldScanResult(Dictionary<string, string?> propertyFieldMap)
    {
        foreach (var p in PropertyStatusMap.Keys)
            if (propertyFieldMap.TryGetValue(p, out var value))
            {
                if (value == null)
                {
                    PropertyStatusMap[p].FieldStatus = PropertyValidationState.Empty;
                    PropertyStatusMap[p].FieldValue = null;
                }
                else
                {
                    PropertyStatusMap[p].FieldStatus = PropertyValidationState.Valid;
                    PropertyStatusMap[p].FieldValue = value;
                }
            }
            else
            {
                PropertyStatusMap[p].FieldStatus = PropertyValidationState.Missing;
                PropertyStatusMap[p].FieldValue = null;
            }
    }

    /// <summary>
    /// At most one result is produced per tracked name, in the map's enumeration order. If no scan
    /// has run, the list is empty.
    /// </summary>
    protected internal virtual List<ValidationResult> GenerateResults()
    {
        var results = new List<ValidationResult>();

        foreach (var property in PropertyStatusMap)
        {
            var propertyName = property.Key;
            var state = property.Value;

            var hasPropertyReference = state.PropertyStatus != PropertyValidationState.NotScanned;
            var hasFieldReference = state.FieldStatus != PropertyValidationState.NotScanned;

            if (!hasPropertyReference && !hasFieldReference)
                continue;

            ValidationResult result;
            // Both sides scanned uses the combined check. A single scanned side uses the matching
            // single-source check.
            if (hasPropertyReference && hasFieldReference)
                result = GeneratePropertyAndFieldResult(propertyName, state);
            else if (hasPropertyReference)
                result = GeneratePropertyOnlyResult(propertyName, state);
            else 
                result = GenerateFieldOnlyResult(propertyName, state);
            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// On the field side only Missing fails, and Empty passes. For example, a property that is
    /// blank (Empty) with a field holding "X" (Valid) gives isPropertyValid false and isFieldValid
    /// true, so GeneratePropertyInvalidWithActionResult is used.
    /// </summary>
    private ValidationResult GeneratePropertyAndFieldResult(string propertyName, PropertyState state)
    {
        var isPropertyValid = state.PropertyStatus == PropertyValidationState.Valid;
        var isFieldValid = state.FieldStatus == PropertyValidationState.Valid ||
                           state.FieldStatus == PropertyValidationState.Empty;

        if (isPropertyValid && isFieldValid)
            return GeneratePerfectResult(propertyName, state);
        if (isPropertyValid)
            return GeneratePropertyValidWithActionResult(propertyName, state);
        if (isFieldValid)
            return GeneratePropertyInvalidWithActionResult(propertyName, state);
        return GenerateBothInvalidResult(propertyName, state);
    }

    /// <summary>
    /// The field side was never scanned here, so the outcome rests on the property alone. Both
    /// Empty and Missing fail with the name's configured severity.
    /// </summary>
    private ValidationResult GeneratePropertyOnlyResult(string propertyName, PropertyState state)
    {
        var isPropertyValid = state.PropertyStatus == PropertyValidationState.Valid;
        var isFieldValid = isPropertyValid;
        if (isFieldValid)
            return ValidationResult.Pass(
                    propertyName,
                    $"{propertyName} is use: \"{state.PropertyValue}\"")
                .WithDetail(ValidationDetailType.Status, "Properly Associated");
        return ValidationResult.Fail(
                propertyName,
                state.Severity,
                $"{propertyName} does not exists as a property nor is use by a field.")
            .WithDetail(ValidationDetailType.Status, "No Custom Property or Field Reference");
    }

    /// <summary>
    /// This passes whenever some field references the name, even with no value. The message then
    /// shows either the quoted value or "null value".
    /// </summary>
    private ValidationResult GenerateFieldOnlyResult(string propertyName, PropertyState state)
    {
            var isFieldValid = state.FieldStatus == PropertyValidationState.Valid ||
                               state.FieldStatus == PropertyValidationState.Empty;
            if (isFieldValid)
            {
                var fieldUsage = state.FieldStatus == PropertyValidationState.Valid
                    ? $"\"{state.FieldValue}\""
                    : "null value";

                return ValidationResult.Pass(
                        propertyName,
                        $"{propertyName} does not exist but it is use by field as: {fieldUsage}")
                    .WithDetail(ValidationDetailType.Usage, "Field Use");
            }
            return ValidationResult.Fail(
                    propertyName,
                    state.Severity,
                    $"{propertyName} does not exists as a property and is not use by any field.")
                .WithDetail(ValidationDetailType.Usage, "No Field Use");
    }

    private ValidationResult GeneratePerfectResult(string propertyName, PropertyState state)
    {
        return ValidationResult.Pass(
                propertyName,
                $"{propertyName} is use: \"{state.PropertyValue}\"")
            .WithDetail(ValidationDetailType.Status, "Properly Associated")
            .WithDetail(ValidationDetailType.Usage, "Field Use");
    }

    /// <summary>
    /// The property holds a value, yet this is still a Fail at the name's severity because no field
    /// uses it.
    /// </summary>
    private ValidationResult GeneratePropertyValidWithActionResult(string propertyName, PropertyState state)
    {
        return ValidationResult.Fail(
                propertyName,
                state.Severity,
                $"{propertyName} is use: \"{state.PropertyValue}\"")
            .WithDetail(ValidationDetailType.Status, "Properly Associated")
            .WithDetail(ValidationDetailType.Usage, "No Field Use");
    }

    /// <summary>
    /// This is reached when a field uses the name but the property is Missing or blank.
    /// </summary>
    private ValidationResult GeneratePropertyInvalidWithActionResult(string propertyName, PropertyState state)
    {
        return ValidationResult.Fail(
                propertyName,
                state.Severity,
                $"{propertyName} does not exists as a property nor is use by a field.")
            .WithDetail(ValidationDetailType.Status, "No Custom Property or Field Reference")
            .WithDetail(ValidationDetailType.Usage, "No Associated Custom Property");
    }

    /// <summary>
    /// Both the property and the field side failed, so both the Status and the Usage detail report
    /// absence.
    /// </summary>
    private ValidationResult GenerateBothInvalidResult(string propertyName, PropertyState state)
    {
        return ValidationResult.Fail(
                propertyName,
                state.Severity,
                $"{propertyName} does not exists as a property nor is use by a field.")
            .WithDetail(ValidationDetailType.Status, "No Custom Property or Field Reference")
            .WithDetail(ValidationDetailType.Usage, "No Field Use");
    }
}
