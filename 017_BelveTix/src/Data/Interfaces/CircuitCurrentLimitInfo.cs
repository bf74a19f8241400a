namespace BelveTix.Data.Interfaces;

public class CircuitCurrentLimitInfo
{
    public Guid CircuitId { get; set; }
    public string CircuitName { get; set; } = string.Empty;
    public string? PanelName { get; set; }
    /// <summary>
    /// The same MaxCurrent caps both standby and alarm current.
    /// </summary>
    public decimal MaxCurrent { get; set; }
    public decimal? ThresholdPercentage { get; set; }
    public decimal StandbyCurrent { get; set; }
    public decimal AlarmCurrent { get; set; }

    /// <summary>
    ///     Calculates the percentage of standby current used (0 if max is 0)
    /// </summary>
    public decimal StandbyPercentageUsed => MaxCurrent > 0
        ? StandbyCurrent / MaxCurrent * 100
        : 0;

    /// <summary>
    ///     Calculates the percentage of alarm current used (0 if max is 0)
    /// </summary>
    public decimal AlarmPercentageUsed => MaxCurrent > 0
        ? AlarmCurrent / MaxCurrent * 100
        : 0;

    /// <summary>
    ///     Whether standby current exceeds the threshold percentage
    /// </summary>
    public bool StandbyExceedsThreshold =>
        ThresholdPercentage > 0 && StandbyPercentageUsed > ThresholdPercentage * 100;

    /// <summary>
    ///     Whether standby current exceeds the maximum allowed
    /// </summary>
    public bool StandbyExceedsLimit => StandbyCurrent > MaxCurrent;

    /// <summary>
    ///     Whether alarm current exceeds the threshold percentage
    /// </summary>
    public bool AlarmExceedsThreshold =>
        ThresholdPercentage > 0 && AlarmPercentageUsed > ThresholdPercentage * 100;

    /// <summary>
    ///     Whether alarm current exceeds the maximum allowed
    /// </summary>
    public bool AlarmExceedsLimit => AlarmCurrent > MaxCurrent;
}
