namespace BelveTix.Reports.Circuit.Models.BatteryCalc
{
    /// <summary>
    /// Policy for the battery-calc spare-capacity percentage.
    /// </summary>
    public static class BatterySpareCapacity
    {
        /// <summary>
        /// Zero or negative percentages turn spare capacity off.
        /// </summary>
        public static bool IsApplied(double sparePercent) => sparePercent > 0;

        /// <summary>1 + percent/100 when enabled, otherwise 1 (no-op).</summary>
        public static double Multiplier(double sparePercent) =>
            IsApplied(sparePercent) ? 1d + (sparePercent / 100d) : 1d;

        /// <summary>
        /// Decimal twin of Multiplier: 20 gives 1.2 and 0 gives 1.
        /// </summary>
        public static decimal DecimalMultiplier(double sparePercent) =>
            IsApplied(sparePercent) ? 1m + ((decimal)sparePercent / 100m) : 1m;
    }
}
