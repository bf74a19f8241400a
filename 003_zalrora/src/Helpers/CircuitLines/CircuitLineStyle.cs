/*
 * Two circuit line styles with Orthogonal at zero, the value CircuitLinesDefaults.Style holds.
 */
namespace zalrora.Helpers.CircuitLines;

public enum CircuitLineStyle
{
    Orthogonal = 0,
    Direct = 1,
}
