using System;

namespace jalnenex.workingdb;

/// <summary>
/// Row shape for a conduit size record. Every column but the key is nullable, so code reading Size,
/// InnerDiameterIn or DynTotalArea must handle null rather than assume a value is present.
/// </summary>
public class ConduitTable
{
    /// <summary> 
    /// key 
    /// [guid] [uniqueidentifier] NOT NULL 
    /// </summary> 
    public System.Guid ConduitId { get; set; }

    /// <summary> 
    /// [nvarchar](50) NULL] 
    /// </summary> 
    public string? Size { get; set; } = default!;

    /// <summary> 
    /// [decimal](18, 4) NULL] 
    /// </summary> 
    public decimal? InnerDiameterIn { get; set; } = default!;

    /// <summary> 
    /// [nvarchar](50) NULL] 
    /// </summary> 
    public string? Name { get; set; } = default!;

    /// <summary> 
    /// [nvarchar](250) NULL] 
    /// </summary> 
    public string? Description { get; set; } = default!;

    /// <summary> 
    /// [float] NULL] 
    /// </summary> 
    public double? DynTotalArea { get; set; } = default!;

    /// <summary>
    /// Conduit type the selection dialog sorts by; no column holds it.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string? ConduitType { get; set; }

    /// <summary>
    /// Capacity fraction the selection dialog sorts by; no column holds it.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public double? CapacityFraction { get; set; }

    /// <summary>The conduit's total area as a decimal (0 when unknown), the limit the fill selections compare against.</summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public decimal MaximumConductivity => (decimal)(DynTotalArea ?? 0);

}
