namespace BelveTix.Reports.Device.Models;

/// <summary>
/// Column names that the device report repository treats apart from the configured columns.
/// </summary>
internal static class DeviceReportColumnNames
{
    /// <summary>Columns whose name starts with this hold counts and are left out of row grouping.</summary>
    public const string QuantityColumnPrefix = "Qty";
    public const string ForConstructionCount = "For Construction Count";
    /// <summary>Written on every row so the rows sort by their category first.</summary>
    public const string CategoryReportOrder = "categoryreportorder";
    /// <summary>Joins a row's column values into its grouping key.</summary>
    public const string EntityValueSeparator = "|";
}

/// <summary>
/// Forms of a column's query name that the device report repository resolves: the prefix names the
/// source of the value, and what follows it names the property read there.
/// </summary>
internal static class DeviceReportQueryColumns
{
    /// <summary>A query name holding this counts the entities of the row's group.</summary>
    public const string Quantity = "COUNT(*)";
    public const string CrossfeedId = "et.CrossfeedId";
    /// <summary>The device's generated label data.</summary>
    public const string QuantityPrefix = "lbl.";
    public const string DeviceTablePrefix = "dt.";
    public const string CategoryPrefix = "c.";
    public const string ManufacturerPrefix = "m.";
    public const string ProductLinePrefix = "pl.";
    public const string BlockDefinitionPrefix = "block.";
    public const string EntityPrefix = "et.";
}
