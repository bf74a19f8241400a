/*
 * Entity for a manufacturer, keyed by ManufacturerGuid with an optional integer ManufacturerId,
 * that lists its cables and device tables; both lists start empty.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace jalnenex.workingdb;

public class Manufacturer
{
    public Guid ManufacturerGuid { get; set; }

    public int? ManufacturerId { get; set; }

    public string ManufacturerName { get; set; }

    public virtual IList<Cable> Cables { get; set; } = new List<Cable>();

    public virtual IList<DeviceTable> DeviceTables { get; set; } = new List<DeviceTable>();
}
