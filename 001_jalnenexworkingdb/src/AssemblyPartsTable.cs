/*
 * Names one sub-part of an assembly device, with navigations to both devices; unlike
 * AssemblyConfiguration it has no drawing or entity.
 */
namespace jalnenex.workingdb;

public class AssemblyPartsTable
{
    public System.Guid AssemblyPartsTableId { get; set; }

    public System.Guid AssemblyDeviceId { get; set; }

    public System.Guid SubPartDeviceId { get; set; }

    public string NodeName { get; set; }

    public virtual DeviceTable DeviceTable_AssemblyDeviceId { get; set; }

    public virtual DeviceTable DeviceTable_SubPartDeviceId { get; set; }
}
