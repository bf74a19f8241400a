/*
 * Link row joining one template to one device by their ids, with navigations to both.
 */
using System;

namespace jalnenex.serverdb.Models;

public class TemplateDevice
{
    public Guid TemplateDeviceId { get; set; }

    public Guid DeviceId { get; set; }

    public Guid TemplateId { get; set; }

    public virtual DeviceTable Device { get; set; } = null!;

    public virtual Template Template { get; set; } = null!;
}
