using AlriMex.EntityCache.Core;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Circuit.Models.PanelSummary;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Models;
using jalnenex.workingdb;

namespace BelveTix.Reports.Interfaces
{
    /// <summary>
    /// Interface for panel summary report generation.
    /// </summary>
    public interface IPanelSummaryReport
    {
        /// <summary>
        /// Generates panel summary reports (grouped by NAC battery function types)
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="queryOptions">Options for filtering and processing panel summary data.</param>
        /// <param name="formattingOptions">Options for formatting the report output.</param>
        /// <param name="progress">Optional progress reporter.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>List of panel summary report worksheets (up to 3 reports per unique panel).</returns>
        List<ReportWorksheet> GeneratePanelSummaryReports(
            WorkingDbModel db,
            PanelSummaryQueryOptions queryOptions,
            PanelSummaryFormattingOptions formattingOptions,
            IProgress<ReportProgress>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets panel summary data for a specific battery source (core calculations only).
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="source">The battery source information.</param>
        /// <param name="queryOptions">Options for filtering and processing panel summary data.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The calculated panel summary row (without derived data).</returns>
        PanelSummaryRow GetPanelSummaryDataCore(
            WorkingDbModel db,
            BatterySourceInfo source,
            PanelSummaryQueryOptions queryOptions,
            CancellationToken cancellationToken = default);
    }
}
