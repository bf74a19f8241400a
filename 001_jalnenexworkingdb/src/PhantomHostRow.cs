using System;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Assembly configuration projection normalized for phantom detection and
    /// dependency analysis.
    /// </summary>
    public sealed record PhantomHostRow(
        Guid AssemblyConfigurationId,
        Guid DrawingId,
        string EntityHandle);
}
