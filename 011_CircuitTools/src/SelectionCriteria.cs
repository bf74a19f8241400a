/*
 * Holds an optional level, a read-only list of step numbers and a circular-supply flag, set once
 * by the private constructor and never changed.
 */
using System.Collections.Generic;

internal sealed class SelectionCriteria
{
    private readonly int? _level;
    private readonly IReadOnlyList<int> _failedStep;
    private readonly bool _powerSupplyCircular;

    private SelectionCriteria(int? level, IReadOnlyList<int> failedStep, bool powerSupplyCircular)
    {
        _level = level;
        _failedStep = failedStep;
        _powerSupplyCircular = powerSupplyCircular;
    }
}
