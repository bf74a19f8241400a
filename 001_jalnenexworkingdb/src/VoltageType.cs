/*
 * Voltage type entity keyed by VoltageTypeGuid, with VoltageType1 holding the name the incoming
 * circuit lookup maps by that Guid. Both navigation lists start empty.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb;

public class VoltageType
{
    public Guid VoltageTypeGuid { get; set; }

    public int? VoltageTypeId { get; set; }

    public string? VoltageType1 { get; set; }

    public virtual IList<DeviceType> DeviceTypes { get; set; } = new List<DeviceType>();
    public virtual IList<DeviceTypeTemplate> DeviceTypeTemplates { get; set; } = new List<DeviceTypeTemplate>();
}
