using System;

/// <summary>
/// Value keys used to identify device entities.
/// </summary>
internal static class KeyTypes
{
    /// <summary>
    /// Identifies a device entity together with its wire and box flags.
    /// </summary>
    internal readonly record struct EntityKey(
        Guid EntityId,
        bool IsActive,
        Guid? WireId,
        int BoxType,
        bool IsSitePoint,
        bool IsLayerExempt);
}
