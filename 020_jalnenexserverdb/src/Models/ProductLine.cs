/*
 * Records a product line by name with a nullable int id and a Guid, collecting its device tables
 * in a list that starts empty.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.serverdb.Models;

public class ProductLine
{
    public int? ProductLineId { get; set; }

    public string ProductLineName { get; set; } = null!;

    public Guid ProductLineGuid { get; set; }

    public virtual ICollection<DeviceTable> DeviceTables { get; set; } = new List<DeviceTable>();
}
