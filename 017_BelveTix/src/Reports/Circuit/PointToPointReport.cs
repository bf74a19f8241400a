/*
 * Builds one point-to-point worksheet per circuit in the voltage-drop sources for the selected
 * circuit IDs, then passes them all to an out-of-process report writer in a single render call.
 * GeneratePointToPointReports loads one entity cache for the whole run, and gathers each circuit's
 * data through GetPointToPointDataCore. It fingerprints that raw data, then shortens descriptions
 * if asked. Each circuit adds one render item and one worksheet, both in the same order. Progress
 * runs from 5 to 10% while loading, 10 to 80% across the circuits, and 80 to 100% while rendering.
 */
using System.Diagnostics;
using jalnenex.workingdb;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.Data.Interfaces;
using BelveTix.Data.Utils;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using BelveTix.Reports.OutOfProcess;

namespace BelveTix.Reports.Circuit
{
    public class PointToPointReport : CircuitReportBase, IPointToPointReport
    {
        /// <summary>
        /// The repository supplies every database read, the fingerprint service hashes each
        /// circuit's gathered data, and the writer client receives the finished render payload.
        /// </summary>
        private readonly IVoltageDropReportRepository repository;
        private readonly IDrawingFingerprintService fingerprint;
        private readonly IReportWriterClient writer;

        public PointToPointReport(IVoltageDropReportRepository repository, IDrawingFingerprintService fingerprint, IReportWriterClient writer)
        {
            this.repository = repository;
            this.fingerprint = fingerprint;
            this.writer = writer;
        }

        /// <summary>
        /// Loads the project-wide <see cref="ProjectCache"/> via EntityCache.
        /// </summary>
        public static AlriMex.EntityCache.Core.ProjectCache LoadEntities(WorkingDbModel db)
        {
            // Both settings are applied to the context itself, so they stay in effect for every
            // later query made on db during the report, not only for the cache load.
            db.ChangeTracker.AutoDetectChangesEnabled = false;
            jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(db, jalnenex.Data.TimeoutType.Long);

            return ReportCacheHelper.GetOrCreateReportCache(db);
        }

        public List<ReportWorksheet> GeneratePointToPointReports(
            WorkingDbModel db,
            PointToPointQueryOptions queryOptions,
            PointToPointFormattingOptions formattingOptions,
            IProgress<ReportProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            var worksheets = new List<ReportWorksheet>();

            // Stage 1: Loading sources (5-10%)
            ReportProgress(progress, 5, "/report_progress_loading_sources");

            // Load entity cache once at report level (shared across all circuits)
            var cache = LoadEntities(db);
            ReportProgress(progress, 10, "/report_progress_entity_cache_loaded");

            var sources = repository.GetVoltageDropSources(db, cache, queryOptions.SelectedCircuitIds, cancellationToken);
            // Circuits from all sources are flattened in source order, and duplicates are not
            // removed.
            var circuitsToProcess = sources.SelectMany(s => s.Circuits).ToList();
            int totalCircuits = circuitsToProcess.Count;

            // With no circuits the method reports 100% and returns an empty list, so the writer is
            // never called and no file is written.
            if (totalCircuits == 0)
            {
                ReportProgress(progress, 100, "/report_progress_no_circuits");
                return worksheets;
            }

            ReportProgress(progress, 10, $"/report_progress_processing", null, totalCircuits);

            var renderPayload = new PointToPointRenderPayload();

            for (int i = 0; i < circuitsToProcess.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var circuit = circuitsToProcess[i];

                // Progress with ETA (10-80%)
                double currentProgress = 10 + (i * (70.0 / totalCircuits));
                // i + 1 is passed as the count for the circuit about to be processed.
                var eta = CalculateETA(sw.Elapsed, i + 1, totalCircuits);
                ReportProgress(progress, currentProgress, $"/report_progress_circuit " + circuit.SourceName, i + 1, totalCircuits, eta);

                var data = GetPointToPointDataCore(db, circuit, queryOptions, cancellationToken);

                // The fingerprint is taken before ApplyDescriptionFormatting runs, so it reflects
                // the unshortened descriptions and does not change with UseShortDescription.
                int ptpFingerprint =
                    fingerprint.CalculatePointToPointFingerprint(data, queryOptions);

                ApplyDescriptionFormatting(data, formattingOptions);

                // The render item holds the same data object that was just formatted, so the
                // writer sees the shortened descriptions.
                renderPayload.Items.Add(new PointToPointRenderItem
                {
                    Data = data,
                    QueryOptions = queryOptions,
                    Options = formattingOptions
                });

                worksheets.Add(new ReportWorksheet
                {
                    TableWidthUnits = (int)formattingOptions.OverallReportWidthUnits,
                    SetDataformat = formattingOptions.SetPrecision,
                    Type = ReportType.PointToPoint,
                    GeneratedAt = DateTime.UtcNow,
                    DrawingId = circuit.DrawingId ?? Guid.Empty,
                    EntityHandle = circuit.EntityHandle,
                    CircuitId = circuit.CircuitId,
                    WorksheetHashCode = ptpFingerprint,
                    PanelName = circuit.PanelName,
                    NodeName = circuit.NodeName,
                    CircuitName = circuit.CircuitName,
                    Options = queryOptions
                });
            }

            // Stage 3: Rendering worksheets (80-100%)
            ReportProgress(progress, 80, $"/report_progress_generating_excel", null, totalCircuits);
            // This check runs only after every circuit has been gathered, so a missing path fails
            // after all the database work is already done.
            if (formattingOptions.SaveToFile && string.IsNullOrWhiteSpace(formattingOptions.OutputPath))
                throw new InvalidOperationException("OutputPath is required when SaveToFile is true.");

            // When SaveToFile is false, the output path is passed as null even if one was set.
            ReportWriterDispatch.Render(
                writer,
                AlriMex.ReportContract.Protocol.ReportRenderKind.PointToPoint,
                renderPayload,
                outputPath: formattingOptions.SaveToFile ? formattingOptions.OutputPath : null,
                multiSheetSaveOptions: ReportWriterDispatch.MultiSheetSaveOptions,
                worksheets: worksheets,
                cancellationToken: cancellationToken);
            ReportProgress(progress, 100, $"/report_progress_complete");

            return worksheets;
        }

        /// <summary>
        /// Gets point-to-point report data for a specific circuit, with description formatting.
        /// </summary>
        private PointToPointRow GetPointToPointData(
            WorkingDbModel db,
            CircuitReportData circuit,
            PointToPointQueryOptions queryOptions,
            PointToPointFormattingOptions formattingOptions,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var data = GetPointToPointDataCore(db, circuit, queryOptions, cancellationToken);
            ApplyDescriptionFormatting(data, formattingOptions);
            return data;
        }

        private void ApplyDescriptionFormatting(PointToPointRow data, PointToPointFormattingOptions options)
        {
            // Descriptions are overwritten in place on the row's device objects, so any caller
            // holding the same row sees the shortened text.
            if (options.UseShortDescription)
            {
                foreach (var device in data.Devices)
                    device.Description = StringUtils.ShortenDescription(device.Description);
            }
        }

        /// <summary>
        /// Core point-to-point data gathering WITHOUT description formatting.
        /// </summary>
        public PointToPointRow GetPointToPointDataCore(
            WorkingDbModel db,
            CircuitReportData circuit,
            PointToPointQueryOptions queryOptions,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var data = new PointToPointRow
            {
                Circuit = circuit
            };

            // Get all circuit IDs (including child circuits)
            var allCircuitIds = queryOptions.IncludeChildCircuits
                ? repository.GetAllCircuitIdsRecursive(db, circuit.CircuitId, cancellationToken)
                : new List<Guid> { circuit.CircuitId };

            // The device query below reads the IncludeChildCircuits flag directly instead of using
            // this list.
            data.AllCircuitIds = allCircuitIds;

            cancellationToken.ThrowIfCancellationRequested();
            // An empty column selection falls back to the default column set, so the device query
            // never receives an empty list from here.
            var columns = queryOptions.ReportColumns.Count > 0
                ? queryOptions.ReportColumns
                : PointToPointQueryOptions.DefaultReportColumns;

            data.Devices = repository.GetHierarchicalDeviceData(
                db,
                circuit.CircuitId,
                queryOptions.IncludeChildCircuits,
                columns,
                cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            // Calculation, card summary and cable data are always loaded for this circuit alone,
            // even when child circuits are included.
            data.Calculations = repository.GetCircuitCalculationDataForPTP(
                db,
                circuit.CircuitId,
                cancellationToken);

            // No cancellation check sits between this call and the cable lookup, so a cancellation
            // during them only takes effect at the next circuit in the caller's loop.
            data.CardSummary = repository.GetCardSummary(
                db,
                circuit.CircuitId,
                circuit.AssemblyConfigurationId,
                cancellationToken);

            data.Cable = repository.GetCableInfo(
                db,
                circuit.CableId,
                cancellationToken);

            return data;
        }
    }
}
