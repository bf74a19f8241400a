/*
 * Read model of one circuit keyed by CircuitId, holding its origin, start voltage, counts, parent
 * circuit references and aggregated totals. Two values are derived on each read from the start
 * voltage and total voltage drop, and both are null when the start voltage is null or zero.
 * DynTotalDbLoss is 20·log10((start − drop) / start). A start of 24 with a drop of 2.4 gives
 * 20·log10(0.9), about −0.92. A drop equal to the start gives negative infinity, and a larger drop
 * gives NaN.
 */
namespace jalnenex.workingdb;

/// <summary>
/// Represents circuit data ready for cache consumption.
/// All enrichment (resolved names, overrides, dyn values) already applied.
/// </summary>
public class VwCircuitData
{
    #region Primary Key
    public Guid CircuitId { get; set; }

    #endregion Primary Key

    #region Circuit Hierarchy

    #endregion Circuit Hierarchy
    public Guid? DynOriginDrawingId { get; set; }

    #region Circuit Configuration
    public string? DynOriginEntityHandle { get; set; }

    #endregion Circuit Configuration
    public decimal? DynStartVoltage { get; set; }

    public int? DynConnectionCount { get; set; }

    public int? DynAddressCount { get; set; }

    #region Dynamic Values (Calculated during processing)

    // Parent references for calculations
    public Guid? DynParentVoltageCircuitId { get; set; }

    public Guid? DynParentCurrentCircuitId { get; set; }

    public Guid? DynParentWattsCircuitId { get; set; }

    public Guid? DynParentLengthCircuitId { get; set; }

    // Aggregated totals
    public decimal? DynTotalStandbyCurrent { get; set; }

    public decimal? DynTotalRequiredCurrent { get; set; }

    public decimal? DynTotalWatts { get; set; }

    public decimal? DynTotalLength { get; set; }

    public decimal? DynTotalResistance { get; set; }

    public decimal? DynTotalVoltageDrop { get; set; }

    /// <summary>
    /// Returns the drop as a fraction of the start voltage, not times 100: a drop of 2.4 over a
    /// start of 24 gives 0.1, and a missing drop counts as 0.
    /// </summary>
    public double? dyn_TotalVoltageDropPercent => DynStartVoltage is null or 0m ? null : (double)(DynTotalVoltageDrop.GetValueOrDefault() / DynStartVoltage.Value);

    #endregion Dynamic Values (Calculated during processing)

    #region Computed Properties

    /// <summary>
    /// Total decibel loss calculated from start and end voltages.
    /// </summary>
    public double? DynTotalDbLoss => DynStartVoltage is null or 0m ? null : 20 * Math.Log10((double)((DynStartVoltage.Value - DynTotalVoltageDrop.GetValueOrDefault()) / DynStartVoltage.Value));

    #endregion Computed Properties
}
