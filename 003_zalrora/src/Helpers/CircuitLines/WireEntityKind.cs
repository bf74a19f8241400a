/*
 * Sorts a wire's entity into line, arc, polyline or spline, with Other at zero.
 */
namespace zalrora.Helpers.CircuitLines;

public enum WireEntityKind
{
    Other = 0,
    Line = 1,
    Arc = 2,
    Polyline = 3,
    Spline = 4,
}
