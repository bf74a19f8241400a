/*
 * Holds one category: a Guid, a required name, an optional numeric id and report order, and four
 * DeviceTable lists that start empty rather than null.
 */
using System;
using System.Collections.Generic;
using jalnenex.workingdb;

namespace jalnenex.workingdb;

public class Category
{
    public Guid CategoryGuid { get; set; }

    /// <summary>
    /// null! only silences the nullable warning, so callers must assign a name before reading it.
    /// </summary>
    public string CategoryName { get; set; } = null!;

    public int? CategoryId { get; set; }

    public int? CategoryReportOrder { get; set; }

    public virtual IList<DeviceTable> DeviceTables_CategoryGuid { get; set; } = new List<DeviceTable>();

    public virtual IList<DeviceTable> DeviceTables_SubCategory1Guid { get; set; } = new List<DeviceTable>();

    public virtual IList<DeviceTable> DeviceTables_SubCategory2Guid { get; set; } = new List<DeviceTable>();

    public virtual IList<DeviceTable> DeviceTables_SubCategory3Guid { get; set; } = new List<DeviceTable>();
}
