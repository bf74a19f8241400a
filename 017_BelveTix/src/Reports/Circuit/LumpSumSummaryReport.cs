/*
 * Builds the lump sum summary worksheet. For each circuit in each source group returned by the
 * repository, it fetches that circuit's lump sum data, fingerprints it and turns it into one
 * summary row. The collected fingerprints are combined into one worksheet hash, and the rows are
 * sent to the out-of-process writer for rendering. The method then returns the worksheet that
 * describes the result. Progress runs from 0 to 100, with 10 to 80 spread over the source groups,
 * and cancellation is checked before each group and each circuit and passed on to every call.
 */
using BelveTix.Data.Interfaces;
using jalnenex.workingdb;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.Reports.OutOfProcess;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Models;
using BelveTix.Reports.Interfaces;
using System.Threading;
using BelveTix.Reports.Circuit.Models;

namespace BelveTix.Reports.Circuit
{
    public class LumpSumSummaryReport : CircuitReportBase, ILumpSumSummaryReport
    {
        private readonly IVoltageDropReportRepository _repository;
        private readonly ILumpSumReport _lumpSumReport;
        private readonly IDrawingFingerprintService _fingerprintService;
private readonly IReportWriterClient _writer;

        /// <summary>
        /// All four dependencies are required; a null one throws ArgumentNullException here, so
        /// later code uses the fields without checks.
        /// </summary>
        public LumpSumSummaryReport(
            IVoltageDropReportRepository repository,
            ILumpSumReport lumpSumReport,
            IDrawingFingerprintService fingerprintService,
IReportWriterClient writer)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _lumpSumReport = lumpSumReport ?? throw new ArgumentNullException(nameof(lumpSumReport));
            _fingerprintService = fingerprintService ?? throw new ArgumentNullException(nameof(fingerprintService));
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        public ReportWorksheet GenerateLumpSumSummary(
            WorkingDbModel db,
            LumpSumQueryOptions queryOptions,
            LumpSumFormattingOptions formattingOptions,
            IProgress<ReportProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report(new ReportProgress { CurrentOperation = "Building lump sum query...", PercentComplete = 0 });

            // Get circuits requiring voltage drop reports
              var circuitGroups = _repository.GetCircuitsRequiringVoltageDropReports(db, cancellationToken);
              // This counts source groups, not individual circuits, so progress advances once per
              // group however many circuits the group holds.
              var totalCircuits = circuitGroups.Count;
              progress?.Report(new ReportProgress { CurrentOperation = $"Collecting data for {totalCircuits} circuit sources...", PercentComplete = 10 });

            var summaryRows = new List<LumpSumSummaryRow>();
            // The fingerprint list and the circuit id list are appended together for each circuit,
            // so their entries stay in the same order as the summary rows.
            var lumpSumFingerprints = new List<int>();
            var circuitIds = new List<Guid>();
            int processedCount = 0;
            foreach (var circuitGroup in circuitGroups)
            {
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var circuit in circuitGroup.Circuits)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Generate lump sum data using existing report
                    var singleCircuitOptions = queryOptions;
                    // The same query options object is passed for every circuit, and each call
                    // handles exactly one circuit.
                    var lumpSumData = _lumpSumReport.GetLumpSumDataCore(db, circuit, singleCircuitOptions, cancellationToken);

                    // Calculate fingerprint for this circuit's data
                    var fingerprint = _fingerprintService.CalculateLumpSumFingerprint(lumpSumData, queryOptions);
                    lumpSumFingerprints.Add(fingerprint);
                    circuitIds.Add(circuit.CircuitId);

                    // Create summary row
                    var summaryRow = CreateSummaryRow(lumpSumData, formattingOptions, circuitGroup);
                    summaryRows.Add(summaryRow);
                }

                processedCount++;
                // Maps finished groups onto 10 to 80 percent. With 3 groups, the first gives 10 +
                // (int)(1/3 × 70) = 33 and the last gives 80. With no groups the loop never runs,
                // so the division by a zero count is never reached.
                var percentComplete = 10 + (int)((double)processedCount / totalCircuits * 70);
                progress?.Report(new ReportProgress
                {
                    CurrentOperation = $"Processed {processedCount} of {totalCircuits} circuit sources...",
                    PercentComplete = percentComplete
                });
            }

            progress?.Report(new ReportProgress { CurrentOperation = "Generating lump sum summary...", PercentComplete = 80 });

              // Calculate overall fingerprint
              var overallFingerprint = _fingerprintService.CalculateLumpSumSummaryFingerprint(lumpSumFingerprints);
              progress?.Report(new ReportProgress { CurrentOperation = "Generating worksheet hash...", PercentComplete = 85 });
              var worksheet = new ReportWorksheet
              {
                  Type = ReportType.LumpSumSummary,
                  WorksheetHashCode = overallFingerprint,
                  CircuitIds = circuitIds,
                  GeneratedAt = DateTime.UtcNow,
                  Options = queryOptions,
                  SetDataformat = formattingOptions.SetPrecision,
                  TableWidthUnits = (int)formattingOptions.OverallReportWidthUnits
              };

              // Render in the out-of-process writer host.
              var worksheets = new List<ReportWorksheet> { worksheet };
              // The rows reach the writer only through the payload. The output path is passed only
              // when SaveToFile is set, and null is passed otherwise. The worksheets list is
              // handed to the call and checked for emptiness afterwards.
              ReportWriterDispatch.Render(_writer,
                  AlriMex.ReportContract.Protocol.ReportRenderKind.LumpSumSummary,
                  new LumpSumSummaryRenderPayload
                  {
                      Rows = summaryRows,
                      Options = formattingOptions,
                      WorksheetName = "LSR"
                  },
                  formattingOptions.SaveToFile ? formattingOptions.OutputPath : null,
                  new AlriMex.ReportContract.Protocol.WorkbookSaveOptions(),
                  worksheets,
                  cancellationToken);

              // If the list comes back empty, the method fails here instead of reporting
              // completion. Otherwise it returns the locally built worksheet, not an item read
              // back from the list.
              if (worksheets.Count == 0) throw new InvalidOperationException("Report writer returned no worksheets.");

            progress?.Report(new ReportProgress { CurrentOperation = "Lump sum generation complete", PercentComplete = 100 });

            return worksheet;
        }

        /// <summary>
        /// Copies identity fields from the circuit. Wherever CardSummary or Calculations is null
        /// the figure falls back to 0, while cable gauge and resistance stay null. The source label
        /// adds the source device part number when one is present: panel P1 with part X-100 gives
        /// "P1 (X-100)", and otherwise the label is just "P1".
        /// </summary>
        private LumpSumSummaryRow CreateSummaryRow(LumpSumRow data, LumpSumFormattingOptions options, CircuitSource? source)
        {
            var row = new LumpSumSummaryRow
            {
                CircuitId = data.Circuit.CircuitId,
                DrawingId = data.Circuit.DrawingId,
                EntityHandle = data.Circuit.EntityHandle
            };
            row.Source = source != null && !string.IsNullOrEmpty(source.SourceDevicePartNo)
                ? $"{data.Circuit.PanelName} ({source.SourceDevicePartNo})"
                : data.Circuit.PanelName;
            // Passes null as the first part, along with the configured delimiter, to the
            // base-class name builder.
            row.Circuit = BuildCircuitName(null, data.Circuit.NodeName, data.Circuit.CircuitName, options.Delimiter);
            row.PartNo = data.Circuit.CardPartNo ?? string.Empty;
            row.MaxCardCurrent = data.Circuit.CardCurrentLimit;
            row.TotalCardCurrent = data.CardSummary?.TotalCardRequiredCurrent ?? 0;
            row.MaxCircuitCurrent = data.Circuit.CurrentLimit;
            row.TotalCircuitCurrent = data.Calculations?.TotalCircuitCurrent ?? 0;
            row.SpareCircuitCurrent = data.Calculations?.SpareCircuitCurrent ?? 0;
            row.SpareCircuitCurrentPercent = data.Calculations?.SpareCircuitCurrentPercent ?? 0;
            row.WireGauge = data.Cable?.AWG;
            row.WireResistance = data.Cable?.ResistanceMft;
            row.TotalCircuitLength = data.Calculations?.TotalLength ?? 0;
            row.TotalCircuitResistance = data.Calculations?.TotalResistance ?? 0;
            row.StartingVoltage = data.Calculations?.StartVoltage ?? 0;
            row.MinOperationalVoltage = data.Circuit.MinVoltage;
            row.WarnOperationalVoltage = data.Circuit.WarnVoltage;
            row.MaxVoltageDrop = data.Calculations?.TotalVoltageDrop ?? 0;
            // End-of-line voltage is start voltage minus total drop, each taken as 0 when missing:
            // a 24 V start and a 1.5 V drop give 22.5 V.
            row.EndOfLineVoltage = (data.Calculations?.StartVoltage ?? 0) - (data.Calculations?.TotalVoltageDrop ?? 0);
            row.VoltageDropPercent = data.Calculations?.TotalVoltageDropPercent ?? 0;

            // Set grouping properties
            row.SourceGroup = $"{data.Circuit.PanelName}-{data.Circuit.EntityHandle}";
            // Rows share a card group when they have the same panel and assembly configuration id;
            // circuits without an id fall into the panel's "No Card" group.
            row.CardGroup = $"{data.Circuit.PanelName}-{data.Circuit.AssemblyConfigurationId?.ToString() ?? "No Card"}";

            // Calculate spare card current from summary totals
            if (row.MaxCardCurrent > 0 && row.TotalCardCurrent > 0) row.SpareCardCurrent = row.MaxCardCurrent - row.TotalCardCurrent;
              // This is set under the same condition as the spare current above, so both keep
              // their defaults unless the card limit and the card load are both positive. The
              // result is a fraction of the limit: a limit of 3 and a load of 1.2 give a spare of
              // 1.8 and 0.6. A load above the limit makes both values negative.
              if(row.MaxCardCurrent > 0 && row.TotalCardCurrent > 0) row.SpareCardCurrentPercent = row.SpareCardCurrent / row.MaxCardCurrent;

            return row;
        }
    }
}
