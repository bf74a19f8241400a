using AlriMex.ReportEngine.Core;

namespace AlriMex.ReportEngine.Configuration;

/// <summary>
/// Column data source
/// </summary>
public enum ColumnSource
{
    // Core sources
    Cache,
    /// <summary>
    /// Sources other than Computed and Custom name where ResolveValue reads the value from.
    /// </summary>
    Entity,
    Device,
    Manufacturer,
    Category,
    ProductLine,
    BlockDefinition,
    AssemblyConfig,

    // Computed from other sources
    Computed,

    // User-defined
    Custom
}

/// <summary>
/// Aggregation type for computed columns
/// </summary>
public enum ComputationType
{
    /// <summary>
    /// Applied across all entries of one device group, not per entry.
    /// </summary>
    Count,
    Sum,
    Average,
    Min,
    Max
}
