/*
 * Converts points between a translated, rotated plan frame and world coordinates. FromUcs builds
 * the frame from a UCS origin and X-axis direction plus an optional snap angle, and ToLocal and
 * ToWorld are inverse transforms that skip the trigonometry when the frame is the world frame.
 */
namespace zalrora.Helpers;

/// <summary>
/// Desktop plan coordinates are authored from the current AutoCAD user
/// coordinate system. New output must stay in world coordinates; this type
/// records the UCS frame only at the desktop draw/select boundary.
/// </summary>
public readonly struct PlanFrame
{
    public PlanFrame(double originX, double originY, double angle)
    {
        OriginX = originX;
        OriginY = originY;
        Angle = angle;
    }

    public double OriginX { get; }

    public double OriginY { get; }

    public double Angle { get; }

    public static PlanFrame World => new(0, 0, 0);

    public static PlanFrame FromUcs(
        double originX,
        double originY,
        double xAxisX,
        double xAxisY,
        double snapAngle = 0)
    {
        // An X axis with both components under 1e-12 has no direction, so the angle falls back to
        // 0.
        var angle = Math.Abs(xAxisX) < 1e-12 && Math.Abs(xAxisY) < 1e-12
            ? 0
            : Math.Atan2(xAxisY, xAxisX);
        // Example: X axis (0, 1) gives π/2, and a snapAngle of π/2 makes the stored angle π.
        var frame = new PlanFrame(originX, originY, NormalizeAngle(angle + snapAngle));
        return frame;
    }

    public bool IsWorld =>
        Math.Abs(OriginX) < 1e-12 &&
        Math.Abs(OriginY) < 1e-12 &&
        Math.Abs(Angle) < 1e-12;

    public (double X, double Y) ToLocal(double x, double y)
    {
        (double X, double Y) result;
        if (IsWorld)
        {
            result = (x, y);
            return result;
        }

        var dx = x - OriginX;
        var dy = y - OriginY;
        var cos = Math.Cos(Angle);
        var sin = Math.Sin(Angle);
        // Subtracts the origin, then rotates by -Angle; with Angle π/2 and origin (0, 0), point
        // (0, 1) maps to local (1, 0).
        result = (dx * cos + dy * sin, -dx * sin + dy * cos);
        return result;
    }

    public (double X, double Y) ToWorld(double x, double y)
    {
        (double X, double Y) result;
        if (IsWorld)
        {
            result = (x, y);
            return result;
        }

        var cos = Math.Cos(Angle);
        var sin = Math.Sin(Angle);
        // Rotates by +Angle, then adds the origin, undoing ToLocal.
        result = (OriginX + x * cos - y * sin, OriginY + x * sin + y * cos);
        return result;
    }

    private static double NormalizeAngle(double angle)
    {
        // The % result keeps the sign of the input, so -π/2 stays negative here and becomes 3π/2
        // after the adjustment below.
        angle %= Math.Tau;
        if (angle < 0)
        {
            angle += Math.Tau;
        }

        var result = angle;
        return result;
    }
}
