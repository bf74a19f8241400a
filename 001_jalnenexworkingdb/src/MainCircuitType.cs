/*
 * Entity naming a main circuit type and holding the device type templates that refer to it,
 * starting empty.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace jalnenex.workingdb;

public class MainCircuitType
{

    public Guid MainCircuitTypeId { get; set; }

    public string MainCircuitTypeName { get; set; }

    public virtual IList<DeviceTypeTemplate> DeviceTypeTemplates { get; set; } = new List<DeviceTypeTemplate>();
}
