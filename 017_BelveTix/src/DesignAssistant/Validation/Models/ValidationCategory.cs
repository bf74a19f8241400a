namespace BelveTix.DesignAssistant.Validation.Models;

/// <summary>
/// Severity of a validation rule finding, ordered most- to least-critical.
/// </summary>
public enum ValidationSeverity
{
    /// <summary>
    /// Declaration order carries the ranking. Critical is 0 and Suggestion is 4, so lower values
    /// are more severe. Inserting or reordering members shifts the values that comparisons and
    /// sorts depend on.
    /// </summary>
    Critical,
    High,
    Medium,
    Informational,
    Suggestion
}

/// <summary>
/// Flag-enumerated tags for rule *content* (what's being checked). Independent of the
/// UI *presentation* bucket — see <see cref="RuleCategory"/>.
/// </summary>
[Flags]
public enum ValidationRuleType
{
    /// <summary>Checks drawing properties (Project Name, Project ID, Teams Channel link).</summary>
    ProjectMetadata = 1,
    /// <summary>Checks circuit/device limits and quantity requirements.</summary>
    CalculationValidation = 2,
    /// <summary>Checks report-specific requirements (lump sum, voltage drop, etc.).</summary>
    Report = 4,
    /// <summary>Reserved for agent-driven validation rules.</summary>
    AiAgent = 8
}

/// <summary>
/// UI presentation bucket. One rule emits exactly one <see cref="ValidationRuleResult"/>
/// tagged with one of these — never a per-category duplicate.
/// </summary>
public enum RuleCategory
{
    /// <summary>
    /// Each result carries exactly one of these buckets. GeneralProject is 0, so an unassigned
    /// category defaults to it. Reordering changes that default and any stored numeric values.
    /// </summary>
    GeneralProject,
    CircuitAndDevice,
    Electrical,
    Report,
    /// <summary>
    /// AgentReview pairs with the AiAgent rule type, but the two enums are independent. A rule's
    /// type flags do not set its category.
    /// </summary>
    AgentReview
}

/// <summary>
/// Classifies the meaning of a <see cref="ValidationDetail"/> so the UI can decide
/// how to display it without reparsing the string.
/// </summary>
public enum ValidationDetailType
{
    /// <summary>E.g. "Status: Set in project properties" / "Set in drawing".</summary>
    Status,
    /// <summary>E.g. "Usage: Referenced in drawing".</summary>
    Usage,
    /// <summary>Drives drawing-pass-through navigation when an entity has been located.</summary>
    CanRefresh,
    /// <summary>E.g. "Report Type: Lump Sum". Vendor-agnostic — targets FireCAD's generic LumpSum report.</summary>
    ReportType,
    /// <summary>Downstream-consumable circuit id list (e.g. GUIDs).</summary>
    CircuitIds,
    /// <summary>Serialized query options used to build the downstream report worksheet.</summary>
    QueryOptionsJson,
    /// <summary>Panel selection list ("Panel tag - Panel model").</summary>
    PanelSelections,
    /// <summary>AutoCAD table object id handle string for drawing-pass-through table navigation.</summary>
    TableObjectIdHandle
}
