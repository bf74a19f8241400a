/*
 * Builds the device bill-of-materials report for a selection class as one worksheet, through the
 * shared single-worksheet report runner.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CircuitTools.Data;
using jalnenex.workingdb;
using BelveTix.Reports.Device;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using jalnenex.Data;

internal sealed partial class ReportBuilderService
{
    /// <summary>
    /// keys limits the report to those entity handles, id picks the selection class, caption
    /// becomes the revision number and isDraft is passed as IsCeiling.
    /// </summary>
    internal static async Task<List<ReportWorksheet>> GenerateDeviceBomReportAsync(List<string> keys, Guid id, bool isDraft, string caption)
    {
        // Query and formatting options share the handle, class and erased-entity filters, so rows
        // and formatting match; only formatting gets revision and IsCeiling.
        return await ReportGeneration.RunSingleWorksheetReportAsync<DeviceReportQueryOptions, DeviceReportFormattingOptions>(
            StringLookup.LookupString(735340745),
            StringLookup.LookupString(735340753),
            () => new DeviceReportQueryOptions
            {
                OnlyFilledDPZ = true,
                SelectionClassId = id,
                ExcludeErased = false,
                EntityHandles = keys
            },
            () => new DeviceReportFormattingOptions
            {
                OnlyFilledDPZ = true,
                SelectionClassId = id,
                ExcludeErased = false,
                EntityHandles = keys,
                RevisionNumber = caption,
                IsCeiling = isDraft
            },
            (WorkingDbModel a) => a.SetContextTimeout(TimeoutType.Standard),
            (WorkingDbModel dbModel, DeviceReportQueryOptions postQueryOptions, DeviceReportFormattingOptions deviceFormattingOptions, IProgress<ReportProgress> formattingProgress, System.Threading.CancellationToken cancellationToken) => new DeviceModificationReport().FormatSelectionClassSheet(dbModel, postQueryOptions, deviceFormattingOptions, formattingProgress, cancellationToken));
    }
}
