using AlriMex.EntityCache.Core;
using BelveTix.Reports.Models;
using jalnenex.workingdb;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.PointToPoint;

namespace BelveTix.Reports.Interfaces
{
    /// <summary>
    /// Interface for point-to-point report generation.
    /// </summary>
    public interface IPointToPointReport
    {
        /// <summary>
        /// Generates point-to-point voltage drop calculation reports for circuits.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="queryOptions">Options for filtering and processing point-to-point data.</param>
        /// <param name="formattingOptions">Options for formatting the report output.</param>
        /// <param name="progress">Optional progress reporter.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The generated report worksheets.</returns>
        List<ReportWorksheet> GeneratePointToPointReports(
            WorkingDbModel db,
            PointToPointQueryOptions queryOptions,
            PointToPointFormattingOptions formattingOptions,
            IProgress<ReportProgress>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets point-to-point data for a specific circuit (core calculations only).
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="circuit">The circuit report data.</param>
        /// <param name="queryOptions">Query options for data processing and filtering.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The calculated point-to-point row (without derived data).</returns>
        PointToPointRow? GetPointToPointDataCore(
            WorkingDbModel db,
            CircuitReportData circuit,
            PointToPointQueryOptions queryOptions,
            CancellationToken cancellationToken = default);
    }
}
