/*
 * Builds battery calculation worksheets for panels that carry batteries. It finds the battery
 * sources, loads each source's own component, its assembly components and its circuits with their
 * device groups, works out the current totals and the required amp-hours, and hands every row to
 * the report writer in one render call. GenerateBatteryCalcReports drives the run, reports
 * progress from 5% to 100% and checks cancellation for each battery. GetBatteryCalcDataCore
 * assembles the raw row, and ApplyBatteryCalcDerivedData then fills the totals from it.
 * Discharge-stage multipliers are read once per run and passed down, while limit-type factors are
 * rebuilt for each battery from the shared report cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using jalnenex;
using jalnenex.Data;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using AlriMex.ReportContract.Protocol;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using BelveTix.Reports.OutOfProcess;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace BelveTix.Reports.Circuit;

public partial class BatteryCalcReport(
    IBatteryCalcRepository repository,
    IVoltageDropReportRepository circuitRepository,
    IDrawingFingerprintService fingerprint,
    IReportWriterClient writer) : CircuitReportBase, IBatteryCalcReport
{
    /// <summary>
    /// Dependencies come from the primary constructor. The battery repository supplies sources and
    /// assembly components, the voltage-drop repository supplies circuits and devices, the
    /// fingerprint service hashes each row, and the writer client renders the payload.
    /// </summary>
    private readonly IBatteryCalcRepository _batteryCalcRepository = repository;
    private readonly IVoltageDropReportRepository _voltageDropRepository = circuitRepository;
    private readonly IDrawingFingerprintService _drawingFingerprintService = fingerprint;
    private readonly IReportWriterClient _writer = writer;
    /// <summary>
    /// Pre-loads all entities needed for battery calculation report generation.
    /// This is a performance optimization that should be called once before generating reports.
    /// </summary>
    public static void LoadEntities(WorkingDbModel db)
    {
        // Disable change tracking - read-only report queries don't need it
        db.ChangeTracker.AutoDetectChangesEnabled = false;

        // Report queries run under the report-level timeout
        DatabaseTimeoutConfig.SetContextTimeout(db, TimeoutType.Report);

        // Create the shared report cache once
        ReportCacheHelper.GetOrCreateReportCache(db);

        // Batch-load all entities needed for battery calc to minimize N+1 queries
        db.Circuits
            .Include(c => c.EntitiesTable)
            .ThenInclude(e => e.DeviceTable)
            .Include(c => c.CircuitDevices)
            .Include(c => c.AssemblyConfiguration)
            .Include(c => c.CircuitLimits).Load();

        // Load() only brings the rows into the context and discards the result. EF Core then fixes
        // up navigation properties between tracked instances, so later reads in the same context
        // find the related rows already present.
        db.EntitiesTables
            .Include(e => e.DeviceTable).Load();

        db.AssemblyConfigurations
            .Include(w => w.DeviceTable_SubPartDeviceId).Load();

        // The whole device table is loaded, which also covers devices that are not reached through
        // a circuit or an entity row.
        db.DeviceTables.Load();
    }


    /// <summary>
    /// Returns one worksheet per battery source, in the order the repository returns them. When no
    /// source is found, the list comes back empty and the writer is never called.
    /// </summary>
    public List<ReportWorksheet> GenerateBatteryCalcReports(
        WorkingDbModel db,
        BatteryCalcQueryOptions queryOptions,
        BatteryCalcFormattingOptions formattingOptions,
        IProgress<ReportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var worksheets = new List<ReportWorksheet>();

        // Step 1: Load cache (5%)
        ReportProgress(progress, 5, "Loading project data...");
        // The same cache instance is handed to the repository when it looks up battery sources.
        var cache = ReportCacheHelper.GetOrCreateReportCache(db);

        // Step 2: Resolve the effective alarm time for this project
        formattingOptions.BatteryCalcAlarmMinutes =
            BatteryAlarmTime.Effective(formattingOptions.BatteryCalcAlarmMinutes, db);

        // Step 3: Find batteries (10%)
        ReportProgress(progress, 10, "Finding battery panels...");
        // SelectedPanels narrows the sources. BatteryCalcAlarmMinutes has just been overwritten on
        // the caller's options object, so the caller sees the resolved value after this method
        // returns.
        var batterySources = _batteryCalcRepository.GetBatterySources(
            db,
            cache,
            queryOptions.SelectedPanels,
            cancellationToken);

        var totalBatteries = batterySources.Count;
        // With no batteries the method jumps straight to 100% and returns. Nothing is rendered, so
        // no file is written even when SaveToFile is set.
        if (totalBatteries == 0)
        {
            ReportProgress(progress, 100, "No batteries found");
            return worksheets;
        }

        // Step 4: Process batteries (10-80%)
        ReportProgress(progress, 10, $"Processing {totalBatteries} battery panel{(totalBatteries > 1 ? "s" : "")}...", null, totalBatteries);

        // One render payload for the whole run
        var renderPayload = new BatteryCalcRenderPayload();

        // Discharge-stage multipliers are project-wide, so they are resolved once
        var stageMultipliers = LoadStageMultipliers(db);

        // Each pass builds one row, one render item and one worksheet, so payload Items and the
        // worksheet list stay index-aligned.
        for (var index = 0; index < batterySources.Count; index++)
        {
            // Cancellation throws out of the loop before anything is rendered, so the rows already
            // built are dropped.
            cancellationToken.ThrowIfCancellationRequested();

            // batteryProgress spreads the loop over 10-80%. With four batteries, indexes 0 to 3
            // report 10, 27.5, 45 and 62.5, and 80 is reached only at the finalize step.
            var batterySource = batterySources[index];

            // Calculate progress consistently for each battery
            var batteryProgress = 10 + ((double)index / totalBatteries * 70);
            // index + 1 is passed as the count of batteries processed so far, together with the
            // total, for the time estimate.
            var eta = CalculateETA(stopwatch.Elapsed, index + 1, totalBatteries);
            ReportProgress(
                progress,
                batteryProgress,
                $"Processing {batterySource.DeviceLabel ?? batterySource.PartNo}...",
                index + 1,
                totalBatteries,
                eta);

            // The row's totals are computed here from the full device groups. The alarm minutes
            // used here, and later in the fingerprint, are the value resolved by
            // BatteryAlarmTime.Effective above.
            var calcData = GetBatteryCalcData(db, batterySource, queryOptions, formattingOptions, stageMultipliers, cancellationToken);

            // Build worksheet
            var fingerprintHash = _drawingFingerprintService.CalculateBatteryCalcFingerprint(
                calcData,
                queryOptions,
                formattingOptions.BatteryCalcAlarmMinutes);

            // Filter out circuits with no totals if ShowOnlyCurrentTotals is enabled
            if (formattingOptions.ShowOnlyCurrentTotals)
            {
                // This runs after the totals and after the fingerprint, so both reflect the
                // uncollapsed device groups. Only the rendered rows show the single collapsed
                // group.
                FilterCircuitsWithNoTotals(calcData.Circuits);
            }

            // Every item shares the same formattingOptions instance.
            renderPayload.Items.Add(new BatteryCalcRenderItem
            {
                Data = calcData,
                Options = formattingOptions
            });

            // The worksheet records the query options and the fingerprint hash, and the writer
            // dispatch receives this list alongside the payload.
            worksheets.Add(new ReportWorksheet
            {
                TableWidthUnits = (int)formattingOptions.OverallReportWidthUnits,
                SetDataformat = formattingOptions.SetPrecision,
                Type = ReportType.BatteryCalc,
                GeneratedAt = DateTime.UtcNow,
                DrawingId = calcData.DrawingId,
                EntityHandle = calcData.EntityHandle,
                WorksheetHashCode = fingerprintHash,
                PanelName = calcData.SourceName,
                Options = queryOptions
            });
        }

        // Step 5: Finalize (80-100%)
        ReportProgress(progress, 80, $"Rendering {totalBatteries} battery calc worksheet{(totalBatteries > 1 ? "s" : "")}...", null, totalBatteries);

        // Single writer round trip for all worksheets
        RenderBatteryCalcPayload(renderPayload, formattingOptions, worksheets, cancellationToken);

        ReportProgress(progress, 100, "Battery calc report complete");
        return worksheets;
    }

    /// <summary>
    /// Sends the whole payload in one ReportWriterDispatch.Render call, using the multi-sheet save
    /// options.
    /// </summary>
    private void RenderBatteryCalcPayload(
        BatteryCalcRenderPayload payload,
        BatteryCalcFormattingOptions formatting,
        List<ReportWorksheet> worksheets,
        CancellationToken cancellationToken)
    {
        // This check runs only after every battery has been processed. A missing OutputPath
        // therefore fails after all the data work, and no worksheets are returned.
        if (formatting.SaveToFile && string.IsNullOrWhiteSpace(formatting.OutputPath))
        {
            throw new InvalidOperationException("OutputPath must be provided when SaveToFile is true.");
        }

        // A path is passed only when saving is requested; otherwise null is passed.
        ReportWriterDispatch.Render(
            _writer,
            ReportRenderKind.BatteryCalc,
            payload,
            formatting.SaveToFile ? formatting.OutputPath : null,
            ReportWriterDispatch.MultiSheetSaveOptions,
            worksheets,
            cancellationToken);
    }

    /// <summary>
    /// Loads calculation data for a battery including components, circuits, and devices.
    /// </summary>
    private BatteryCalcRow GetBatteryCalcData(
        WorkingDbModel db,
        BatterySourceInfo source,
        BatteryCalcQueryOptions queryOptions,
        BatteryCalcFormattingOptions formattingOptions,
        IReadOnlyDictionary<Guid, (double? Standby, double? Alarm)> stageTemplateMultipliers,
        CancellationToken cancellationToken)
    {
        // The order matters: the core load fills Components and Circuits, and the derived step
        // reads both to compute totals and sizes.
        cancellationToken.ThrowIfCancellationRequested();

        var data = GetBatteryCalcDataCore(db, source, queryOptions, stageTemplateMultipliers, cancellationToken);

        // This can be called directly on a row returned by GetBatteryCalcDataCore. It reassigns
        // the totals and lists rather than adding to old values.
        ApplyBatteryCalcDerivedData(data, source, formattingOptions);

        return data;
    }

    /// <summary>
    /// Aggregated totals derived from a battery's already-loaded circuits: available and
    /// recommended battery size, battery-box capacities and the card-spare currents.
    /// </summary>
    public void ApplyBatteryCalcDerivedData(
        BatteryCalcRow data,
        BatterySourceInfo source,
        BatteryCalcFormattingOptions? formattingOptions)
    {
        // Set available battery sizes from assembly configuration
        data.AvailableBatterySizes = ParseBatterySizes(source.AssemblyBatterySizeList);

        // Set battery box capacities from assembly configuration
        data.BatteryBoxCapacities = ParseBatterySizes(source.AssemblyBatteryBoxCapacity);

        // Card-spare currents per assembly configuration
        CalculateCardSpareCurrents(data.Circuits);

        // Totals start from the battery and assembly components. Because they are assigned here,
        // any earlier totals on the row are replaced, not added to.
        data.TotalStandbyCurrent = data.Components.Sum(c => c.StandbyCurrent);
        data.TotalAlarmCurrent = data.Components.Sum(c => c.AlarmCurrent);

        // Sum totals from circuits
        foreach (var circuit in data.Circuits)
        {
            // Handle power-limited circuits
            if (circuit.UsePowerLimitedCurrent)
            {
                // For power-limited circuits, use the power-limited standby current and current limit
                data.TotalStandbyCurrent += circuit.PowerLimitedStandbyCurrent ?? 0;
                // A power-limited circuit adds its configured limit as alarm current instead of
                // its device sums, and a null limit or standby value counts as zero.
                data.TotalAlarmCurrent += circuit.CurrentLimit ?? 0;
            }
            else
            {
                // For regular circuits, sum the device groups that include standby and alarm;
                // currents are per device, and child-circuit devices are shown only
                data.TotalStandbyCurrent += circuit.DeviceGroups
                    .Where(g => g.IncludesStandby && !g.IsChildCircuitDevice)
                    .Sum(g => g.Quantity * g.StandbyCurrent);

                // Currents on a group are per device, so a group with Quantity 3 and AlarmCurrent
                // 0.05 adds 0.15. Groups not flagged IncludesAlarm are skipped.
                data.TotalAlarmCurrent += circuit.DeviceGroups
                    .Where(g => g.IncludesAlarm && !g.IsChildCircuitDevice)
                    .Sum(g => g.Quantity * g.AlarmCurrent);
            }
        }

        // Boost lines are folded into the main totals
        data.BoostLines = BatteryBoost.Compute(data.Circuits);
        // BatteryBoost.Compute receives the circuits after CalculateCardSpareCurrents has run. Its
        // extra currents are added after the circuit sums.
        data.TotalStandbyCurrent += data.BoostLines.Sum(l => l.ExtraStandbyCurrent);
        data.TotalAlarmCurrent += data.BoostLines.Sum(l => l.ExtraAlarmCurrent);

        // Compute required AH
        var standbyHours = formattingOptions.AmpHours;
        // Alarm minutes become hours: 5 minutes gives 0.0833 h. Both durations are cast from
        // double to decimal before they multiply the decimal currents.
        var alarmHours = formattingOptions.BatteryCalcAlarmMinutes / 60.0;
        var standbyTime = data.TotalStandbyCurrent * (decimal)standbyHours;
        var alarmTime = data.TotalAlarmCurrent * (decimal)alarmHours;
        var sum = standbyTime + alarmTime;
        // Worked example: 0.5 A standby over 24 h is 12 Ah, and 2 A alarm over 0.0833 h is about
        // 0.167 Ah. The sum of 12.167 Ah times a derating of 1.2 is 14.6 Ah, which is then scaled
        // by the spare-capacity multiplier.
        data.RequiredAmpHours =
            (sum * (decimal)formattingOptions.DeratingFactor) *
            BatterySpareCapacity.DecimalMultiplier(formattingOptions.SpareCapacityPercent);

        // Determine recommended battery size
        var (recommendedBatterySize, batteryQuantity, exceedsChargingCapacity) = DetermineRecommendedBatterySize(
            data.RequiredAmpHours,
            data.AvailableBatterySizes,
            source.AssemblyBatteryQuantity);

        // When no battery size list is configured, the recommended size is null and
        // ExceedsChargingCapacity stays false.
        data.RecommendedBatterySize = recommendedBatterySize;
        data.BatteryQuantity = batteryQuantity;
        data.ExceedsChargingCapacity = exceedsChargingCapacity;

        // Determine if external battery box is required
        if (data.BatteryBoxCapacities.Any())
        {
            // Picks the smallest box that holds the requirement. With capacities [18, 7], 10 Ah
            // matches 18 and no external box is needed, while 20 Ah matches nothing, so 0 is
            // returned and an external box is flagged. With no capacities, the flag is left as it
            // was.
            var matchingBox = data.BatteryBoxCapacities
                .OrderBy(c => c)
                .FirstOrDefault(capacity => data.RequiredAmpHours <= (decimal)capacity);

            // If no capacity is large enough (FirstOrDefault returns 0)
            // This means the requirement exceeds the largest available box
            data.RequiresExternalBatteryBox = matchingBox == 0;
        }
    }

    /// <summary>
    /// Loads the calculation data for a single battery, resolving the discharge-stage
    /// multipliers itself.
    /// </summary>
    public BatteryCalcRow GetBatteryCalcDataCore(
        WorkingDbModel db,
        BatterySourceInfo source,
        BatteryCalcQueryOptions queryOptions,
        CancellationToken cancellationToken)
    {
        // This public overload queries the stage multipliers on every call, unlike the report
        // loop, which loads them once and reuses them.
        return GetBatteryCalcDataCore(db, source, queryOptions, LoadStageMultipliers(db), cancellationToken);
    }

    /// <summary>
    /// Builds the battery row: the battery's own component, its assembly components and
    /// its source circuits with their device groups.
    /// </summary>
    private BatteryCalcRow GetBatteryCalcDataCore(
        WorkingDbModel db,
        BatterySourceInfo source,
        BatteryCalcQueryOptions queryOptions,
        IReadOnlyDictionary<Guid, (double? Standby, double? Alarm)> stageTemplateMultipliers,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // DrawingId and EntityHandle identify the battery entity. Both are reused for the
        // assembly-component and circuit lookups below.
        var data = new BatteryCalcRow
        {
            DrawingId = source.DrawingId,
            EntityHandle = source.EntityHandle,
            PartNo = source.PartNo ?? string.Empty
        };

        // PartTypeId is mapped to a fixed label, and any id outside 0 to 3 falls back to
        // "PartType1".
        data.PartType = source.PartTypeId switch
        {
            0 => "PartType0",
            1 => "PartType1",
            2 => "PartType2",
            3 => "PartType3",
            _ => "PartType1"
        };

        // Limit-type factors are rebuilt from the shared cache for every battery row.
        var limitTypeMultipliers = LoadLimitTypeMultipliers(db);

        var partNoSuffix = string.IsNullOrEmpty(source.PartNo) ? string.Empty : "(" + source.PartNo + ")";
        // Only the ends are trimmed. Label "P1" with a null PartNo gives "PartType2 P1", but a
        // null label with PartNo "X" gives "PartType2  (X)" with two inner spaces.
        data.SourceName = $"{data.PartType} {source.DeviceLabel ?? string.Empty} {partNoSuffix}".Trim();

        // The battery source itself
        if (queryOptions.IncludeComponentsWithNoCurrent
            || source.BatteryCalcCurrentStdby > 0
            || source.BatteryCalcCurrentAlarm > 0)
        {
            // The battery source itself is listed once with quantity 1, but only if it draws
            // standby or alarm current, or if zero-current components are requested.
            data.Components.Add(new BatteryCalcComponent
            {
                Quantity = 1,
                PartNo = source.PartNo ?? string.Empty,
                Description = source.Description ?? string.Empty,
                StandbyCurrent = source.BatteryCalcCurrentStdby ?? 0,
                AlarmCurrent = source.BatteryCalcCurrentAlarm ?? 0,
                IsAssemblyPart = false
            });
        }

        // Assembly components
        var components = _batteryCalcRepository.GetAssemblyComponents(
            db,
            source.DrawingId,
            source.EntityHandle,
            queryOptions.IncludeComponentsWithNoCurrent,
            cancellationToken);

        // The zero-current filter for assembly components is applied by the repository through
        // IncludeComponentsWithNoCurrent. Null currents are stored as zero.
        foreach (var component in components)
        {
            data.Components.Add(new BatteryCalcComponent
            {
                Quantity = component.Quantity,
                PartNo = component.PartNo ?? string.Empty,
                Description = component.Description ?? string.Empty,
                StandbyCurrent = component.BatteryCalcCurrentStdby ?? 0,
                AlarmCurrent = component.BatteryCalcCurrentAlarm ?? 0,
                IsAssemblyPart = true
            });
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Source circuits and their devices
        var circuits = _voltageDropRepository.GetSourceCircuits(db, source.DrawingId, source.EntityHandle, cancellationToken);
        // Each circuit costs one device query, and cancellation is checked before each one.
        foreach (var circuitInfo in circuits)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var devices = _voltageDropRepository.GetCircuitDevices(
                db,
                circuitInfo.CircuitId,
                queryOptions.IncludeChildCircuits,
                cancellationToken);

            // IsEmpty comes from the raw device count before grouping or verify processing.
            // CalculateCardSpareCurrents uses it to leave empty circuits out of card usage.
            data.Circuits.Add(new BatteryCalcCircuit
            {
                CircuitId = circuitInfo.CircuitId,
                CircuitName = circuitInfo.CircuitName ?? string.Empty,
                NodeName = circuitInfo.NodeName,
                PanelName = circuitInfo.PanelName,
                MaxCardAmps = circuitInfo.MaxCardAmps,
                UsePowerLimitedCurrent = circuitInfo.UsePowerLimitedCurrent ?? false,
                PowerLimitedStandbyCurrent = circuitInfo.PowerLimitedStandbyCurrent,
                CurrentLimit = circuitInfo.CurrentLimit,
                AssemblyConfigurationId = circuitInfo.AssemblyConfigurationId,
                IsEmpty = devices.Count == 0,
                DeviceGroups = BuildDeviceGroups(
                    devices,
                    circuitInfo.CircuitId,
                    queryOptions.ConvertWattsToAlarmCurrent,
                    limitTypeMultipliers,
                    stageTemplateMultipliers)
            });
        }

        // ProcessCircuits is a lazy iterator, and ToList forces it here. Its in-place changes to
        // each circuit's DeviceGroups therefore happen now, before the derived totals are
        // computed.
        data.Circuits = ProcessCircuits(data.Circuits, queryOptions).ToList();
        return data;
    }

    /// <summary>
    /// One-shot per-run load of the project-wide discharge-stage multipliers.
    /// Circuit-level values shadow template-level ones.
    /// </summary>
    private static IReadOnlyDictionary<Guid, (double? Standby, double? Alarm)> LoadStageMultipliers(
        WorkingDbModel db)
    {
        // Only templates with at least one multiplier set are kept, keyed by template id.
        var templates = db.CircuitTemplates
            .Where(t => t.BatteryStandbyMultiplier != null || t.BatteryAlarmMultiplier != null)
            .Select(t => new
                    {
                        t.CircuitTemplateId,
                        t.BatteryStandbyMultiplier,
                        t.BatteryAlarmMultiplier
                    })
            .ToList()
            .ToDictionary(t => t.CircuitTemplateId,
                          t => (Standby: t.BatteryStandbyMultiplier, Alarm: t.BatteryAlarmMultiplier));

        // Every circuit is projected and pulled into memory. The filter then runs after ToList,
        // where it can check the templates dictionary. A circuit is kept if it has its own
        // multiplier or a template present in that dictionary.
        var circuits = db.Circuits
            .Select(c => new
            {
                c.CircuitId, c.CircuitTemplateId,
                c.BatteryStandbyMultiplier, c.BatteryAlarmMultiplier
            })
            .ToList()
            .Where(c => c.BatteryStandbyMultiplier != null || c.BatteryAlarmMultiplier != null
                        || (c.CircuitTemplateId is { } templateId && templates.ContainsKey(templateId)))
            .Select(c => (c.CircuitId, c.CircuitTemplateId,
                c.BatteryStandbyMultiplier, c.BatteryAlarmMultiplier));

        // The returned map holds only circuits that end up with at least one multiplier.
        return MergeCircuitBoostOverrides(templates, circuits);
    }

    /// <summary>
    /// Circuit-over-template merge: a circuit's own multiplier shadows its template's.
    /// </summary>
    internal static Dictionary<Guid, (double? Standby, double? Alarm)> MergeCircuitBoostOverrides(
        IReadOnlyDictionary<Guid, (double? Standby, double? Alarm)> templates,
        IEnumerable<(Guid CircuitId, Guid? TemplateId, double? Standby, double? Alarm)> circuits)
    {
        // Keyed by circuit id. A repeated circuit id overwrites the earlier entry.
        var overrides = new Dictionary<Guid, (double? Standby, double? Alarm)>();
        foreach (var c in circuits)
        {
            var tmpl = (Standby: (double?)null, Alarm: (double?)null);
            // A circuit without a template, or whose template is not in the map, falls back to
            // (null, null).
            if (c.TemplateId is { } tid && templates.TryGetValue(tid, out var t))
            {
                tmpl = t;
            }

            // Each value is resolved on its own. With template (1.5, null) and circuit (null, 2),
            // the result is (1.5, 2).
            var standby = c.Standby ?? tmpl.Standby;
            var alarm = c.Alarm ?? tmpl.Alarm;
            // When both values end up null, the circuit is left out, so a lookup miss means no
            // stage multipliers apply.
            if (standby != null || alarm != null)
            {
                overrides[c.CircuitId] = (standby, alarm);
            }
        }

        return overrides;
    }

    /// <summary>
    /// Project-wide limit-type battery factors, keyed by limit type id. Only types whose
    /// standby or alarm factor differs from one are included.
    /// </summary>
    private static IReadOnlyDictionary<Guid, (string Name, decimal StandbyFactor, decimal AlarmFactor)> LoadLimitTypeMultipliers(
        WorkingDbModel db)
    {
        var map = new Dictionary<Guid, (string Name, decimal StandbyFactor, decimal AlarmFactor)>();
        // Reads limit types from the report cache rather than querying the context.
        foreach (var cached in ReportCacheHelper.GetOrCreateReportCache(db).LimitTypes.GetAll())
        {
            var lt = cached.Entity;
            var standby = BatteryBoost.Factor(lt.BatteryStandbyMultiplier);
            var alarm = BatteryBoost.Factor(lt.BatteryAlarmMultiplier);
            // Types whose factors are both exactly 1 are skipped, so for any cached type a missing
            // key stands for factors of one. A repeated TypeId keeps the last entry.
            if (standby != 1m || alarm != 1m)
            {
                map[lt.TypeId] = (lt.TypeName ?? string.Empty, standby, alarm);
            }
        }

        return map;
    }

    /// <summary>
    /// Despite the name, no circuit is removed. Circuits without groups are left untouched, and
    /// every other circuit has its groups replaced by one totals group.
    /// </summary>
    private void FilterCircuitsWithNoTotals(List<BatteryCalcCircuit> circuits)
    {
        foreach (var circuit in circuits)
        {
            if (!circuit.DeviceGroups.Any())
            {
                continue;
            }

            // Groups with zero or negative quantity, and child-circuit devices (shown only), are
            // dropped from the sums, so their currents do not appear in the collapsed row.
            var countedGroups = circuit.DeviceGroups.Where(g => g.Quantity > 0 && !g.IsChildCircuitDevice).ToList();

            // Show totals in a single device group
            circuit.DeviceGroups = new List<BatteryCalcDeviceGroup>
            {
                new()
                {
                    // Example: groups (2, standby 0.1, alarm 0.2) and (1, 0.3, 0.5) collapse to
                    // Quantity 3, standby 0.5, alarm 0.9. The collapsed group holds totals, not
                    // per-device currents.
                    Quantity = countedGroups.Sum(g => g.Quantity),
                    StandbyCurrent = countedGroups.Sum(g => g.Quantity * g.StandbyCurrent),
                    AlarmCurrent = countedGroups.Sum(g => g.Quantity * g.AlarmCurrent)
                }
            };
        }
    }

    /// <summary>
    /// Card-spare columns: per-assembly used current over non-empty circuits, and the
    /// spare current left on the card.
    /// </summary>
    private void CalculateCardSpareCurrents(List<BatteryCalcCircuit> circuits)
    {
        // Circuits are grouped by assembly configuration, and circuits with a null id form one
        // group together. Empty circuits keep their existing card values.
        foreach (var group in circuits.Where(c => !c.IsEmpty).GroupBy(c => c.AssemblyConfigurationId))
        {
            // The card limit comes from the first circuit in each group. A null or zero limit
            // skips the group entirely.
            var maxCardAmps = group.First().MaxCardAmps;
            if (maxCardAmps is null or 0m)
            {
                continue;
            }

            var usedCurrent = 0m;
            foreach (var circuit in group)
            {
                if (circuit.UsePowerLimitedCurrent)
                {
                    usedCurrent += circuit.CurrentLimit ?? 0;
                }
                else
                {
                    // Only alarm current is counted against the card. Power-limited circuits use
                    // their current limit, as in the totals above.
                    usedCurrent += circuit.DeviceGroups.Where(g => g.IncludesAlarm && !g.IsChildCircuitDevice).Sum(g => g.Quantity * g.AlarmCurrent);
                }
            }

            foreach (var circuit in group)
            {
                circuit.UsedCardAmps = usedCurrent;
                // Every circuit in the group gets the same used and spare values. For example, a 3
                // A card with 2.4 A used shows 0.6 A spare on each circuit.
                circuit.SpareCardAmps = maxCardAmps - usedCurrent;
            }
        }
    }

    /// <summary>
    /// Verify normalization: drops the verify devices, merges duplicate device types at their
    /// first position, and adds the combined verify lines when any verify current was drawn.
    /// </summary>
    private IEnumerable<BatteryCalcCircuit> ProcessCircuits(
        List<BatteryCalcCircuit> circuits,
        BatteryCalcQueryOptions queryOptions)
    {
        // This is an iterator, and it mutates each circuit's DeviceGroups as it yields them, so
        // nothing changes until the sequence is enumerated.
        foreach (var circuit in circuits)
        {
            if (!circuit.DeviceGroups.Any())
            {
                yield return circuit;
                continue;
            }

            // Verify groups are assembly parts whose PartNo contains "Verify", ignoring case.
            // Their AlarmCurrent values are summed as stored, without being multiplied by
            // Quantity.
            var verifyTotalAlarm = circuit.DeviceGroups
                .Where(g => g.IsAssemblyPart && g.PartNo.Contains("Verify", StringComparison.OrdinalIgnoreCase))
                .Sum(g => g.AlarmCurrent);

            // This is the exact complement of the verify selection, so every group lands in
            // exactly one of the two sets.
            var nonVerifyGroups = circuit.DeviceGroups.Where(g => !g.IsAssemblyPart
                    || !g.PartNo.Contains("Verify", StringComparison.OrdinalIgnoreCase)).ToList();

            // Merge devices by type
            var mergedGroups = new List<BatteryCalcDeviceGroup>(nonVerifyGroups.Count);
            foreach (var g in nonVerifyGroups)
            {
                // Find existing device with same type
                BatteryCalcDeviceGroup? existing = null;
                // Linear search over the groups merged so far. A match needs all nine fields
                // equal, and the first match found is the one kept, so a merged group stays at the
                // position of its first occurrence.
                foreach (var candidate in mergedGroups)
                {
                    if (candidate.PartNo != g.PartNo
                        || candidate.Description != g.Description
                        || candidate.BackAccess != g.BackAccess
                        || candidate.BasePlateForm != g.BasePlateForm
                        || candidate.LocationEntityId != g.LocationEntityId
                        || candidate.LocationWireGauge != g.LocationWireGauge
                        || candidate.LocationWireColor != g.LocationWireColor
                        || candidate.LocationWireLength != g.LocationWireLength
                        || candidate.LocationVoltageDropPercent != g.LocationVoltageDropPercent)
                    {
                        continue;
                    }

                    existing = candidate;
                    break;
                }

                // The existing group is the same object that came from the circuit's original
                // list, so merging changes that object in place.
                if (existing != null)
                {
                    // Alarm and boost fold together
                    existing.Quantity += g.Quantity;
                    existing.StandbyCurrent += g.StandbyCurrent;
                    var runningAlarm = existing.AlarmCurrent;
                    // The running alarm goes in by ref and is read back afterwards, and the boost
                    // amount comes back through boostRaw. The discharge flag depends on
                    // CurrentCalcMode.
                    Rating.AlarmFold(
                        isDischarge: queryOptions.CurrentCalcMode == CurrentCalcMode.Discharge,
                        multiplierInEffect: g.SourceIsDom,
                        candidate: g.AlarmCurrent,
                        other: g.AlarmCurrentBoost1 ?? 0,
                        running: ref runningAlarm,
                        out var boostRaw);
                    existing.AlarmCurrent = runningAlarm;
                    // A zero boost is stored as null, not 0.
                    existing.AlarmCurrentBoost1 = boostRaw == 0m ? null : boostRaw;
                }
                else
                {
                    // The first occurrence of a device type is kept as the same instance, not a
                    // copy.
                    mergedGroups.Add(g);
                }
            }

            // Add verify device
            if (verifyTotalAlarm > 0)
            {
                // The verify alarm total is carried on a single line with quantity 1 and no
                // standby current.
                mergedGroups.Add(new BatteryCalcDeviceGroup
                {
                    Quantity = 1,
                    Description = $"One (1) Network {AssemblyConfigurationParser.VerifyPartNumber}.",
                    AlarmCurrent = verifyTotalAlarm,
                    StandbyCurrent = 0,
                    IsAssemblyPart = true
                });

                // The second verify line has quantity 0 and takes its alarm value from
                // LocalonlyVerifyRatingMa.
                mergedGroups.Add(new BatteryCalcDeviceGroup
                {
                    Quantity = 0,
                    Description = "One (1) z-Network-RS-485.",
                    AlarmCurrent = LocalonlyVerifyRatingMa,
                    StandbyCurrent = 0,
                    IsAssemblyPart = true
                });
            }

            // The verify groups are now left out of this circuit's list, and only the two combined
            // lines stand for them.
            circuit.DeviceGroups = mergedGroups;
            yield return circuit;
        }
    }

    /// <summary>
    /// Example with sizes [7, 12, 18]: 10.2 Ah picks 12, while 20 Ah matches nothing and returns a
    /// null size with the exceeds flag set.
    /// </summary>
    private (double? RecommendedSize, int? Quantity, bool ExceedsCapacity) DetermineRecommendedBatterySize(
        decimal requiredAmpHours,
        List<double> availableSizes,
        int? assemblyQuantity)
    {
        if (!availableSizes.Any())
        {
            // Without a size list, the quantity falls back to 2 only when the assembly quantity is
            // null.
            return (null, assemblyQuantity ?? 2, false);
        }

        // Find first battery size that meets or exceeds requirement
        var suitableSizes = availableSizes.OrderBy(s => s).ToList();
        var matchingSize = suitableSizes.FirstOrDefault(size => requiredAmpHours <= (decimal)size);

        if (matchingSize == 0)
        {
            // Requirement exceeds largest available battery
            return (null, assemblyQuantity ?? 2, true);
        }

        // When a size matches, a null, zero or negative assembly quantity becomes 2. In the two
        // paths above, a zero or negative quantity is returned unchanged.
        return (matchingSize, assemblyQuantity > 0 ? assemblyQuantity : 2, false);
    }

    /// <summary>
    /// Parses comma-separated battery sizes from the assembly configuration.
    /// </summary>
    /// <param name="batterySizes">The comma-separated list of battery sizes (e.g., "7.0,12.0,18.0").</param>
    /// <returns>A list of parsed battery sizes as doubles.</returns>
    private List<double> ParseBatterySizes(string? batterySizes)
    {
        // Null or empty input yields an empty list. A whitespace-only string also ends up empty,
        // because its single entry fails to parse.
        if (string.IsNullOrEmpty(batterySizes))
        {
            return [];
        }

        // Entries that are blank, cannot be parsed or are not positive are dropped; for example
        // "7, x,0,12" gives [7, 12]. Parsing uses the invariant culture.
        return batterySizes
            .Split(',', StringSplitOptions.None)
            .Select(s => double.TryParse(s.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var size) ? size : 0)
            .Where(size => size > 0)
            .ToList();
    }
}
