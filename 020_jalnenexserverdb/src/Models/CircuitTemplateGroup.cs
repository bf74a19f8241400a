/*
 * Names a group of circuit templates and collects both the templates in it and the
 * CircuitTemplateDevice rows that tie devices to it. SelectionGroup and PartsList are optional
 * strings.
 */
namespace jalnenex.serverdb.Models;

public class CircuitTemplateGroup
{
    private Guid _circuitTemplateGroupId;
    private string _templateName;
    private string _selectionGroup;
    private string _partsList;

    public Guid CircuitTemplateGroupId { get => _circuitTemplateGroupId; set => _circuitTemplateGroupId = value; }
    public string TemplateName { get => _templateName; set => _templateName = value; }
    public string? SelectionGroup { get => _selectionGroup; set => _selectionGroup = value; }
    public string? PartsList { get => _partsList; set => _partsList = value; }

    /// <summary>
    /// Both collections start empty rather than null, so callers can add to them or enumerate them
    /// without a null check.
    /// </summary>
    public virtual ICollection<CircuitTemplateDevice> CircuitTemplateDevices { get; set; } = new List<CircuitTemplateDevice>();
    public virtual ICollection<CircuitTemplate> CircuitTemplates { get; set; } = new List<CircuitTemplate>();
}
