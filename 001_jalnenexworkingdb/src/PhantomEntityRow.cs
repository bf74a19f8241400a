using System;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Projection row for erased/missing entities used by the
    /// phantom-circuit analysis.
    /// Keeping this separate from EF entity types avoids provider translation
    /// issues and keeps the analyzer deterministic and unit-testable.
    /// </summary>
    public sealed record PhantomEntityRow(
        Guid DrawingId,
        string EntityHandle,
        Guid DeviceId,
        string Label,
        bool IsErased,
        bool IsMissing);
}
