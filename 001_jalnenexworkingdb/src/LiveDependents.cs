using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace jalnenex.workingdb
{
    /// <summary>
    /// Holds the counts of dependent circuits and devices.
    /// </summary>
    public sealed class LiveDependents
    {
        /// <summary>
        /// Gets the number of circuits.
        /// </summary>
        public int CircuitCount { get; init; }
        /// <summary>
        /// Gets the number of devices.
        /// </summary>
        public int DeviceCount { get; init; }
    }
}
