namespace zalrora.Runtime;

/// <summary>
/// The project's unit setting as the options table stores it (Options.Units). Codes 4 and up are
/// the metric ones, as the cable-resistance conversion reads them.
/// </summary>
public enum CircuitUnits
{
    Imperial,
    Customary,
    Custom,
    CustomaryCustom,
    Metric,
    MetricCustom,
    ImperialCustom
}

/// <summary>
/// The unit setting collapsed to the two systems the summaries print: 0 is metric (metres), 1 is
/// imperial (feet).
/// </summary>
public enum CircuitUnits2
{
    Metric,
    Imperial
}
