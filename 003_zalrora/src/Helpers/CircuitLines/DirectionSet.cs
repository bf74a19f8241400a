using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace zalrora.Helpers.CircuitLines;

/// <summary>
/// Every unit direction a committed circuit leg may occupy.
/// </summary>
public sealed partial class DirectionSet
{
    private readonly IReadOnlyList<P> _directions;
    private readonly IReadOnlyList<double> _families;
    private readonly bool _anyAngle;
    private readonly bool _orthogonal;
    private readonly bool _octilinear;

    private DirectionSet(bool anyAngle, IEnumerable<double> radians)
    {
        _anyAngle = anyAngle;
        var normalized = new List<double>();
        foreach (var a in radians)
        {
            // A direction is a line not an arrow, so a opposite a is the same
            // direction expressed backwards. Fold into a half-turn, clamping so a
            // double just short of pi cannot strand its own reverse in a second slot.
            var t = a % Math.PI;
            if (t < 0) t += Math.PI;
            // The clamp sends a value within 1e-9 below pi to 0, the family it belongs to.
            if (Math.PI - t < 1e-9) t = 0;
            // Near-duplicates within 1e-9 are dropped, keeping the first seen.
            if (!normalized.Any(x => Math.Abs(x - t) < 1e-9)) normalized.Add(t);
        }
        normalized.Sort();
        _families = normalized;

        // Both directions of every family.
        var pairs = new List<(double A, P D)>();
        foreach (var a in normalized)
        {
            pairs.Add((a, new P(Math.Cos(a), Math.Sin(a))));
            // Each family gives two opposite unit vectors; sorting by angle orders them
            // counterclockwise from 0, e.g. orthogonal gives 0, pi/2, pi, 3pi/2.
            pairs.Add((a + Math.PI, new P(Math.Cos(a + Math.PI), Math.Sin(a + Math.PI))));
        }
        _directions = pairs.OrderBy(p => p.A).Select(p => p.D).ToList();

        // Recognised only for exactly these families; a polar set with extra angles is neither
        // orthogonal nor octilinear.
        _orthogonal = !anyAngle && normalized.Count == 2
            && Near(normalized[0], 0) && Near(normalized[1], Math.PI / 2);
        _octilinear = !anyAngle && normalized.Count == 4
            && Near(normalized[0], 0) && Near(normalized[1], Math.PI / 4)
            && Near(normalized[2], Math.PI / 2) && Near(normalized[3], 3 * Math.PI / 4);
    }

    private static bool Near(double a, double b) => Math.Abs(a - b) < 1e-6;

    public static DirectionSet Orthogonal { get; } = new(false, new[] { 0.0, Math.PI / 2 });
    /// <summary>
    /// No families and no directions; any-angle routing is signalled only by AnyAngle.
    /// </summary>
    public static DirectionSet Direct { get; } = new(true, Array.Empty<double>());

    public IReadOnlyList<P> Directions => _directions;
    public IReadOnlyList<double> Families => _families;
    public bool AnyAngle => _anyAngle;
    public bool IsOrthogonal => _orthogonal;
    public bool IsOctilinear => _octilinear;

    /// <summary>A polar set from an increment starting at 0 plus optional additional angles, all in radians.</summary>
    public static DirectionSet Polar(double incrementRad, IEnumerable<double> additionalRad = null)
    {
        var angles = new List<double>();
        // Tiny or non-positive increments add no stepped angles, which also keeps the loop finite.
        if (incrementRad > 1e-6)
        {
            // For pi/4 this yields 0, pi/4, pi/2, 3pi/4; the loop stops short of pi, which folds
            // to 0.
            for (var a = 0.0; a < Math.PI - 1e-9; a += incrementRad) angles.Add(a);
        }
        if (additionalRad != null) angles.AddRange(additionalRad);
        // Fewer than two angles gains pi/2, so a set never collapses to one family unless that
        // angle already is pi/2.
        if (angles.Count < 2) angles.Add(Math.PI / 2);
        var set = new DirectionSet(false, angles);
        return set;
    }

    /// <summary>Drawing settings win; the per-circuit style is only the fallback.</summary>
    public static DirectionSet FromDrawing(
        bool orthoMode, bool polarOn, double polarAngRad, string polarAddAngDegrees,
        bool useAdditional, CircuitLineStyle style)
    {
        if (orthoMode) return Orthogonal;
        if (polarOn) return Polar(polarAngRad, useAdditional ? ParseDegrees(polarAddAngDegrees) : null);
        return style == CircuitLineStyle.Direct ? Direct : Orthogonal;
    }

    public static DirectionSet ForCircuit(
        bool useDrawing, bool orthoMode, bool polarOn, double polarAngRad, string polarAddAngDegrees,
        bool useAdditional, int? circuitStyle, CircuitLineStyle projectStyle)
    {
        // The drawing only overrides when ortho or polar is on; otherwise the circuit's own style
        // is used.
        if (useDrawing && (orthoMode || polarOn))
        {
            return FromDrawing(orthoMode, polarOn, polarAngRad, polarAddAngDegrees, useAdditional, projectStyle);
        }
        // Only 0 and 1 are accepted as a circuit style; null or any other number falls back to the
        // project style.
        var style = circuitStyle is 0 or 1 ? (CircuitLineStyle)circuitStyle.Value : projectStyle;
        return style == CircuitLineStyle.Direct ? Direct : Orthogonal;
    }

    /// <summary>
    /// Degrees from the polar additional-angles variable: a parenthesised list, an empty
    /// string, or one bare number. Every legal entry is a number plus optional spaces,
    /// so anything else yields nothing rather than being guessed at.
    /// </summary>
    public static IEnumerable<double> ParseDegrees(string list)
    {
        if (string.IsNullOrWhiteSpace(list)) yield break;
        var s = list.Trim();
        // Strips every leading and trailing parenthesis, not just one pair.
        if (s.StartsWith("(")) s = s.TrimStart('(').TrimEnd(')');
        // Only numeric tokens are taken, so separators and stray text are skipped, e.g. "(15, 30)"
        // gives 15 and 30 degrees.
        foreach (Match m in Regex.Matches(s, @"[-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?"))
        {
            if (double.TryParse(m.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
            {
                yield return d * Math.PI / 180;
            }
        }
    }
}
