namespace BelveTix.Reports.Circuit.Models.BatteryCalc;

/// <summary>
/// Spare-capacity multiplier: <c>1 + percent / 100</c> when <c>percent &gt; 0</c>, otherwise 1.
/// </summary>
public static class BatterySpareCapacity
{
    public static bool IsApplied(double sparePercent) => sparePercent > 0;

    /// <summary>
    /// E.g. 20 gives 1.2; 0 or a negative percent gives 1.0, never a reduction.
    /// </summary>
    public static double Multiplier(double sparePercent) =>
        IsApplied(sparePercent) ? 1.0 + sparePercent / 100.0 : 1.0;

    /// <summary>
    /// Decimal version of Multiplier; the double is cast before dividing so the math stays in
    /// decimal.
    /// </summary>
    public static decimal DecimalMultiplier(double sparePercent) =>
        IsApplied(sparePercent) ? 1.0m + (decimal)sparePercent / 100.0m : 1.0m;
}
