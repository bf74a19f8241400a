namespace zalrora.Helpers
{
    public static partial class CircuitTypeColorHelper
    {
        /// <summary>
        /// A limit-type token names a device type unless it is one of the categories, which carry
        /// no color of their own (as in GetAci).
        /// </summary>
        private static bool IsTypePatternToken(string token) =>
            !CategoryRegexes.Any(r => r.IsMatch(token.ToUpperInvariant().Trim()));
    }
}
