using BelveTix.DesignAssistant.Topology;
using jalnenex.workingdb;

namespace BelveTix.Data.Repositories
{
    /// <summary>
    /// Builds the channel topology (Boss card channel ? child panel) for a project.
    /// Read-only.
    /// </summary>
    public interface IChannelTopologyRepository
    {
        /// <summary>
        /// Returns one <see cref="ChannelTopology"/> per panel (Guid-keyed). A panel is included
        /// even when it has zero assignments. Cancellation is honored.
        /// </summary>
        IReadOnlyDictionary<Guid, ChannelTopology> GetChannels(
            WorkingDbModel db,
            CancellationToken cancellationToken = default);
    }
}
