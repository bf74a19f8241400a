using System;

namespace zalrora.UI;

/// <summary>
///     Pure rule deciding whether a locked address's device is no longer on the circuit.
/// </summary>
public static class LockedAddressCleanup
{
    public static bool DeviceNotConnected(Guid? lockedCircuitDeviceId, Guid? deviceCircuitId, Guid circuitId)
    {
        // True when a device is linked but its circuit differs, including when that circuit is
        // null.
        var shouldCleanUpLockedCdev = lockedCircuitDeviceId.HasValue && deviceCircuitId != circuitId;
        return shouldCleanUpLockedCdev;
    }
}
