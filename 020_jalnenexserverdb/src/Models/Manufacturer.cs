/*
 * Records a manufacturer by name with both a nullable int id and a Guid, and collects its cables
 * and device tables in lists that start empty.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.serverdb.Models;

public class Manufacturer
{
    public int? ManufacturerId { get; set; }

    public string ManufacturerName { get; set; } = null!;

    public Guid ManufacturerGuid { get; set; }

    public virtual ICollection<Cable> Cables { get; set; } = new List<Cable>();

    public virtual ICollection<DeviceTable> DeviceTables { get; set; } = new List<DeviceTable>();
}
