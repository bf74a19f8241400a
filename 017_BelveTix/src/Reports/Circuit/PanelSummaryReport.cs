/*
 * Turns a set of fire alarm battery sources into panel summary worksheets. The generator fetches
 * the sources and builds one row per source through GetPanelSummaryDataCore. It fingerprints each
 * row, applies the battery-calc derived data, and queues it in one render payload next to a
 * matching worksheet descriptor. Rendering happens in a single writer call after every row is
 * collected, and payload items and worksheets share the same index order. Circuit and card lookups
 * read only the model's Local collections, so they see only entities the context already tracks.
 */
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using AlriMex.EntityCache.Core;
using AlriMex.ReportContract.Protocol;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Circuit.Models.PanelSummary;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using BelveTix.Reports.OutOfProcess;
using System.Diagnostics;

namespace BelveTix.Reports.Circuit
{
    /// <summary>
    /// Generates the panel summary report: one worksheet per FireAlarm assembly found in the
    /// project's Circuit cards. Each worksheet combines a battery-calc header
    /// with the per-circuit voltage- and decibel-drop blocks that feed off it.
    /// </summary>
    public class PanelSummaryReport : CircuitReportBase, IPanelSummaryReport
    {
        private readonly IBatteryCalcRepository batteryRepository;
        private readonly IVoltageDropReportRepository voltageRepository;
        private readonly IDecibelLossReportRepository decibelRepository;
        /// <summary>
        /// Serves twice per source: it supplies the header row inside GetPanelSummaryDataCore and
        /// later fills its derived data in the generator loop.
        /// </summary>
        private readonly IBatteryCalcReport batteryCalcReport;
        private readonly IDrawingFingerprintService fingerprint;
        private readonly BelveTix.Reports.OutOfProcess.IReportWriterClient _writer;
        public PanelSummaryReport(
            IBatteryCalcRepository batteryRepository,
            IVoltageDropReportRepository voltageRepository,
            IDecibelLossReportRepository decibelRepository,
            IBatteryCalcReport batteryCalcReport,
            IDrawingFingerprintService fingerprint,
            BelveTix.Reports.OutOfProcess.IReportWriterClient writer)
        {
            this.batteryRepository = batteryRepository;
            this.voltageRepository = voltageRepository;
            this.decibelRepository = decibelRepository;
            this.batteryCalcReport = batteryCalcReport;
            this.fingerprint = fingerprint;
            _writer = writer;
        }

        /// <summary>
        /// Load() pulls each set into the context so the Local lookups made while building rows can
        /// find cables, limits and the battery-calc entities; call it on the same model before
        /// generating.
        /// </summary>
        public static void LoadEntities(WorkingDbModel db)
        {
            BatteryCalcReport.LoadEntities(db);
            db.Cables.Load();
            db.CircuitLimits.Load();
        }

        public List<ReportWorksheet> GeneratePanelSummaryReports(
            WorkingDbModel db,
            PanelSummaryQueryOptions queryOptions,
            PanelSummaryFormattingOptions formattingOptions,
            IProgress<ReportProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            var worksheets = new List<ReportWorksheet>();

            ReportProgress(progress, 5, "Loading project cache");
            var cache = ReportCacheHelper.GetOrCreateReportCache(db);
            // Overwrites the value on the caller's options object, so the fingerprint and the
            // battery-calc formatting below both use the resolved minutes.
            formattingOptions.BatteryCalcAlarmMinutes = BatteryAlarmTime.Effective(formattingOptions.BatteryCalcAlarmMinutes, db);

            ReportProgress(progress, 10, "Finding FireAlarm assemblies");
            var batteryDbSources = batteryRepository.GetBatterySources(db, cache, queryOptions.SelectedPanels, cancellationToken);

            var sourceCount = batteryDbSources.Count;
            // With no sources the writer is never called, so no file is written even when
            // SaveToFile is set.
            if (sourceCount == 0)
            {
                ReportProgress(progress, 100, "No assemblies detected");
                return worksheets;
            }

            // For 1 source this reads "Found 1 assembly"; for 3 it reads "Found 3 assemblies".
            ReportProgress(progress, 10, $"Found {sourceCount} assembl{(sourceCount > 1 ? "ies" : "y")}", totalItems: sourceCount);

            // Collect rows for every source first, then hand the whole payload to the writer in a
            // single call.
            var payload = new PanelSummaryRenderPayload();

            for (int i = 0; i < batteryDbSources.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var source = batteryDbSources[i];
                // The loop spreads progress over the 10–80 band; with 4 sources each step is 17.5,
                // so the sources report 10, 27.5, 45 and 62.5.
                var sourcePerc = 70.0 / sourceCount;
                var currentPerc = 10 + (i * sourcePerc);

                // Counts the current source as done (i + 1) even though its work is only starting.
                var itemEta = CalculateETA(sw.Elapsed, i + 1, sourceCount);
                ReportProgress(progress, currentPerc, $"Reading circuits: {source.DeviceLabel ?? source.PartNo}", i + 1, sourceCount, itemEta);

                var row = GetPanelSummaryDataCore(db, source, queryOptions, cancellationToken);

                // The fingerprint is taken before ApplyBatteryCalcDerivedData runs, so it hashes
                // the row without the derived values; reordering these calls changes the hash
                // input.
                var worksheetHashCode = fingerprint.CalculatePanelSummaryFingerprint(row, queryOptions, formattingOptions.BatteryCalcAlarmMinutes);

                batteryCalcReport.ApplyBatteryCalcDerivedData(row.BatteryCalc, source, formattingOptions.ToBatteryCalcFormattingOptions());

                payload.Items.Add(new PanelSummaryRenderItem
                {
                    Data = row,
                    AssemblyTotalAvailableCurrent = source.AssemblyTotalAvailableCurrent,
                    UsePointToPointCalc = queryOptions.UsePointToPointCalc,
                    Options = formattingOptions,
                });

                // One descriptor per source, in the same position as its payload item; each gets
                // its own UtcNow timestamp.
                worksheets.Add(new ReportWorksheet
                {
                    TableWidthUnits = (int)formattingOptions.OverallReportWidthUnits,
                    SetDataformat = formattingOptions.SetPrecision,
                    Type = ReportType.PanelSummary,
                    GeneratedAt = DateTime.UtcNow,
                    DrawingId = row.BatteryCalc.DrawingId,
                    EntityHandle = row.BatteryCalc.EntityHandle,
                    WorksheetHashCode = worksheetHashCode,
                    PanelName = row.BatteryCalc.SourceName,
                    CircuitIds = row.BatteryCalc.Circuits.Select(c => c.CircuitId).ToList(),
                    Options = queryOptions
                });
            }

            ReportProgress(progress, 80, $"Rendering {sourceCount} worksheet{(sourceCount > 1 ? "s" : "")}", totalItems: sourceCount);

            // If SaveToFile is set with a blank or whitespace path, this throws after all rows
            // were built and nothing is rendered; without SaveToFile a null path is passed.
            var saveToFile = formattingOptions.SaveToFile && !string.IsNullOrWhiteSpace(formattingOptions.OutputPath);
            if (formattingOptions.SaveToFile && !saveToFile)
                throw new InvalidOperationException("Save to file is enabled, but the output path is empty.");

            ReportWriterDispatch.Render(
                _writer,
                ReportRenderKind.PanelSummary,
                payload,
                saveToFile ? formattingOptions.OutputPath : null,
                ReportWriterDispatch.MultiSheetSaveOptions,
                worksheets,
                cancellationToken);

            ReportProgress(progress, 100, "Report complete");
            return worksheets;
        }

        /// <summary>
        /// Builds the header first, then one detail per circuit in header order, then one card
        /// entry per distinct AssemblyConfigurationId on those circuits.
        /// </summary>
        public PanelSummaryRow GetPanelSummaryDataCore(
            WorkingDbModel db,
            BatterySourceInfo source,
            PanelSummaryQueryOptions queryOptions,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The battery calc header supplies the source metadata columns
            // (SourceName, SerialNo, FALF, AssemblyTotalAvailableCurrent).
            var batteryCalc = batteryCalcReport.GetBatteryCalcDataCore(db, source,
                queryOptions.ToBatteryCalcQueryOptions(), cancellationToken);

            var row = new PanelSummaryRow
            {
                BatteryCalc = batteryCalc,
            };

            // Circuits are looked up in the already loaded local set of the model.
            foreach (var circuit in batteryCalc.Circuits)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A circuit missing from Local yields null here; both include flags then fall back
                // to false and the cable lookup gets a null id.
                var dbCircuit = db.Circuits.Local.FirstOrDefault(c => c.CircuitId == circuit.CircuitId);

                var detail = new PanelSummaryCircuitDetail
                {
                    CircuitId = circuit.CircuitId,
                    IncludeVoltageDrop = dbCircuit?.GenerateCircuitReport ?? false,
                    IncludeDecibelLoss = dbCircuit?.IncludeInDecibelLossReport ?? false,
                };

                // Empty circuits keep null calculations and no sub-circuit names, but still
                // receive cable info below.
                if (!circuit.IsEmpty)
                {
                    detail.Calculations = queryOptions.UsePointToPointCalc
                        ? voltageRepository.GetCircuitCalculationDataForPTP(db, circuit.CircuitId, cancellationToken)
                        : voltageRepository.GetCircuitCalculationData(db, circuit.CircuitId, cancellationToken);

                    detail.DecibelCalculations = decibelRepository.GetCircuitCalculationData(db, circuit.CircuitId, cancellationToken);

                    // The recursive id list includes the circuit itself, which is removed so it is
                    // not listed as its own sub-circuit; ids with no local circuit or no display
                    // name are dropped, and names are deduplicated and sorted.
                    var subCircuitIds = ((ICircuitReportRepository)voltageRepository).GetAllCircuitIdsRecursive(db, circuit.CircuitId, cancellationToken);
                    // Example: circuit 7 returns ids [7, 9, 9, 12]; 7 is dropped, 9 resolves twice
                    // and Distinct keeps its name once, and 12 is dropped if it is not in Local.
                    detail.SubCircuitNames = subCircuitIds
                        .Where(id => id != circuit.CircuitId)
                        .Select(id => db.Circuits.Local.FirstOrDefault(c => c.CircuitId == id))
                        .Where(c => c?.DisplayName is not null)
                        .Select(c => c!.DisplayName!)
                        .Distinct()
                        .OrderBy(t => t)
                        .ToList();
                }

                // The cast throws InvalidCastException if the injected voltage repository does not
                // also implement ICircuitReportRepository; the same holds for the other casts.
                detail.Cable = ((ICircuitReportRepository)voltageRepository).GetCableInfo(db, dbCircuit?.CableId, cancellationToken);

                row.CircuitDetails.Add(detail);
            }

            // Distinct keeps null as its own group, so circuits without a card configuration still
            // produce one card entry.
            var distinctCardIds = batteryCalc.Circuits
                .Select(c => c.AssemblyConfigurationId)
                .Distinct()
                .ToList();

            foreach (var cardId in distinctCardIds)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var card = new PanelSummaryCardInfo
                {
                    AssemblyConfigurationId = cardId,
                };

                // For a null id the part number, node name and capacity fields stay null, and only
                // the used values are filled.
                if (cardId.HasValue)
                {
                    var cardConfig = db.AssemblyConfigurations.Local
                        .FirstOrDefault(ac => ac.AssemblyConfigurationId == cardId.Value);
                    card.CardPartNo = cardConfig?.DeviceTable_SubPartDeviceId?.PartNo;
                    card.NodeName = cardConfig?.NodeName;
                    card.AvailableWatts = cardConfig?.DeviceTable_SubPartDeviceId?.AssemblyTotalAvailableWatts;
                    card.AvailableCurrent = cardConfig?.DeviceTable_SubPartDeviceId?.AssemblyTotalAvailableCurrent;
                }

                // Cannot fail to find a match, because every cardId came from these same circuits;
                // the first circuit on the card stands in for the whole card in GetCardSummary.
                var firstCircuitOnCard = batteryCalc.Circuits.First(c => c.AssemblyConfigurationId == cardId);
                var cardSummary = ((ICircuitReportRepository)voltageRepository).GetCardSummary(db, firstCircuitOnCard.CircuitId, cardId, cancellationToken);

                card.UsedWatts = cardSummary.TotalCardWatts;
                card.UsedAmps = CardUsedAmps(cardSummary);

                row.Cards.Add(card);
            }

            return row;
        }

        // FireAlarm-card amps column ("Used"): the larger of the card's standby and required current.
        public static double CardUsedAmps(CardSummary? cardSummary)
        {
            // A missing summary reports 0 used amps instead of throwing.
            if (cardSummary == null) return 0;

            // Example: standby 0.4 A and required 1.2 A give 1.2 A used.
            return Math.Max(cardSummary.TotalCardStandbyCurrent, cardSummary.TotalCardRequiredCurrent);
        }
    }
}
