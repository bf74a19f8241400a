using System.Linq;

namespace AlriMex.EntityCache.CircuitCalculations
{
    /// <summary>
    /// Utility class for cable resistance conversions.
    /// </summary>
    public static class CableResistance
    {
        /// <summary>
        /// Conversion factor from meters to feet.
        /// </summary>
        public const decimal FeetPerMeter = 3.28084m;

        /// <summary>
        /// Converts a resistance value given per thousand length units to a per-unit resistance.
        /// </summary>
        /// <param name="resistanceMft">Resistance in ohms per thousand length units.</param>
        /// <param name="units">
        /// Unit code; codes 4 to 6 apply the feet-per-meter factor, any other value (or none) does not.
        /// </param>
        /// <returns>
        /// The resistance divided by 1000, additionally multiplied by 3.28084 for unit codes 4 to 6.
        /// </returns>
        public static decimal PerUnit(decimal resistanceMft, int? units)
        {
            // Dividing before multiplying keeps the order of decimal rounding fixed; for example
            // 10 ohms with code 5 gives 10 / 1000 * 3.28084 = 0.0328084, and with code 1 or null
            // it gives 0.01.
            return units is >= 4 and <= 6
                ? resistanceMft / 1000 * FeetPerMeter
                : resistanceMft / 1000;
        }
    }
}
