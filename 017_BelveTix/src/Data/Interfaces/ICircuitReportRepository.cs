using BelveTix.Reports.Circuit.Models;
using jalnenex.workingdb;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Base repository interface for circuit-related report queries.
    /// Provides common methods used across multiple circuit report types.
    /// </summary>
    public interface ICircuitReportRepository
    {
        /// <summary>
        /// Gets card summary information for circuit report headers.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="circuitId">The circuit ID.</param>
        /// <param name="assemblyConfigurationId">The assembly configuration ID (optional).</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>Card summary or null if not found.</returns>
        CardSummary? GetCardSummary(
            WorkingDbModel db,
            Guid circuitId,
            Guid? assemblyConfigurationId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets cable information for circuit header calculations.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="cableId">The cable ID (nullable).</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>Cable information or null if not found.</returns>
        CableInfo? GetCableInfo(
            WorkingDbModel db,
            Guid? cableId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all circuit source information for report generation across the entire drawing.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="drawingId">The drawing Id.</param>
        /// <param name="entityHandle">The current entity handle.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>Collection of circuit source information across the entire drawing.</returns>
        List<CircuitInfo> GetSourceCircuits(
            WorkingDbModel db,
            Guid drawingId,
            string entityHandle,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets circuit devices for a specific circuit.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="circuitId">The circuit Id.</param>
        /// <param name="includeChildCircuits">If true, includes devices from child circuits as well.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>Collection of circuit device information.</returns>
        List<VwCircuitDeviceData> GetCircuitDevices(
            WorkingDbModel db,
            Guid circuitId,
            bool includeChildCircuits,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all circuit devices recursively from the specified circuit and all its descendant circuits.
        /// This method performs a depth-first search starting from the specified circuit and includes
        /// all devices from child, grandchild, and further nested circuits.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="circuitId">The circuit ID to start the recursive search from.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A collection of all circuit devices found recursively.</returns>
        List<VwCircuitDeviceData> GetAllCircuitDevicesRecursive(
            WorkingDbModel db,
            Guid circuitId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets circuit summary information using the v_circuit_data view.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="circuitId">The circuit ID.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>Circuit summary information or null if not found.</returns>
        VwCircuitData? GetCircuitSummary(
            WorkingDbModel db,
            Guid circuitId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets IDs of all circuits in the hierarchy below and including the specified circuit using vw_circuit_ordered_hierarchy.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="circuitId">The circuit ID to start the recursive search from.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>List of all circuit IDs in the hierarchy starting with the specified circuit.</returns>
        List<Guid> GetAllCircuitIdsRecursive(
            WorkingDbModel db,
            Guid circuitId,
            CancellationToken cancellationToken = default);
    }
}
