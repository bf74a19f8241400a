using AlriMex.EntityCache.Core;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Models;
using jalnenex.workingdb;

namespace BelveTix.Reports.Interfaces
{
    /// <summary>
    /// Interface for lump sum report generation.
    /// </summary>
    public interface ILumpSumReport
    {
        /// <summary>
        /// Generates lump sum voltage drop calculation reports for circuits.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="queryOptions">Options for filtering and processing lump sum data.</param>
        /// <param name="formattingOptions">Options for formatting the report output.</param>
        /// <param name="progress">Optional progress reporter.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The generated report worksheets.</returns>
        List<ReportWorksheet> GenerateLumpSumReports(
            WorkingDbModel db,
            LumpSumQueryOptions queryOptions,
            LumpSumFormattingOptions formattingOptions,
            IProgress<ReportProgress>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets lump sum data for a specific circuit (core calculations only).
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="circuit">The circuit report data.</param>
        /// <param name="queryOptions">Query options for data processing and filtering.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The calculated lump sum row (without derived data).</returns>
        LumpSumRow? GetLumpSumDataCore(
            WorkingDbModel db,
            CircuitReportData circuit,
            LumpSumQueryOptions queryOptions,
            CancellationToken cancellationToken = default);
    }
}
