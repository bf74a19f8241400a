/*
 * Names a circuit class by both an optional int id and a Guid, and lists the circuit templates and
 * projects that refer to it.
 */
namespace jalnenex.serverdb.Models;

public class CircuitClass
{
    private int? _classId;
    private string _className;
    private string _classDescription;
    private Guid _classGuid;

    /// <summary>
    /// CircuitTemplate carries matching int? ClassId and Guid? ClassGuid values, so either
    /// identifier may be used to reach a class. ClassId itself can be null.
    /// </summary>
    public int? ClassId { get => _classId; set => _classId = value; }
    public string ClassName { get => _className; set => _className = value; }
    public string? ClassDescription { get => _classDescription; set => _classDescription = value; }
    public Guid ClassGuid { get => _classGuid; set => _classGuid = value; }

    public virtual ICollection<CircuitTemplate> CircuitTemplates { get; set; } = new List<CircuitTemplate>();

    /// <summary>
    /// Projects linked to this class through the ProjectCircuitClassMap table.
    /// </summary>
    public virtual ICollection<ProjectInfo> ProjectCircuitClasses { get; set; } = new List<ProjectInfo>();
}
