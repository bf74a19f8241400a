/*
 * Joins a device to a circuit template group. Each row holds its own Guid key plus DeviceId and
 * CircuitTemplateGroupId, and both navigations are required, staying null! until assigned or
 * loaded.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.serverdb.Models;

public class CircuitTemplateDevice
{
    private Guid _circuitTemplateDeviceId;
    private Guid _deviceId;
    private Guid _circuitTemplateGroupId;

    public Guid CircuitTemplateDeviceId { get => _circuitTemplateDeviceId; set => _circuitTemplateDeviceId = value; }
    public Guid DeviceId { get => _deviceId; set => _deviceId = value; }
    public Guid CircuitTemplateGroupId { get => _circuitTemplateGroupId; set => _circuitTemplateGroupId = value; }

    public virtual CircuitTemplateGroup CircuitTemplateGroup { get; set; } = null!;
    public virtual DeviceTable Device { get; set; } = null!;
}
