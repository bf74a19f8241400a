using jalnenex.workingdb;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using BelveTix.Reports.OutOfProcess;
using AlriMex.ReportContract.Protocol;
using AlriMex.EntityCache.Core;
using Microsoft.EntityFrameworkCore;
using jalnenex.Data;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace BelveTix.Reports.Device
{
    /// <summary>
    /// Service for generating Device Legend reports.
    /// Inherits shared loading/configuration logic from DeviceReportBase and adds
    /// legend-specific worksheet generation.
    /// </summary>
    public class DeviceLegendReport : DeviceReportBase, IDeviceLegendReport
    {
        private readonly IReportWriterClient _writer;

        public DeviceLegendReport(
            IDeviceReportRepository repository,
            IDrawingFingerprintService fingerprint,
            IReportWriterClient writer)
            : base(repository, fingerprint)
        {
            // The writer is stored without a null check.
            _writer = writer;
        }

        /// <summary>
        /// Loads the project cache for Device Legend reports
        /// </summary>
        public static ProjectCache LoadEntities(WorkingDbModel db)
        {
            // Disable automatic change detection for performance
            db.ChangeTracker.AutoDetectChangesEnabled = false;

            // Set bulk load timeout for better performance during data retrieval
            DatabaseTimeoutConfig.SetContextTimeout(db, TimeoutType.BulkLoad);

            var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);

            // Change detection remains disabled on db after this returns.
            var reportEntities = projectCache;

            return reportEntities;
        }

        /// <summary>
        /// Generates a complete Device Legend worksheet through the report writer.
        /// </summary>
        public ReportWorksheet GenerateLegendWorksheet(
            WorkingDbModel db,
            DeviceReportQueryOptions queryOptions,
            DeviceReportFormattingOptions formattingOptions)
        {
            var (devices, assemblyComponents, assemblyComponentsByDeviceId) = GetLegendData(db, queryOptions, formattingOptions);
            
            // Pre-filter the column set on the host (client knows which columns produce full tables)
            formattingOptions.ReportColumns = PrintableReportColumns.For(formattingOptions.ReportColumns, devices, false);
            
            // The hash is taken over the rows of the fingerprint options, as the legend rule
            // recomputes it; a null component list is fingerprinted as empty.
            var (fingerprintDevices, fingerprintComponents, _) = GetLegendData(db, DeviceReportQueryOptions.FingerprintQueryOptions, new DeviceReportFormattingOptions());
            var legendFingerprint = this.Fingerprint.CalculateDeviceReportFingerprint(fingerprintDevices, fingerprintComponents ?? new List<DeviceReportRow>());
            var worksheet = new ReportWorksheet
            {
                TableWidthUnits = formattingOptions.OverallReportWidthUnits,
                SetDataformat = formattingOptions.SetPrecision,
                Type = ReportType.DeviceLegend,
                GeneratedAt = DateTime.UtcNow,
                WorksheetHashCode = legendFingerprint,
                Options = new object[] { queryOptions, formattingOptions},
                IsAll = queryOptions.HandlesList == null || !queryOptions.HandlesList.Any()
            };

            var worksheets = new List<ReportWorksheet> { worksheet };

            ReportWriterDispatch.Render(
                _writer,
                ReportRenderKind.DeviceReport,
                new DeviceReportRenderPayload
                {
                    Variant = DeviceReportVariant.DeviceLegend,
                    Devices = devices,
                    AssemblyComponents = assemblyComponents,
                    AssemblyComponentsByDeviceId = assemblyComponentsByDeviceId,
                    Options = formattingOptions,
                    WorksheetBaseName = "Device Legend"
                },
                formattingOptions.SaveToFile ? formattingOptions.OutputPath : null,
                new WorkbookSaveOptions(),
                worksheets,
                CancellationToken.None);

            // If rendering leaves the list empty, it is treated as a failure.
            if (worksheets.Count == 0)
            {
                throw new InvalidOperationException("Report writer produced no legend worksheets");
            }

            return worksheet;
        }

        /// <summary>
        /// Gathers the relevant data for a Device Legend.
        /// </summary>
        public (List<DeviceReportRow> DeviceData, List<DeviceReportRow> AssemblyComponentData, Dictionary<string, List<DeviceReportRow>> AssemblyComponentsByGrouping) GetLegendData(WorkingDbModel db, DeviceReportQueryOptions queryOptions, DeviceReportFormattingOptions formattingOptions)
        {
            var reportEntities = DeviceLegendReport.LoadEntities(db);
            var (deviceData, assemblyData, assemblyDataByDeviceId) = GetReportData(db, reportEntities, queryOptions, formattingOptions);
            
            return (deviceData, assemblyData, assemblyDataByDeviceId);
        }
    }
}
