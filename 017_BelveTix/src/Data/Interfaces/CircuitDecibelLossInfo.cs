namespace BelveTix.Data.Interfaces;

/// <summary>
///     Represents decibel loss calculation for a circuit
/// </summary>
public class CircuitDecibelLossInfo
{
    public Guid CircuitId { get; set; }
    public string CircuitName { get; set; } = string.Empty;
    public string? PanelName { get; set; }
    public decimal MaxDecibelLoss { get; set; }
    /// <summary>
    /// Null means no loss has been calculated yet. In that case both the percentage and the limit
    /// check yield nothing, rather than treating the loss as zero.
    /// </summary>
    public decimal? CalculatedDecibelLoss { get; set; }
    public bool IsPointToPoint { get; set; }
    public decimal? StartVoltage { get; set; }
    public decimal? MinVoltage { get; set; }
    /// <summary>
    /// Loops are reported apart from plain circuits; the repository reads no loop flag, so this
    /// stays false unless a caller sets it.
    /// </summary>
    public bool IsLoop { get; set; }

    /// <summary>
    ///     Calculates the percentage of maximum decibel loss used
    /// </summary>
    public decimal? DecibelLossPercent => MaxDecibelLoss > 0 && CalculatedDecibelLoss.HasValue
        ? CalculatedDecibelLoss.Value / MaxDecibelLoss * 100
        : null;

    /// <summary>
    ///     Whether the calculated decibel loss exceeds the maximum
    /// </summary>
    public bool ExceedsLimit =>
        CalculatedDecibelLoss.HasValue && CalculatedDecibelLoss.Value > MaxDecibelLoss;

    /// <summary>
    ///     Gets a display string showing the calculation method
    /// </summary>
    public string CalculationMethodDisplay => IsPointToPoint ? "Point to Point" : "Continuous";
}
