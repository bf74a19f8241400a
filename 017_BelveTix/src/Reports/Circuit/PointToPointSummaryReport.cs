/*
 * Builds one consolidated voltage-drop summary table. The repository returns sources whose
 * circuits need voltage-drop reports, and the shared point-to-point service supplies each
 * circuit's full data. That data is fingerprinted and flattened into one summary row per circuit.
 * The per-circuit fingerprints are folded into a single worksheet fingerprint, and the rows are
 * sent to the report writer through ReportWriterDispatch.Render. The worksheet metadata built here
 * is then returned. Cancellation is checked before the load and before each source and circuit,
 * and progress moves through fixed steps: 0, 10, 10–80 across the loop, 80, 85 and 100.
 */
using jalnenex.workingdb;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using BelveTix.Reports.OutOfProcess;
using AlriMex.ReportContract.Protocol;
using ReportCircuitSource = BelveTix.Reports.Circuit.Models.CircuitSource;
using ReportCircuitData = BelveTix.Reports.Circuit.Models.CircuitReportData;

namespace BelveTix.Reports.Circuit;

/// <summary>
/// Service for generating point-to-point summary reports as single consolidated tables.
/// Shows one row per circuit per source with all voltage drop calculations.
/// </summary>
public class PointToPointSummaryReport : CircuitReportBase, IPointToPointSummaryReport
{
    private readonly IVoltageDropReportRepository _repository;
    private readonly IPointToPointReport _pointToPointReport;
    private readonly IDrawingFingerprintService _fingerprintService;
    private readonly IReportWriterClient _writer;

    public PointToPointSummaryReport(
        IVoltageDropReportRepository repository,
        IPointToPointReport pointToPointReport,
        IDrawingFingerprintService fingerprintService,
        IReportWriterClient writer)
    {
        // All four dependencies are required, so a missing one fails at construction rather than
        // partway through report generation.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _pointToPointReport = pointToPointReport ?? throw new ArgumentNullException(nameof(pointToPointReport));
        _fingerprintService = fingerprintService ?? throw new ArgumentNullException(nameof(fingerprintService));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    /// <summary>
    /// Generates a consolidated point-to-point summary report with one row per circuit per source
    /// </summary>
    public ReportWorksheet GeneratePointToPointSummary(
        WorkingDbModel db,
        PointToPointQueryOptions queryOptions,
        PointToPointFormattingOptions formattingOptions,
        IProgress<ReportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before the repository query so that an already-cancelled token does no loading
        // at all.
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report(new ReportProgress { CurrentOperation = "Loading circuits...", PercentComplete = 0 });

        // Get all circuits that require voltage drop reports
        var circuitsRequiringVD = _repository.GetCircuitsRequiringVoltageDropReports(db, cancellationToken);
        // This counts entries of the returned collection, which are sources, and each source may
        // hold several circuits; processedCircuits below also advances once per source.
        var totalCircuits = circuitsRequiringVD.Count;

        progress?.Report(new ReportProgress { CurrentOperation = $"Processing {totalCircuits} circuits...", PercentComplete = 10 });

        var allRows = new List<PointToPointSummaryRow>();
        // circuitIds receives per-circuit fingerprints, while circuitSettingIds receives the
        // matching circuit Guids; both get exactly one entry per circuit, in the same order, so
        // they stay index-aligned.
        var circuitIds = new List<int>();
        var circuitSettingIds = new List<Guid>();
        var processedCircuits = 0;

        foreach (var circuitSource in circuitsRequiringVD)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var circuitData in circuitSource.Circuits)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Get the complete point-to-point data for this circuit using the shared PointToPointReport service
                var pointToPointData = _pointToPointReport.GetPointToPointDataCore(db, circuitData, queryOptions, cancellationToken);
                
                // The fingerprint depends on both the point-to-point data and the query options,
                // so the same circuit queried with different options yields a different value.
                var pointToPointHashCode = _fingerprintService.CalculatePointToPointFingerprint(pointToPointData, queryOptions);
                
                circuitIds.Add(pointToPointHashCode);
                circuitSettingIds.Add(circuitData.CircuitId);

                // Convert to summary row
                var summaryRow = ConvertToSummaryRow(pointToPointData, formattingOptions, circuitData, circuitSource);
                allRows.Add(summaryRow);
            }

            processedCircuits++;
            // Maps source progress onto the 10–80 range; with 4 sources the first pass gives 10 +
            // (int)(0.25 * 70) = 27 and the last gives 80. With zero sources the loop never runs,
            // so there is no division by zero.
            var progressPercent = 10 + (int)((double)processedCircuits / totalCircuits * 70);
            progress?.Report(new ReportProgress
            {
                CurrentOperation = $"Processed {processedCircuits}/{totalCircuits} circuits",
                PercentComplete = progressPercent
            });
        }

        // Reported even when the loop has already reached 80, so callers can see the same
        // percentage twice.
        progress?.Report(new ReportProgress { CurrentOperation = "Generating workbook...", PercentComplete = 80 });

        // The summary fingerprint is computed over the collected per-circuit fingerprints in
        // processing order, which follows the order the repository returned sources and circuits.
        var summaryHashCode = _fingerprintService.CalculatePointToPointSummaryFingerprint(circuitIds);
        progress?.Report(new ReportProgress { CurrentOperation = "Formatting...", PercentComplete = 85 });
        // Create worksheet metadata
        var worksheet = new ReportWorksheet
        {
            Type = ReportType.PointToPointSummary,
            WorksheetHashCode = summaryHashCode,
            CircuitIds = circuitSettingIds,
            GeneratedAt = DateTime.UtcNow,
            Options = queryOptions,
            SetDataformat = formattingOptions.SetPrecision,
            TableWidthUnits = (int)formattingOptions.OverallReportWidthUnits
        };

        // The list starts with the single worksheet and is passed to Render; the check after
        // rendering throws if the list is empty once Render returns.
        var allWorksheets = new List<ReportWorksheet> { worksheet };

        // Render through the report-writer service.
        ReportWriterDispatch.Render(
            _writer,
            ReportRenderKind.PointToPointSummary,
            new PointToPointSummaryRenderPayload
            {
                Rows = allRows,
                Options = formattingOptions,
                WorksheetName = "Summary"
            },
            formattingOptions.SaveToFile ? formattingOptions.OutputPath : null,
            new WorkbookSaveOptions(),
            allWorksheets,
            cancellationToken);

        if (allWorksheets.Count == 0)
        {
            throw new InvalidOperationException("Report writer produced no worksheets");
        }

        progress?.Report(new ReportProgress { CurrentOperation = "Report Finalized", PercentComplete = 100 });

        // Returns the metadata object built above, not an entry read back from the worksheet list.
        return worksheet;
    }

    /// <summary>
    /// Converts point-to-point data to a consolidated summary row
    /// </summary>
    private PointToPointSummaryRow ConvertToSummaryRow(PointToPointRow data, PointToPointFormattingOptions options, ReportCircuitData circuitData, ReportCircuitSource? circuitSource)
    {
        // Identity fields are taken from the point-to-point circuit data, not from circuitData.
        var summaryRow = new PointToPointSummaryRow
        {
            CircuitId = data.Circuit.CircuitId,
            DrawingId = data.Circuit.DrawingId,
            EntityHandle = data.Circuit.EntityHandle
        };
        
        // Extract source from the consolidated circuit data (use source device part number if available)
        summaryRow.Source = circuitSource != null && !string.IsNullOrEmpty(circuitSource.SourceDevicePartNo)
            ? $"{data.Circuit.PanelName} {circuitSource.SourceDevicePartNo}S"
            : data.Circuit.PanelName;
            
        // The label is built by the inherited BuildCircuitName from the node name and circuit name
        // with the configured delimiter, passing null for its first argument.
        summaryRow.Circuit = BuildCircuitName(null, data.Circuit.NodeName, data.Circuit.CircuitName, options.Delimiter);
        
        // Circuit settings from ReportCircuitData (now contains CircuitSettings data)
        summaryRow.PartNo = circuitData.CardPartNo ?? string.Empty;
        // Limits and thresholds come from circuitData (the circuit settings), whereas totals and
        // drops come from the computed point-to-point data.
        summaryRow.MaxCardCurrent = circuitData.CardCurrentLimit;
        
        // Card current summary
        summaryRow.TotalCardCurrent = data.CardSummary?.TotalCardRequiredCurrent ?? 0.0;
        
        // Circuit current summary
        summaryRow.MaxCircuitCurrent = circuitData.CurrentLimit;
        // When Calculations is null, every calculated circuit value falls back to 0.0, so a row is
        // still produced for that circuit.
        summaryRow.TotalCircuitCurrent = data.Calculations?.TotalCircuitCurrent ?? 0.0;
        summaryRow.SpareCircuitCurrent = data.Calculations?.SpareCircuitCurrent ?? 0.0;
        summaryRow.SpareCircuitCurrentPercent = data.Calculations?.SpareCircuitCurrentPercent ?? 0.0;
        
        // Wire specifications
        summaryRow.WireGauge = data.Cable?.AWG;
        // Unlike the numeric totals, wire gauge and resistance are left null when Cable is
        // missing.
        summaryRow.WireResistance = data.Cable?.ResistanceMft;
        
        // Circuit to EOL calculations
        summaryRow.TotalCircuitLength = data.Calculations?.TotalLength ?? 0.0;
        summaryRow.TotalCircuitResistance = data.Calculations?.TotalResistance ?? 0.0;
        summaryRow.StartingVoltage = data.Calculations?.StartVoltage ?? 0.0;
        
        // Voltage limits
        summaryRow.MinOperationalVoltage = circuitData.MinVoltage;
        summaryRow.WarnOperationalVoltage = circuitData.WarnVoltage;
        
        // Voltage drop calculations
        summaryRow.MaxVoltageDrop = data.Calculations?.TotalVoltageDrop ?? 0;
        // End-of-line voltage is start minus total drop; for example, 24.0 V start with a 3.5 V
        // drop gives 20.5 V. With no Calculations both terms are 0.
        summaryRow.EndOfLineVoltage = (data.Calculations?.StartVoltage ?? 0) - (data.Calculations?.TotalVoltageDrop ?? 0);
        summaryRow.VoltageDropPercent = data.Calculations?.TotalVoltageDropPercent ?? 0;
        
        // Set SourceGroup and CardGroup for formatting
        summaryRow.SourceGroup = $"{data.Circuit.PanelName}_{data.Circuit.EntityHandle}";
        // SourceGroup is keyed by panel and entity handle, and CardGroup by panel and assembly
        // configuration id. When that id is null, a fixed panel text is used instead, so every
        // circuit without an id on the same panel falls into one card group.
        summaryRow.CardGroup = $"{data.Circuit.PanelName}_{circuitData.AssemblyConfigurationId?.ToString() ?? "Fire Alarm Control Panel"}";
        
        // Calculate spare card current values
        if (summaryRow.MaxCardCurrent > 0 && summaryRow.TotalCardCurrent > 0)
        {
            // Spare card values are set only when both the limit and the total are positive;
            // otherwise they keep their defaults.
            summaryRow.SpareCardCurrent = summaryRow.MaxCardCurrent - summaryRow.TotalCardCurrent;
            // Stored as a fraction rather than a percentage; for example, a 2.0 A limit with 1.5 A
            // used gives a spare of 0.5 and a percent of 0.25.
            summaryRow.SpareCardCurrentPercent = summaryRow.SpareCardCurrent / summaryRow.MaxCardCurrent;
        }
        
        return summaryRow;
    }
}
