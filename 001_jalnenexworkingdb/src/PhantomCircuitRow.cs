using System;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Circuit projection normalized for phantom detection and
    /// dependency analysis.
    /// </summary>
    public sealed record PhantomCircuitRow(
        Guid CircuitId,
        Guid? DrawingId,
        string EntityHandle,
        Guid? AssemblyConfigurationId);
}
