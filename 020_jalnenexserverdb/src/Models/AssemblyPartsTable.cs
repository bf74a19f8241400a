/*
 * Links two DeviceTable rows as an assembly and one of its sub-parts, under its own Guid key. Both
 * navigations are required and stay null! until they are assigned or loaded.
 */
namespace jalnenex.serverdb.Models;

public class AssemblyPartsTable
{
    private Guid _assemblyPartsTableId;
    private Guid _assemblyDeviceId;
    private Guid _subPartDeviceId;
    private string _nodeName;

    public Guid AssemblyPartsTableId { get => _assemblyPartsTableId; set => _assemblyPartsTableId = value; }
    public Guid AssemblyDeviceId { get => _assemblyDeviceId; set => _assemblyDeviceId = value; }
    public Guid SubPartDeviceId { get => _subPartDeviceId; set => _subPartDeviceId = value; }
    public string NodeName { get => _nodeName; set => _nodeName = value; }

    public virtual DeviceTable AssemblyDevice { get; set; } = null!;
    public virtual DeviceTable SubPartDevice { get; set; } = null!;
}
