/*
 * Names a main circuit type and collects, in a list that starts empty, the device templates
 * assigned to it.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.serverdb.Models;

public class MainCircuitType
{
    public Guid MainCircuitTypeId { get; set; }

    public string MainCircuitTypeName { get; set; } = null!;
    public virtual ICollection<DeviceTypeTemplate> DeviceTypeTemplates { get; set; } = new List<DeviceTypeTemplate>();
}
