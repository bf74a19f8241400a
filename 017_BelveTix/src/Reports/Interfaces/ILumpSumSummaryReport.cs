using AlriMex.EntityCache.Core;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Models;
using jalnenex.workingdb;

namespace BelveTix.Reports.Interfaces
{
    /// <summary>
    /// Interface for lump sum summary report generation.
    /// </summary>
    public interface ILumpSumSummaryReport
    {
        /// <summary>
        /// Generates a lump sum summary report.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="queryOptions">Options for filtering and processing lump sum data.</param>
        /// <param name="formattingOptions">Options for formatting the report output.</param>
        /// <param name="progress">Optional progress reporter.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The generated report worksheet.</returns>
        ReportWorksheet GenerateLumpSumSummary(
            WorkingDbModel db,
            LumpSumQueryOptions queryOptions,
            LumpSumFormattingOptions formattingOptions,
            IProgress<ReportProgress>? progress = null,
            CancellationToken cancellationToken = default);
    }
}
