/*
 * Voltage type with optional integer id and name, a required Guid, and the device type templates
 * that use it.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.serverdb.Models;

public class VoltageType
{
    public int? VoltageTypeId { get; set; }

    public string? VoltageType1 { get; set; }

    public Guid VoltageTypeGuid { get; set; }

    public virtual ICollection<DeviceTypeTemplate> DeviceTypeTemplates { get; set; } = new List<DeviceTypeTemplate>();
}
