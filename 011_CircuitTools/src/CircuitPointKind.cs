/// <summary>
/// Where a point lies on its circuit line: at its start, at a bend, or at its end.
/// </summary>
internal enum CircuitPointKind
{
    Start,
    Bend,
    End
}
