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
    /// Service for generating Bill of Materials (BOM) reports.
    /// Inherits shared loading/configuration logic from DeviceReportBase and adds
    /// BOM-specific worksheet generation.
    /// </summary>
    public class BillOfMaterialReport : DeviceReportBase, IBillOfMaterialReport
    {
        private readonly IReportWriterClient _writer;

        public BillOfMaterialReport(
            IDeviceReportRepository repository,
            IDrawingFingerprintService fingerprint,
            IReportWriterClient writer)
            : base(repository, fingerprint)
        {
            // No null check is made here, unlike the base class dependencies.
            _writer = writer;
        }

        /// <summary>
        /// Loads the project cache for Bill of Material reports
        /// </summary>
        public static ProjectCache LoadEntities(WorkingDbModel db)
        {
            // Disable automatic change detection for performance
            db.ChangeTracker.AutoDetectChangesEnabled = false;

            // Set bulk load timeout for better performance during data retrieval
            DatabaseTimeoutConfig.SetContextTimeout(db, TimeoutType.BulkLoad);

            var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);

            // The cache is returned as is. Change detection stays off on db after this call, for
            // the rest of the context's use.
            var reportEntities = projectCache;

            return reportEntities;
        }

        /// <summary>
        /// Generates a complete Bill of Materials worksheet through the report writer.
        /// </summary>
        public ReportWorksheet GenerateBillOfMaterialWorksheet(
            WorkingDbModel db,
            DeviceReportQueryOptions queryOptions,
            DeviceReportFormattingOptions formattingOptions)
        {
            // The BOM always includes devices marked as excluded from the legend, overriding
            // whatever the caller set. This flag mutates the caller's queryOptions object.
            queryOptions.EnforceExcludeFromLegend = false;
            
            var (devices, assemblyComponents, assemblyComponentsByDeviceId) = GetBillOfMaterialData(db, queryOptions, formattingOptions);
            
            // Pre-filter the column set on the host (client knows which columns produce full tables)
            var printableRows = devices.Concat(assemblyComponents ?? new List<DeviceReportRow>()).ToList();
            // The caller's formattingOptions.ReportColumns is replaced here, so reusing the same
            // options object carries the narrowed column set forward. Columns are judged over
            // devices and components together, so a column with values only in components is kept.
            formattingOptions.ReportColumns = PrintableReportColumns.For(formattingOptions.ReportColumns, printableRows, formattingOptions.RemoveEmptyColumns);
            
            // The hash is taken over the rows of the fingerprint options with every device, as the
            // bill of material rule recomputes it. A null component list is fingerprinted as
            // empty, so "not loaded" and "none found" hash the same.
            var fingerprintOptions = new DeviceReportQueryOptions { ReportColumns = DeviceReportQueryOptions.FingerprintQueryOptions.ReportColumns, EnforceExcludeFromLegend = false };
            var (fingerprintDevices, fingerprintComponents, _) = GetBillOfMaterialData(db, fingerprintOptions, new DeviceReportFormattingOptions());
            var bomFingerprint = this.Fingerprint.CalculateDeviceReportFingerprint(fingerprintDevices, fingerprintComponents ?? new List<DeviceReportRow>());
            var worksheet = new ReportWorksheet
            {
                TableWidthUnits = formattingOptions.OverallReportWidthUnits,
                SetDataformat = formattingOptions.SetPrecision,
                Type = ReportType.BillOfMaterial,
                GeneratedAt = DateTime.UtcNow,
                WorksheetHashCode = bomFingerprint,
                Options = new object[] { queryOptions, formattingOptions},
                IsAll = queryOptions.HandlesList == null || !queryOptions.HandlesList.Any()
            };

            var worksheets = new List<ReportWorksheet> { worksheet };

            ReportWriterDispatch.Render(
                _writer,
                ReportRenderKind.DeviceReport,
                new DeviceReportRenderPayload
                {
                    Variant = DeviceReportVariant.BillOfMaterial,
                    Devices = devices,
                    AssemblyComponents = assemblyComponents,
                    AssemblyComponentsByDeviceId = assemblyComponentsByDeviceId,
                    Options = formattingOptions,
                    WorksheetBaseName = "Bill of Materials"
                },
                formattingOptions.SaveToFile ? formattingOptions.OutputPath : null,
                new WorkbookSaveOptions(),
                worksheets,
                CancellationToken.None);

            // The writer may change the worksheets list. An empty list after rendering is reported
            // as a failed render.
            if (worksheets.Count == 0)
            {
                throw new InvalidOperationException("Report writer produced no BOM worksheets");
            }

            return worksheet;
        }

        /// <summary>
        /// Gathers the relevant data for a Bill of Materials.
        /// </summary>
        public (List<DeviceReportRow> DeviceData, List<DeviceReportRow> AssemblyComponentData, Dictionary<string, List<DeviceReportRow>> AssemblyComponentsByGrouping) GetBillOfMaterialData(WorkingDbModel db, DeviceReportQueryOptions queryOptions, DeviceReportFormattingOptions formattingOptions)
        {
            var reportEntities = BillOfMaterialReport.LoadEntities(db);
            var (deviceData, assemblyData, assemblyDataByDeviceId) = GetReportData(db, reportEntities, queryOptions, formattingOptions);
            
            return (deviceData, assemblyData, assemblyDataByDeviceId);
        }
    }
}
