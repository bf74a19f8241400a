namespace BelveTix.Data.Interfaces;

/// <summary>
///     Represents alarm current calculation for a card
/// </summary>
public class CardAlarmCurrentInfo
{
    public Guid DrawingId { get; set; }
    public string EntityHandle { get; set; } = string.Empty;
    public string CardName { get; set; } = string.Empty;
    public string? CardLabel { get; set; }
    public string? PanelName { get; set; }
    public string? NodeName { get; set; }
    public decimal MaxTotalAlarmCurrent { get; set; }
    public decimal? ThresholdPercentage { get; set; }
    /// <summary>
    /// The sum must be kept in step with Circuits by whoever fills the list; nothing here
    /// recomputes it.
    /// </summary>
    public decimal TotalAlarmCurrent { get; set; } // Sum of all circuit contributions
    public List<CircuitAlarmContribution> Circuits { get; set; } = new();

    /// <summary>
    ///     Calculates percentage used (0 if max is 0)
    /// </summary>
    public decimal PercentageUsed => MaxTotalAlarmCurrent > 0
        ? TotalAlarmCurrent / MaxTotalAlarmCurrent * 100
        : 0;

    /// <summary>
    ///     Whether total alarm current exceeds the threshold percentage
    /// </summary>
    public bool ExceedsThreshold =>
        ThresholdPercentage > 0 && PercentageUsed > ThresholdPercentage;

    /// <summary>
    ///     Whether total alarm current exceeds the maximum allowed
    /// </summary>
    public bool ExceedsLimit => TotalAlarmCurrent > MaxTotalAlarmCurrent;
}

/// <summary>
///     Represents a circuit's contribution to alarm current
/// </summary>
public class CircuitAlarmContribution
{
    public Guid CircuitId { get; set; }
    public string CircuitName { get; set; } = string.Empty;
    public decimal AlarmCurrent { get; set; }
}
