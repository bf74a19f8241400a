/*
 * Builds lump-sum reports for a set of circuits. The project's circuits, assembly configurations
 * and limits are first pre-loaded into the EF Core context and a report cache. The circuits are
 * then resolved through the voltage-drop repository. For each circuit it gathers devices,
 * calculations, card summary and cable data, fingerprints the raw data, applies formatting, and
 * records both a render item and a worksheet descriptor. All items are then sent to the
 * out-of-process writer in one render call. Progress advances from 5% during loading, through a
 * 10–80% band across the circuits, and reaches 100% at the end.
 */
using System.Diagnostics;
using jalnenex.Data;
using jalnenex.SQL;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.Data.Interfaces;
using BelveTix.Data.Utils;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using BelveTix.Reports.OutOfProcess;
using Microsoft.EntityFrameworkCore;

namespace BelveTix.Reports.Circuit;
public class LumpSumReport : CircuitReportBase, ILumpSumReport
{
    private readonly IVoltageDropReportRepository _repository;

    private readonly IDrawingFingerprintService _fingerprint;

    private readonly IReportWriterClient _writerClient;

    public LumpSumReport(IVoltageDropReportRepository repository, IDrawingFingerprintService fingerprint, IReportWriterClient writer)
    {
        _repository = repository;
        _fingerprint = fingerprint;
        _writerClient = writer;
    }

    /// <summary>
    /// Creates the report's <see cref="T:FireCAD.EntityCache.Core.ProjectCache" /> and
    /// pre-loads the circuits with their device tables and devices, the assembly
    /// configurations with their sub-part device tables, and all
    /// <see cref="T:jalnenex.workingdb.CircuitLimit" /> rows.
    /// </summary>
    public static ProjectCache LoadEntities(WorkingDbModel db)
    {
        // The context's change detection is left off after this method returns, so the caller's db
        // keeps this setting.
        db.ChangeTracker.AutoDetectChangesEnabled = false;
        DatabaseTimeoutConfig.SetContextTimeout(db, TimeoutType.Long);
        ProjectCache result = ReportCacheHelper.GetOrCreateReportCache(db);
        // Load runs the query and keeps nothing but the entities the context now tracks: circuits
        // with their entities table, its device table, and their circuit devices.
        EntityFrameworkQueryableExtensions.Load<jalnenex.workingdb.Circuit>(EntityFrameworkQueryableExtensions.Include<jalnenex.workingdb.Circuit, IList<CircuitDevice>>(EntityFrameworkQueryableExtensions.ThenInclude<jalnenex.workingdb.Circuit, EntitiesTable, DeviceTable>(EntityFrameworkQueryableExtensions.Include<jalnenex.workingdb.Circuit, EntitiesTable>(db.Circuits, (jalnenex.workingdb.Circuit c) => c.EntitiesTable), (EntitiesTable e) => e.DeviceTable), (jalnenex.workingdb.Circuit c) => c.CircuitDevices));
        EntityFrameworkQueryableExtensions.Load<AssemblyConfiguration>(EntityFrameworkQueryableExtensions.Include<AssemblyConfiguration, DeviceTable>(db.AssemblyConfigurations, (AssemblyConfiguration ac) => ac.DeviceTable_SubPartDeviceId));
        EntityFrameworkQueryableExtensions.Load<CircuitLimit>(db.CircuitLimits);
        return result;
    }

    public List<ReportWorksheet> GenerateLumpSumReports(WorkingDbModel db, LumpSumQueryOptions queryOptions, LumpSumFormattingOptions formattingOptions, IProgress<ReportProgress>? progress = null, CancellationToken cancellationToken = default(CancellationToken))
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        List<ReportWorksheet> list = new List<ReportWorksheet>();
        ReportProgress(progress, 5.0, "Loading project data...");
        ProjectCache cache = LoadEntities(db);
        ReportProgress(progress, 10.0, "Finding circuits...");
        List<CircuitSource> voltageDropSources = _repository.GetVoltageDropSources(db, cache, queryOptions.SelectedCircuitIds, cancellationToken);
        // Circuits from every source are flattened into one list, which fixes the processing order
        // and the worksheet order.
        List<CircuitReportData> circuits = voltageDropSources.SelectMany<CircuitSource, CircuitReportData>((CircuitSource cs) => cs.Circuits).ToList();
        int count = circuits.Count;
        // When no circuits are found, an empty list is returned and the writer is never called.
        if (count == 0)
        {
            ReportProgress(progress, 100.0, "No circuits found for Lump Sum");
            return list;
        }

        ReportProgress(progress, 10.0, $"Generating {count} Lump Sum report{((count > 1) ? "s" : string.Empty)}...", null, count);
        LumpSumRenderPayload lumpSumRenderPayload = new LumpSumRenderPayload();
        int index = 0;
        while (index < circuits.Count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CircuitReportData circuitReportData = circuits[index];
            // The 70% share is split evenly across the circuits. For example, with 4 circuits each
            // gets 17.5%, so index 2 reports 10 + 35 = 45%.
            double percentPerCircuit = 70.0 / count;
            double percentComplete = 10.0 + index * percentPerCircuit;
            // The ETA counts index + 1 as completed. For example, 6 s elapsed at index 2 of 4
            // gives 2 s per item times 1 remaining, so 2 s.
            TimeSpan? estimatedTimeRemaining = CalculateETA(stopwatch.Elapsed, index + 1, count);
            ReportProgress(progress, percentComplete, "Processing " + circuitReportData.SourceName + "...", index + 1, count, estimatedTimeRemaining);
            LumpSumRow lumpSumData = GetLumpSumDataCore(db, circuitReportData, queryOptions, cancellationToken);
            // The fingerprint is taken before formatting is applied, and it receives only the data
            // and the query options. Shortening descriptions therefore does not change the hash.
            int fingerprint = _fingerprint.CalculateLumpSumFingerprint(lumpSumData, queryOptions);
            ApplyOptionsToData(lumpSumData, formattingOptions);
            lumpSumRenderPayload.Items.Add(new LumpSumRenderItem
            {
                Data = lumpSumData,
                QueryOptions = queryOptions,
                Options = formattingOptions
            });
            // A circuit without a drawing id is recorded with Guid.Empty.
            list.Add(new ReportWorksheet
            {
                TableWidthUnits = (int)formattingOptions.OverallReportWidthUnits,
                SetDataformat = formattingOptions.SetPrecision,
                Type = ReportType.LumpSum,
                GeneratedAt = DateTime.UtcNow,
                DrawingId = (circuitReportData.DrawingId ?? Guid.Empty),
                EntityHandle = circuitReportData.EntityHandle,
                CircuitId = circuitReportData.CircuitId,
                WorksheetHashCode = fingerprint,
                PanelName = circuitReportData.PanelName,
                NodeName = circuitReportData.NodeName,
                CircuitName = circuitReportData.CircuitName,
                Options = queryOptions
            });
            index++;
        }

        ReportProgress(progress, 80.0, $"Writing {count} Lump Sum report{((count > 1) ? "s" : string.Empty)}...", null, count);
        // This check runs only after every circuit has been gathered, so a missing path fails
        // late, and nothing is rendered in that case.
        if (formattingOptions.SaveToFile && string.IsNullOrWhiteSpace(formattingOptions.OutputPath))
        {
            throw new InvalidOperationException("Lump-sum report has SaveToFile=true but no OutputPath was provided.");
        }

        // When SaveToFile is false, the output path is passed as null. The writer receives every
        // collected item together with the worksheet list in a single call.
        ReportWriterDispatch.Render(_writerClient, AlriMex.ReportContract.Protocol.ReportRenderKind.LumpSum, lumpSumRenderPayload, formattingOptions.SaveToFile ? formattingOptions.OutputPath : null, ReportWriterDispatch.MultiSheetSaveOptions, list, cancellationToken);
        ReportProgress(progress, 100.0, "Lump Sum report generation complete");
        return list;
    }

    /// <summary>
    /// Fetches one circuit's data and applies formatting to it, checking for cancellation before
    /// any query runs.
    /// </summary>
    private LumpSumRow ApplyOptionsToData(WorkingDbModel db, CircuitReportData circuit, LumpSumQueryOptions queryOptions, LumpSumFormattingOptions formattingOptions, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        LumpSumRow lumpSumRow = GetLumpSumDataCore(db, circuit, queryOptions, cancellationToken);
        ApplyOptionsToData(lumpSumRow, formattingOptions);
        return lumpSumRow;
    }

    private void ApplyOptionsToData(LumpSumRow data, LumpSumFormattingOptions options)
    {
        // Descriptions are changed in place, and only when short descriptions are requested.
        if (!options.UseShortDescription)
        {
            return;
        }

        foreach (LumpSumDevice device in data.Devices)
        {
            device.Description = StringUtils.ShortenDescription(device.Description);
        }
    }

    /// <summary>
    /// Core data-gathering logic (no formatting, no XLS).
    /// </summary>
    public LumpSumRow GetLumpSumDataCore(WorkingDbModel db, CircuitReportData circuit, LumpSumQueryOptions queryOptions, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        LumpSumRow result = new LumpSumRow
        {
            Circuit = circuit
        };
        // Without child circuits, the id list holds only this circuit. The same list is stored on
        // the row and used for device aggregation.
        List<Guid> circuitIds = (result.AllCircuitIds = (queryOptions.IncludeChildCircuits ? _repository.GetAllCircuitIdsRecursive(db, circuit.CircuitId, cancellationToken) : new List<Guid> { circuit.CircuitId }));
        cancellationToken.ThrowIfCancellationRequested();
        List<LumpSumDevice> aggregatedDeviceData = _repository.GetAggregatedDeviceData(db, circuitIds, queryOptions, cancellationToken);
        // Child handling runs only when the recursive lookup returned more than the single
        // circuit.
        if (queryOptions.IncludeChildCircuits && circuitIds.Count > 1)
        {
            // The first id is skipped as the circuit itself, and the remaining ids are read as
            // child circuits.
            List<Guid> idsInList = circuitIds.Skip(1).ToList();
            HashSet<string> childCircuitPartNumbers = new HashSet<string>();
            foreach (Guid childCircuitId in idsInList)
            {
                // Part numbers that are blank or start with "SUBPART" (ignoring case) are dropped
                // and deduplicated per child circuit. The HashSet then deduplicates them across
                // all children.
                List<string> partNumbers = (from d in DataHelper.GetCircuitDeviceDataSql(db, childCircuitId)
                    where !string.IsNullOrWhiteSpace(d.DynPartNo) && !d.DynPartNo.StartsWith("SUBPART", StringComparison.OrdinalIgnoreCase)
                    select d.DynPartNo).Distinct().ToList();
                foreach (string partNo in partNumbers)
                {
                    childCircuitPartNumbers.Add(partNo);
                    result.ChildCircuitPartNumbers.Add(partNo);
                }
            }

            foreach (LumpSumDevice device in aggregatedDeviceData)
            {
                // Matching is by part number alone. An aggregated device is flagged as coming from
                // a child circuit whenever any child circuit uses that part number, even if the
                // parent circuit also uses it.
                device.IsFromChildCircuit = childCircuitPartNumbers.Contains(device.PartNo);
            }
        }

        result.Devices = aggregatedDeviceData;
        cancellationToken.ThrowIfCancellationRequested();
        // Calculations, card summary and cable info come only from the top circuit's own ids, not
        // from its children.
        result.Calculations = _repository.GetCircuitCalculationData(db, circuit.CircuitId, cancellationToken);
        result.CardSummary = _repository.GetCardSummary(db, circuit.CircuitId, circuit.AssemblyConfigurationId, cancellationToken);
        result.Cable = _repository.GetCableInfo(db, circuit.CableId, cancellationToken);
        return result;
    }
}
