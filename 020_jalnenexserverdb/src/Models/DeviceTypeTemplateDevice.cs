/*
 * Pairs one device with one template group through required Guid keys and two non-nullable
 * navigations.
 */
using System;

namespace jalnenex.serverdb.Models;

public class DeviceTypeTemplateDevice
{
    public Guid DeviceTypeTemplateDeviceId { get; set; }

    public Guid DeviceId { get; set; }

    public Guid DeviceTypeTemplateGroupId { get; set; }
    public virtual DeviceTable Device { get; set; } = null!;
    public virtual DeviceTypeTemplateGroup DeviceTypeTemplateGroup { get; set; } = null!;
}
