/*
 * Builds lump sum luminary reports by handing everything to a shared report runner as delegates: a
 * task title, a status message, factories for query and formatting options, a callback given the
 * working database on completion, and a builder that turns that database and the options into
 * worksheet data. The two entry points share the same formatting options and completion callback.
 * They differ in where the query options come from and in which runner and data builder they use.
 */
using jalnenex.workingdb;
using zalrora.UI;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

internal sealed partial class LumpSumReportRunner
{
    /// <summary>
    /// Query options come from the caller's circuit selections; the lambda captures the list, so
    /// any change made to it before the runner invokes the factory is seen.
    /// </summary>
    public static async Task<List<ReportWorksheet>> GenerateLumpSumLuminaryReport(List<CircuitSelectionClass> circuits,
        string reportName, bool isDetailed)
    {
        // The generic arguments fix the option types that the runner passes back into the
        // data-builder lambda.
        return await ReportGeneration.RunReportAsync<LumpSumQueryOptions, LumpSumFormattingOptions>(
            "Generate Lump Sum Reports",
            "Processing circuit data",
            () => CreateLumpSumLuminaryQueryOptionsFromCircuits(circuits),
            () => CreateDefaultFormattingOptions(reportName, isDetailed),
            workingDb => OnProcessingComplete(workingDb),
            (workingDb, queryOptions, formattingOptions, progress, cancellationToken) =>
                 CreateLumpSumLuminaryReportData(workingDb, queryOptions, formattingOptions, progress, cancellationToken)
        );
    }

    /// <summary>
    /// Takes no circuit list: query options come from the parameterless factory, and the
    /// single-worksheet runner is used.
    /// </summary>
    public static async Task<List<ReportWorksheet>> GenerateLumpSumLuminaryCircuit(string reportName, bool isDetailed)
    {
        return await ReportGeneration.RunSingleWorksheetReportAsync<LumpSumQueryOptions, LumpSumFormattingOptions>(
            "Generate Lump Sum Reports",
            "Processing circuit data",
            CreateLumpSumQueryOptions,
            () => CreateDefaultFormattingOptions(reportName, isDetailed),
            workingDb => OnProcessingComplete(workingDb),
            (workingDb, queryOptions, formattingOptions, progress, cancellationToken) =>
                 CreateLumpSumLuminaryReportSingleData(workingDb, queryOptions, formattingOptions, progress, cancellationToken)
        );
    }
}
