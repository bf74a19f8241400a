/*
 * Builds limit-report rows by comparing circuit and card limits in the working database against
 * actual device counts, unit loads, currents and watts. The device-quantity method loads
 * qualifying circuit limits, queries device rows once per distinct circuit, and turns each limit
 * into an address row, a unit-load row, or both. The current and watt methods read circuits
 * flagged for reporting and take actual values from the shared report cache's circuit summaries.
 * The card method works only on entities already tracked by the context and uses
 * CircuitBelongsToCard to assign circuits to cards. Every method checks cancellation between
 * stages and returns a new sorted list, which is empty when nothing qualifies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using AlriMex.EntityCache.CircuitCalculations;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;
using BelveTix.Data.Interfaces;

namespace BelveTix.Data.Repositories
{
    /// <summary>
    /// Repository implementation for querying circuits with device quantity limits from working database.
    /// </summary>
    public partial class CircuitLimitRepository : ICircuitLimitRepository
    {
        public CircuitLimitRepository()
        {
        }

        /// <inheritdoc/>
        public List<CircuitLimitDeviceInfo> GetCircuitsWithDeviceQuantities(
            WorkingDbModel db,
            CancellationToken cancellationToken = default)
        {
            // Cancellation is checked before each stage of work, so a cancelled call stops before
            // the next database round trip instead of after all of them.
            cancellationToken.ThrowIfCancellationRequested();

            // Query Circuit Limits that have a quantity limit or a unit load limit
            var circuitLimitsWithLimits = db.CircuitLimits
                .Include(cl => cl.LimitType)
                .Include(cl => cl.Circuit)
                .Where(cl => (cl.QuantityLimit.HasValue && cl.QuantityLimit > 0)
                    || (cl.UnitLoadLimit.HasValue && cl.UnitLoadLimit > 0))
                .ToList();

            // Returning early here skips the per-circuit device queries and the full DeviceTables
            // load when no limit applies.
            if (circuitLimitsWithLimits.Count == 0)
                return new List<CircuitLimitDeviceInfo>();

            cancellationToken.ThrowIfCancellationRequested();

            // Get circuit IDs from Circuit Limits with limits
            var circuitLimitIds = circuitLimitsWithLimits
                .Select(cl => cl.CircuitId)
                .Distinct()
                .ToList();

            // Query all devices from VwCircuitDeviceData for these circuits
            var vwCircuitDeviceData = new Dictionary<Guid, List<VwCircuitDeviceData>>();
            
            // Each distinct circuit is queried once, so two limits on the same circuit share one
            // device list rather than triggering two queries.
            foreach (var circuitId in circuitLimitIds)
            {
                var devices = QueryCircuitDevices(db, circuitId, cancellationToken);
                vwCircuitDeviceData[circuitId] = devices;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // This loads unit loads for every row in DeviceTables, not just devices on the
            // selected circuits; ToDictionary throws if two rows share a DeviceId.
            var deviceUnitLoads = db.DeviceTables
                .Select(dt => new
                {
                    dt.DeviceId,
                    dt.UnitLoads
                })
                .ToList()
                .ToDictionary(x => x.DeviceId, x => x.UnitLoads);

            // Match devices with circuits and circuit limits
            var result = new List<CircuitLimitDeviceInfo>();

            foreach (var limit in circuitLimitsWithLimits)
            {
                // A circuit whose device query came back without an entry is treated as having no
                // devices, so its actual count is 0.
                var devices = vwCircuitDeviceData.GetValueOrDefault(limit.CircuitId) ?? new List<VwCircuitDeviceData>();
                var devicesForThreshold = devices.Where(IsDeviceCountedForThreshold).ToList();
                // Each device adds its DynAddressQty, or 1 when that is null; for example, three
                // devices with 2, null and 3 give 6.
                var actualCount = devicesForThreshold.Sum(d => d.DynAddressQty ?? 1);

                // Count for addresses limit
                if (limit.QuantityLimit > 0)
                {
                    // An address row is produced whenever QuantityLimit is positive, and the limit
                    // is cast to int for MaxDevices.
                    result.Add(new CircuitLimitDeviceInfo
                    {
                        Kind = CircuitLimitKind.Addresses,
                        CircuitId = limit.CircuitId,
                        CircuitName = limit.Circuit?.CircuitName ?? string.Empty,
                        PanelName = limit.Circuit?.DynPanel ?? string.Empty,
                        LimitId = limit.LimitId,
                        TypeId = limit.TypeId ?? Guid.Empty,
                        LimitTypeName = limit.LimitType?.TypeName ?? "Limit",
                        MaxDevices = (int)limit.QuantityLimit.Value,
                        ThresholdPercentage = limit.QuantityThreshhold,
                        ActualDeviceCount = actualCount
                    });
                }

                // Count for unit loads limit
                if (limit.UnitLoadLimit > 0)
                {
                    // Only devices with AddressType set count toward unit loads, and the same
                    // non-origin filter applies as for addresses.
                    result.Add(new CircuitLimitDeviceInfo
                    {
                        Kind = CircuitLimitKind.UnitLoads,
                        CircuitId = limit.CircuitId,
                        CircuitName = limit.Circuit?.CircuitName ?? string.Empty,
                        PanelName = limit.Circuit?.DynPanel ?? string.Empty,
                        LimitId = limit.LimitId,
                        TypeId = limit.TypeId ?? Guid.Empty,
                        LimitTypeName = limit.LimitType?.TypeName ?? "Limit",
                        MaxDevices = (int)limit.UnitLoadLimit.Value,
                        ThresholdPercentage = limit.QuantityThreshhold,
                        ActualDeviceCount = SumUnitLoads(
                            devicesForThreshold.Where(d => d.AddressType),
                            deviceUnitLoads
                        )
                    });
                }
            }

            // Sorting by Kind last keeps the address and unit-load rows for the same limit next to
            // each other.
            return result.OrderBy(x => x.PanelName)
                .ThenBy(x => x.CircuitName)
                .ThenBy(x => x.LimitTypeName)
                .ThenBy(x => x.Kind)
                .ToList();
        }

        /// <summary>
        /// The helper's device list is returned as is, with no filtering; origin devices are
        /// removed later by IsDeviceCountedForThreshold.
        /// </summary>
        private static List<VwCircuitDeviceData> QueryCircuitDevices(WorkingDbModel db, Guid circuitId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return jalnenex.SQL.DataHelper.GetCircuitDeviceDataSql(db, circuitId);
        }

        /// <summary>
        /// Origin devices are excluded from both the address count and the unit-load sum.
        /// </summary>
        private static bool IsDeviceCountedForThreshold(VwCircuitDeviceData device) => !device.IsOrigin;

        /// <summary>
        /// Each device contributes its address quantity (null means 1) times its unit loads; a
        /// device missing from the map or with null unit loads adds 0. For example, quantity 2 with
        /// 3 unit loads adds 6.
        /// </summary>
        public static int SumUnitLoads(IEnumerable<VwCircuitDeviceData> devices, IReadOnlyDictionary<Guid, int?> unitLoadsByDeviceId) =>
            devices.Sum(d => (d.DynAddressQty ?? 1) * (unitLoadsByDeviceId.TryGetValue(d.DeviceId, out var ul) ? ul ?? 0 : 0));

        /// <summary>
        /// If the circuit has an assembly configuration, it belongs to this card only when the ids
        /// match. If it has none, it belongs to the card only when that card is the single card on
        /// the entity.
        /// </summary>
        public static bool CircuitBelongsToCard(
            Guid? circuitAssemblyConfigurationId,
            Guid cardAssemblyConfigurationId,
            bool soleCardOnEntity)
        {
            return circuitAssemblyConfigurationId.HasValue
                ? circuitAssemblyConfigurationId.Value == cardAssemblyConfigurationId
                : soleCardOnEntity;
        }

        /// <inheritdoc/>
        public List<CircuitCurrentLimitInfo> GetCircuitsWithCurrentLimits(
            WorkingDbModel db,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Both conditions are applied in the database query, so only circuits with a positive
            // current limit that are flagged for reports are loaded.
            var rows = db.Circuits
                .Where(c =>
                    c.CurrentLimit > 0m &&
                    c.GenerateCircuitReport == true)
                .ToList();

            if (rows.Count == 0)
                return new List<CircuitCurrentLimitInfo>();

            cancellationToken.ThrowIfCancellationRequested();
            // The report cache is obtained only after confirming there are rows, so it is not
            // built when no circuit qualifies.
            var reportCache = BelveTix.Reports.ReportCacheHelper.GetOrCreateReportCache(db);
            cancellationToken.ThrowIfCancellationRequested();

            var list = new List<CircuitCurrentLimitInfo>(rows.Count);
            foreach (var c in rows)
            {
                // A circuit with no summary in the cache is reported with 0 standby and 0 alarm
                // current.
                var summary = reportCache.CircuitSummary.GetCircuitSummary(c.CircuitId);
                list.Add(new CircuitCurrentLimitInfo
                {
                    CircuitId = c.CircuitId,
                    CircuitName = c.CircuitName ?? string.Empty,
                    PanelName = c.DynPanel ?? string.Empty,
                    MaxCurrent = c.CurrentLimit,
                    ThresholdPercentage = c.CurrentThreshhold,
                    StandbyCurrent = summary?.TotalStandbyCurrent ?? 0m,
                    AlarmCurrent = summary?.TotalRequiredCurrent ?? 0m
                });
            }

            return list.OrderBy(x => x.PanelName).ThenBy(x => x.CircuitName).ToList();
        }

        /// <inheritdoc/>
        public List<CircuitWattLimitInfo> GetCircuitsWithWattLimits(
            WorkingDbModel db,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The watt filter runs in the query, but the report flag is applied in memory after
            // the first ToList.
            var rows = db.Circuits
                .Where(c => c.Watts > 0m)
                .ToList()
                .Where(c => c.GenerateCircuitReport == true)
                .ToList();

            if (rows.Count == 0)
                return new List<CircuitWattLimitInfo>();

            cancellationToken.ThrowIfCancellationRequested();
            var reportCache = BelveTix.Reports.ReportCacheHelper.GetOrCreateReportCache(db);
            cancellationToken.ThrowIfCancellationRequested();

            var list = new List<CircuitWattLimitInfo>(rows.Count);
            foreach (var c in rows)
            {
                var summary = reportCache.CircuitSummary.GetCircuitSummary(c.CircuitId);
                // The watt threshold is multiplied by 100 (0.8 becomes 80), while the current and
                // quantity thresholds are passed through unchanged.
                list.Add(new CircuitWattLimitInfo
                {
                    CircuitId = c.CircuitId,
                    CircuitName = c.CircuitName ?? string.Empty,
                    PanelName = c.DynPanel ?? string.Empty,
                    MaxWatts = c.Watts,
                    ThresholdPercentage = c.WattThreshhold.HasValue
                        ? c.WattThreshhold.Value * 100m
                        : null,
                    ActualWatts = summary?.TotalWatts ?? 0m
                });
            }

            return list.OrderBy(x => x.PanelName).ThenBy(x => x.CircuitName).ToList();
        }

        public List<CardAlarmCurrentInfo> GetCardsWithTotalAlarmCurrent(
            WorkingDbModel db,
            CancellationToken cancellationToken = default)
        {
            // This constant becomes the ThresholdPercentage of every card row; it is not read from
            // the database.
            const int defaultMaxTotalAlarmCurrent = 80;
            cancellationToken.ThrowIfCancellationRequested();

            // Local reads only entities the context already tracks, with no query, so cards that
            // were never loaded are missed; cards are matched by a fixed SubPartDeviceId.
            var cards = db.AssemblyConfigurations.Local
                .Where(ac => ac.SubPartDeviceId == Guid.Parse("c1e22169-32be-44d6-8e89-e7469bbe33c9"))
                .ToList();

            if (cards.Count == 0)
                return new List<CardAlarmCurrentInfo>();

            cancellationToken.ThrowIfCancellationRequested();
            var reportCache = BelveTix.Reports.ReportCacheHelper.GetOrCreateReportCache(db);

            var list = new List<CardAlarmCurrentInfo>();

            foreach (var card in cards)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Counting cards that share this card's EntitiesTable decides the fallback rule in
                // CircuitBelongsToCard for circuits without an assembly configuration.
                var soleCardOnEntity = cards.Count(x => x.EntitiesTable == card.EntitiesTable) == 1;

                // Circuits also come from the tracked set, so circuits that were not loaded are
                // not attributed to any card.
                var circuitsOnEntity = db.Circuits.Local
                    .Where(c => c.EntitiesTable == card.EntitiesTable)
                    .ToList();

                var circuitsOnCard = circuitsOnEntity
                    .Where(c => CircuitBelongsToCard(c.AssemblyConfigurationId, card.AssemblyConfigurationId, soleCardOnEntity))
                    .ToList();

                // A card with no circuits gets no row, but a card whose circuits all have zero
                // alarm current still gets a row with total 0.
                if (!circuitsOnCard.Any())
                    continue;

                var contributions = new List<CircuitAlarmContribution>();
                decimal totalAlarmCurrent = 0m;

                foreach (var circuit in circuitsOnCard)
                {
                    var summary = reportCache.CircuitSummary.GetCircuitSummary(circuit.CircuitId);
                    var alarmCurrent = summary?.TotalRequiredCurrent ?? 0m;
                    // Circuits with no summary or non-positive alarm current are left out of both
                    // the contributions and the total.
                    if (alarmCurrent <= 0m)
                        continue;

                    contributions.Add(new CircuitAlarmContribution
                    {
                        CircuitId = circuit.CircuitId,
                        CircuitName = circuit.CircuitName ?? "Limit",
                        AlarmCurrent = alarmCurrent
                    });
                    totalAlarmCurrent += alarmCurrent;
                }

                // The panel name comes from the first circuit on the card, in the order the
                // tracked set returns them.
                var firstCircuit = circuitsOnCard.FirstOrDefault();
                var panelName = firstCircuit?.DynPanel ?? string.Empty;
                var nodeName = card.NodeName ?? string.Empty;
                var deviceTable = card.DeviceTable_SubPartDeviceId;

                // Trim removes only surrounding spaces, so an empty panel name leaves a label such
                // as "- Node1". MaxTotalAlarmCurrent falls back to 0 when the card's device table
                // is not loaded.
                list.Add(new CardAlarmCurrentInfo
                {
                    DrawingId = card.DrawingId,
                    EntityHandle = card.EntityHandle,
                    CardName = deviceTable?.PartNo,
                    CardLabel = $"{panelName} - {nodeName}".Trim(),
                    PanelName = panelName,
                    NodeName = nodeName,
                    MaxTotalAlarmCurrent = deviceTable?.AdditionalCurrentAlarm ?? 0,
                    ThresholdPercentage = defaultMaxTotalAlarmCurrent,
                    TotalAlarmCurrent = totalAlarmCurrent,
                    Circuits = contributions
                });
            }

            // Rows are ordered by panel name and then by card label, so cards on the same panel
            // appear together.
            return list.OrderBy(x => x.PanelName).ThenBy(x => x.CardLabel).ToList();
        }
    }
}
