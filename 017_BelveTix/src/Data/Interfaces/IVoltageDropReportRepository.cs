using jalnenex.workingdb;
using AlriMex.EntityCache.Core;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Defines the contract for voltage drop report repository operations.
    /// </summary>
    public interface IVoltageDropReportRepository : ICircuitReportRepository
    {
        /// <summary>
        /// Gets circuits that have voltage drop report requirements based on RequiresVdReport property.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of source circuits that require voltage drop reports.</returns>
        List<Reports.Circuit.Models.CircuitSource> GetCircuitsRequiringVoltageDropReports(
            WorkingDbModel db,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all circuit sources for voltage drop processing.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="projectCache">The project cache for device metadata.</param>
        /// <param name="selectedCircuitIds">Selected circuit IDs.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>List of circuit sources that can be used for lump sum or point-to-point processing.</returns>
        List<Reports.Circuit.Models.CircuitSource> GetVoltageDropSources(
            WorkingDbModel db,
            ProjectCache projectCache,
            List<Guid> selectedCircuitIds,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets aggregated device data for a specific circuit with load information.
        /// Used primarily for lump sum voltage drop reports.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="circuitIds">The list of circuit ids.</param>
        /// <param name="queryOptions">Optional query options controlling device selection.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of lump sum devices.</returns>
        List<Reports.Circuit.Models.LumpSum.LumpSumDevice> GetAggregatedDeviceData(
            WorkingDbModel db,
            List<Guid> circuitIds,
            Reports.Circuit.Models.LumpSum.LumpSumQueryOptions queryOptions,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets hierarchical device data for a specific circuit including all nested circuits.
        /// Used primarily for point-to-point voltage drop reports.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="circuitId">The circuit ID.</param>
        /// <param name="includeChildCircuits">If true, includes devices from child circuits as well.</param>
        /// <param name="reportColumns">The columns configured for this report.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of point-to-point devices.</returns>
        List<Reports.Circuit.Models.PointToPoint.PointToPointDevice> GetHierarchicalDeviceData(
            WorkingDbModel db,
            Guid circuitId,
            bool includeChildCircuits,
            List<Reports.Models.ReportColumn> reportColumns,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets circuit calculation data containing calc and actual current/voltage values.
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
        /// Gets circuit calculation data with all segment batteries for point-to-point reports.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="circuitId">The circuit ID.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The circuit calculation data with all segment batteries or null if not found.</returns>
        Reports.Circuit.Models.CircuitCalculationData? GetCircuitCalculationDataForPTP(
            WorkingDbModel db,
            Guid circuitId,
            CancellationToken cancellationToken = default);
    }
}
