using AlriMex.EntityCache.Core;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Models;
using jalnenex.workingdb;

namespace BelveTix.Reports.Interfaces
{
    /// <summary>
    /// Interface for point-to-point summary report generation.
    /// </summary>
    public interface IPointToPointSummaryReport
    {
        /// <summary>
        /// Generates a point-to-point voltage drop summary report.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="queryOptions">Options for filtering and processing point-to-point data.</param>
        /// <param name="formattingOptions">Options for formatting the report output.</param>
        /// <param name="progress">Optional progress reporter.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The generated report worksheet.</returns>
        ReportWorksheet GeneratePointToPointSummary(
            WorkingDbModel db,
            PointToPointQueryOptions queryOptions,
            PointToPointFormattingOptions formattingOptions,
            IProgress<ReportProgress>? progress = null,
            CancellationToken cancellationToken = default);
    }
}
