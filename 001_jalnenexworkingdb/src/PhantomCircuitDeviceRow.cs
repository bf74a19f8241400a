using System;

namespace jalnenex.workingdb
{
    /// <summary>Live drawing devices (CADObject rows) assigned to a circuit (CircuitDeviceTable).</summary>
    public sealed record class PhantomCircuitDeviceRow(Guid CircuitId, Guid DrawingId, string EntityHandle, bool IsOrigin);
}
