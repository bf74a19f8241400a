using jalnenex.workingdb;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Defines the contract for circuit limit repository operations.
    /// </summary>
    public interface ICircuitLimitRepository
    {
        /// <summary>
        /// Gets all circuits with device quantity information for limit checking.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of circuits with their device quantity information.</returns>
        List<CircuitLimitDeviceInfo> GetCircuitsWithDeviceQuantities(WorkingDbModel db, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all circuits with current limit information for limit checking.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of circuits with their current limit information.</returns>
        List<CircuitCurrentLimitInfo> GetCircuitsWithCurrentLimits(WorkingDbModel db, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all cards with TotalAlarmCurrent limit information for limit checking.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of cards with their TotalAlarmCurrent values.</returns>
        List<CardAlarmCurrentInfo> GetCardsWithTotalAlarmCurrent(WorkingDbModel db, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all circuits with watt limit information for limit checking.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of circuits with their watt limit information.</returns>
        List<CircuitWattLimitInfo> GetCircuitsWithWattLimits(WorkingDbModel db, CancellationToken cancellationToken = default);
    }
}
