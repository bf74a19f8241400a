using System;

/// <summary>
/// Value key identifying a circuit entry.
/// </summary>
internal sealed record CircuitKey(Guid GroupId, Guid CircuitId, string Label, bool IsActive, bool IsMissing);
