using jalnenex.workingdb;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Repository interface for retrieving circuit-based device information.
    /// </summary>
    public interface ICircuitRepository
    {
        /// <summary>
        /// Gets all circuits with their voltage information.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of circuits with voltage information.</returns>
        List<CircuitWithVoltageInfo> GetCircuitsWithVoltages(
            WorkingDbModel db,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets circuits that have cable lengths assigned for length violation checking.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of circuits with cable length information.</returns>
        List<CircuitLengthInfo> GetCircuitsWithLengths(
            WorkingDbModel db,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets circuits that have speaker calculation data for decibel loss checking.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of circuits with speaker calculation information.</returns>
        List<CircuitDecibelLossInfo> GetCircuitsWithDecibelLoss(
            WorkingDbModel db,
            CancellationToken cancellationToken = default);
    }
}
