/*
 * Classifies wire entities for ownership and moves wire ends along with devices. UserRoutedWire
 * takes the stamps and tags already read from an entity, plus its class name turned into a
 * WireEntityKind by KindOf. From these it decides whether the wire counts as user-routed, is owned
 * by circuit-line automation, needs confirmation before rerouting, or should get a legacy auto
 * stamp. WireEndFollow maps a wire end from a device's old pose to its new one. It also decides
 * which end sits at the device and keeps remembered legs only for wires that still exist and were
 * not erased.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Helpers.CircuitLines;

public static class UserRoutedWire
{
    public const string UserTagKey = "at_UserRouted";
    public const string AutoTagKey = "at_AutoRouted";
    public const string AutoDrawnValue = "drawn";
    public const string AutoLegacyValue = "legacy";
    public const string CircuitLinesTagKey = "at_CircuitLinesAuto";
    public const string DrawingStampedKey = "at_WireOriginStamped";

    /// <summary>
    /// Returns None whenever the auto stamp is absent, whatever its value. Only an exact ordinal
    /// match with one fixed string yields Drawn; any other present value, including null or empty,
    /// falls back to Legacy.
    /// </summary>
    public static AutoOrigin AutoOriginOf(bool autoStamp, string value) =>
        !autoStamp ? AutoOrigin.None
        : string.Equals(value, ar.ys(-2141183160), StringComparison.Ordinal) ? AutoOrigin.Drawn
        : AutoOrigin.Legacy;

    /// <summary>
    /// Uses case-sensitive string equality on the class name, so any name that differs in case or
    /// is unknown becomes Other.
    /// </summary>
    public static WireEntityKind KindOf(string dxfClassName) =>
        dxfClassName == ar.ys(-2141183116) ? WireEntityKind.Line
        : dxfClassName == ar.ys(-2141183131) ? WireEntityKind.Arc
        : dxfClassName == ar.ys(-2141183209) ? WireEntityKind.Polyline
        : dxfClassName == ar.ys(-2141183228) ? WireEntityKind.Spline
        : WireEntityKind.Other;

    /// <summary>
    /// The order of the checks decides precedence.
    /// </summary>
    public static bool IsUserRouted(
        bool userStamp, bool circuitLinesTag, bool autoStamp, WireEntityKind kind, bool drawingStamped)
    {
        // Other kinds are never user-routed, even with a user stamp.
        if (kind == WireEntityKind.Other)
            return false;
        // A user stamp beats both the circuit-lines tag and the auto stamp.
        if (userStamp)
            return true;
        if (circuitLinesTag || autoStamp)
            return false;
        // Unstamped lines and arcs count as user-routed by default. Unstamped polylines and
        // splines count only when the drawing itself has been stamped.
        if (kind is WireEntityKind.Line or WireEntityKind.Arc)
            return true;
        return drawingStamped;
    }

    /// <summary>
    /// Passing false for both flags reduces the check to "not user-stamped and has the
    /// circuit-lines tag".
    /// </summary>
    public static bool IsCircuitLinesOwned(bool userStamp, bool circuitLinesTag) =>
        IsCircuitLinesOwned(userStamp, circuitLinesTag, drawnByFireCad: false, adoptAutoDrawn: false);

    /// <summary>
    /// The circuit-lines tag alone is enough to claim ownership. Drawn-origin wires are claimed
    /// only when adoptAutoDrawn is set. A user stamp always blocks ownership.
    /// </summary>
    public static bool IsCircuitLinesOwned(
        bool userStamp, bool circuitLinesTag, AutoOrigin autoOrigin, bool adoptAutoDrawn)
        => !userStamp && (circuitLinesTag || (adoptAutoDrawn && autoOrigin == AutoOrigin.Drawn));

    /// <summary>
    /// Turns the bool into Drawn when true and None when false, then calls the AutoOrigin overload,
    /// so Legacy never arises from this path.
    /// </summary>
    public static bool IsCircuitLinesOwned(
        bool userStamp, bool circuitLinesTag, bool drawnByFireCad, bool adoptAutoDrawn)
        => IsCircuitLinesOwned(userStamp, circuitLinesTag, drawnByFireCad ? AutoOrigin.Drawn : AutoOrigin.None, adoptAutoDrawn);

    /// <summary>
    /// Only Legacy-origin wires with no user stamp and no circuit-lines tag trigger the prompt, and
    /// only when adoptable is true.
    /// </summary>
    public static bool AsksBeforeRerouting(
        bool userStamp, bool circuitLinesTag, AutoOrigin autoOrigin, bool adoptable)
        => adoptable
           && !userStamp
           && !circuitLinesTag
           && autoOrigin == AutoOrigin.Legacy;

    /// <summary>
    /// Picks exactly the unstamped polylines and splines, the same set for which IsUserRouted falls
    /// back to the drawing-level stamp.
    /// </summary>
    public static bool NeedsLegacyAutoStamp(
        bool userStamp, bool circuitLinesTag, bool autoStamp, WireEntityKind kind)
        => kind is WireEntityKind.Polyline or WireEntityKind.Spline
           && !userStamp && !circuitLinesTag && !autoStamp;
}

public static class WireEndFollow
{
    /// <summary>
    /// Rotates the point about the old device position by the change in rotation, which Math.Cos
    /// and Math.Sin take as radians, then moves it to the new position. Example: was (0,0,0), now
    /// (10,0,π/2), point (1,0) gives cos 0 and sin 1, so the result is (10,1).
    /// </summary>
    public static (double X, double Y) Follow(DevicePose was, DevicePose now, double x, double y)
    {
        var rotation = now.Rotation - was.Rotation;
        var cos = Math.Cos(rotation);
        var sin = Math.Sin(rotation);

        var fromPivotX = x - was.X;
        var fromPivotY = y - was.Y;

        return (now.X + fromPivotX * cos - fromPivotY * sin,
                now.Y + fromPivotX * sin + fromPivotY * cos);
    }

    /// <summary>
    /// Compares squared distances, so no square root is needed. A tie counts as the start being at
    /// the device.
    /// </summary>
    public static bool StartIsAtDevice(double sx, double sy, double ex, double ey, DevicePose was)
    {
        static double gap(double px, double py, double cx, double cy) => (px - cx) * (px - cx) + (py - cy) * (py - cy);
        return gap(sx, sy, was.X, was.Y) <= gap(ex, ey, was.X, was.Y);
    }

    /// <summary>
    /// Returns null when the moved point lands within tolerance of where it already is, for example
    /// when the pose is unchanged and the distance is 0. That lets callers skip edits that change
    /// nothing.
    /// </summary>
    public static (double X, double Y)? Target(
        DevicePose was, DevicePose now, double x, double y, double tolerance)
    {
        var (tx, ty) = Follow(was, now, x, y);
        if (Math.Sqrt(SquaredDistance(tx, ty, x, y)) <= tolerance)
            return null;

        return (tx, ty);
    }

    /// <summary>
    /// The stillPresent set ignores case, while the erased check uses whatever comparer the erased
    /// collection has. Leg values are deduplicated by their default equality.
    /// </summary>
    public static HashSet<Leg> RememberedLegs(
        IReadOnlyDictionary<string, Leg> previous,
        IEnumerable<string> stillPresent,
        ICollection<string> erased)
    {
        var stayed = new HashSet<string>(stillPresent, StringComparer.OrdinalIgnoreCase);

        return previous
            .Where(kvp => stayed.Contains(kvp.Key) && !erased.Contains(kvp.Key))
            .Select(kvp => kvp.Value)
            .ToHashSet();
    }

    static double SquaredDistance(double a, double b, double c, double d) => (a - c) * (a - c) + (b - d) * (b - d);
}
