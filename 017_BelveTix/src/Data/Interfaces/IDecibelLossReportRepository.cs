using jalnenex.workingdb;
using BelveTix.Reports.Circuit.Models.SpeakerSchedule;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Defines the contract for decibel loss report repository operations.
    /// </summary>
    public interface IDecibelLossReportRepository : ICircuitReportRepository
    {
        /// <summary>
        /// Gets aggregated device data for a specific circuit with speaker information for decibel loss reports.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="circuitIds">The list of circuit guids.</param>
        /// <param name="queryOptions">Query options controlling device selection.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of decibel loss devices.</returns>
        List<DecibelLossDevice> GetAggregatedDeviceData(
            WorkingDbModel db,
            List<Guid> circuitIds,
            Reports.Circuit.Models.DecibelLoss.DecibelLossQueryOptions queryOptions,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets circuit calculation data containing speaker/alarm calculation information for the circuit entity.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="circuitId">The circuit ID.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The circuit calculation data or null if not found.</returns>
        Reports.Circuit.Models.CircuitCalculationData? GetCircuitCalculationData(
            WorkingDbModel db,
            Guid circuitId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets circuits that have decibel loss report requirements based on RequiresDbReport property.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of source circuits that require decibel loss reports.</returns>
        List<Reports.Circuit.Models.CircuitSource> GetCircuitsRequiringDecibelLossReports(
            WorkingDbModel db,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all circuit sources for decibel loss processing.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="selectedCircuitIds">Selected circuit IDs.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>List of circuit sources that can be used for decibel loss processing.</returns>
        List<Reports.Circuit.Models.CircuitSource> GetDecibelLossSources(
            WorkingDbModel db,
            List<Guid> selectedCircuitIds,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets expanded devices for a circuit with all nested source circuits for speaker schedule reports.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="circuitId">The circuit Id.</param>
        /// <param name="queryOptions">Query options controlling which devices to include</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>Collection of expanded devices.</returns>
        List<SpeakerScheduleDevice> GetHierarchicalSpeakerScheduleDevices(
            WorkingDbModel db,
            Guid circuitId,
            SpeakerScheduleQueryOptions queryOptions,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets circuit calculation data containing recalc status and other calculation-related information for speaker schedule reports.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="circuitId">The circuit ID.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The circuit calculation data or null if not found.</returns>
        Reports.Circuit.Models.CircuitCalculationData? GetSpeakerScheduleCalculationData(
            WorkingDbModel db,
            Guid circuitId,
            CancellationToken cancellationToken = default);
    }
}
