using AlriMex.EntityCache.Core;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Models;
using jalnenex.workingdb;

namespace BelveTix.Reports.Interfaces
{
    /// <summary>
    /// Interface for battery calculation report generation.
    /// </summary>
    public interface IBatteryCalcReport
    {
        /// <summary>
        /// Generates multiple battery calculation reports grouped by NAC battery function type.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="queryOptions">Options for filtering and processing battery calculation data.</param>
        /// <param name="formattingOptions">Options for formatting the report output.</param>
        /// <param name="progress">Optional progress reporter.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>List of generated report worksheets grouped by function type, excluding NotApplicable.</returns>
        List<ReportWorksheet> GenerateBatteryCalcReports(
            WorkingDbModel db,
            BatteryCalcQueryOptions queryOptions,
            BatteryCalcFormattingOptions formattingOptions,
            IProgress<ReportProgress>? progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets battery calculation data for a specific source (core calculations only).
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="source">The battery source information.</param>
        /// <param name="queryOptions">Options for filtering and processing battery calculation data.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The calculated battery row (without derived data).</returns>
        BatteryCalcRow GetBatteryCalcDataCore(
            WorkingDbModel db,
            BatterySourceInfo source,
            BatteryCalcQueryOptions queryOptions,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Applies derived data to battery calculation data (existing logic).
        /// </summary>
        /// <param name="data">The battery calculation row to modify.</param>
        /// <param name="source">The battery source information.</param>
        /// <param name="formattingOptions">Formatting options including alarm minutes.</param>
        void ApplyBatteryCalcDerivedData(
            BatteryCalcRow data,
            BatterySourceInfo source,
            BatteryCalcFormattingOptions formattingOptions);
    }
}
