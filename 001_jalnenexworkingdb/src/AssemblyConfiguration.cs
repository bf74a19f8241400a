/*
 * Entity row tying an assembly device to one sub-part device placed at a drawing entity, with
 * navigations to both devices, that entity, and its circuits and device types.
 */
namespace jalnenex.workingdb;

public class AssemblyConfiguration
{
    /// <summary>
    /// Starts both collections empty so new instances can be added to without null checks.
    /// </summary>
    public AssemblyConfiguration()
    {
        Circuits = new List<Circuit>();
        DeviceTypes = new List<DeviceType>();
    }

    public System.Guid AssemblyConfigurationId { get; set; }

    public System.Guid AssemblyDeviceId { get; set; }

    public System.Guid SubPartDeviceId { get; set; }

    public System.Guid DrawingId { get; set; }

    public string EntityHandle { get; set; }

    public string NodeName { get; set; }

    public virtual DeviceTable DeviceTable_SubPartDeviceId { get; set; }

    public virtual EntitiesTable EntitiesTable { get; set; }

    public virtual DeviceTable DeviceTable_AssemblyDeviceId { get; set; }

    public virtual System.Collections.Generic.IList<Circuit> Circuits { get; set; }

    public virtual System.Collections.Generic.IList<DeviceType> DeviceTypes { get; set; }
}
