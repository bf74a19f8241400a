using System;
using System.Collections.Generic;
using System.Globalization;

namespace zalrora.Helpers.CircuitLines;

/// <summary>
/// Parses the comma/semicolon list of preferred connection directions given in degrees
/// (for example "0, 90, 180, 270") into angles in radians.
/// </summary>
public sealed partial class DirectionSet
{
    /// <summary>
    /// Tokens that fail to parse are skipped silently, so "0, abc, 90" yields two angles; empty or
    /// whitespace input yields none.
    /// </summary>
    private static IEnumerable<double> Degrees(string directionsText)
    {
        if (string.IsNullOrWhiteSpace(directionsText))
        {
            yield break;
        }
        string[] tokens = directionsText.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string token in tokens)
        {
            if (double.TryParse(token.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double deg))
            {
                // Degrees to radians, e.g. 90 becomes about 1.5708 and 180 becomes pi.
                yield return deg * Math.PI / 180.0;
            }
        }
    }
}
