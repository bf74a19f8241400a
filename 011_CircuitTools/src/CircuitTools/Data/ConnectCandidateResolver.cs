/*
 * Builds the list of device types that a placed device on a drawing can connect to a circuit, as
 * ConnectCandidate objects ready for selection or display. EnumerateCandidates pairs the device
 * types found at a drawing and entity handle with the circuit's limits of the same limit type.
 * BuildCandidate then fills in names, part number and selection group, using separate queries for
 * each candidate. ResolveCandidates filters out excluded device types and sorts common types last,
 * while ResolveCandidatesForDisplay marks types already used at that drawing and handle and sorts
 * free, common types first. Limit type names and the set of common limit type ids are loaded once
 * per context instance and held in weak tables keyed by that context.
 */
using jalnenex.workingdb;
using SytaRa.Circuits;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace CircuitTools.Data
{
    public static partial class ConnectCandidateResolver
    {
        /// <summary>
        /// Ids of limit types whose IgnoreCompatibilityCheck is true, cached per WorkingDbModel
        /// instance. The weak table lets the entry go when the context is collected, and rows
        /// changed after the first load are not seen through that context.
        /// </summary>
        private static readonly ConditionalWeakTable<WorkingDbModel, HashSet<Guid>> CommonLimitTypeIdCache = new ConditionalWeakTable<WorkingDbModel, HashSet<Guid>>();
        /// <summary>
        /// Map from limit type id to name, cached per context instance in the same way as the
        /// common id set.
        /// </summary>
        private static readonly ConditionalWeakTable<WorkingDbModel, Dictionary<Guid, string>> LimitTypeNameCache = new ConditionalWeakTable<WorkingDbModel, Dictionary<Guid, string>>();

        /// <summary>
        /// Loads every limit type once per context. Duplicate TypeIds collapse to one entry through
        /// GroupBy and First, so ToDictionary cannot throw on a repeated key. A null TypeName is
        /// stored as an empty string.
        /// </summary>
        public static IReadOnlyDictionary<Guid, string> GetLimitTypeNames(WorkingDbModel context)
        {
            return LimitTypeNameCache.GetValue(context, workingDbModel =>
                workingDbModel.LimitTypes
                    .AsNoTracking()
                    .Select(x => new
                    {
                        LimitId = x.TypeId,
                        Name = x.TypeName ?? string.Empty
                    })
                    .GroupBy(x => x.LimitId)
                    .Select(group => group.First())
                    .ToDictionary(x => x.LimitId, x => x.Name));
        }

        /// <summary>
        /// Returns an empty string both for a null id and for an id absent from the cached map, so
        /// callers never get null.
        /// </summary>
        private static string GetLimitTypeName(WorkingDbModel context, Guid? limitId)
        {
            if (!limitId.HasValue)
                return string.Empty;

            var limitTypeNames = GetLimitTypeNames(context);
            return limitTypeNames.TryGetValue(limitId.Value, out var typeName) ? typeName : string.Empty;
        }

        /// <summary>
        /// Only rows with IgnoreCompatibilityCheck exactly true count; false and null are left out.
        /// Each call for the same context returns the same cached set instance.
        /// </summary>
        public static HashSet<Guid> GetCommonLimitTypeIds(WorkingDbModel context)
        {
            return CommonLimitTypeIdCache.GetValue(context, workingDbModel =>
                workingDbModel.LimitTypes
                    .AsNoTracking()
                    .Where(x => x.IgnoreCompatibilityCheck == true)
                    .Select(x => x.TypeId)
                    .ToHashSet());
        }

        /// <summary>
        /// The excluded set holds nullable ids, and each candidate's Guid DeviceTypeId is compared
        /// against it as a Guid?. Every result has InUse false and an empty InUseBy.
        /// </summary>
        public static List<ConnectCandidate> ResolveCandidates(
            WorkingDbModel context,
            Guid circuitId,
            Guid drawingId,
            string entityHandle,
            Guid deviceId,
            ISet<Guid?>? excludedDeviceTypeIds)
        {
            // A null exclusion set means nothing is excluded.
            excludedDeviceTypeIds ??= new HashSet<Guid?>();

            return EnumerateCandidates(
                    context,
                    circuitId,
                    drawingId,
                    entityHandle,
                    deviceId)
                .Where(x => !excludedDeviceTypeIds.Contains(x.DeviceTypeId))
                .Select(x => BuildCandidate(context, x, false, string.Empty))
                .OrderBy(x => x.IsCommonType)
                .ThenBy(x => x.TypeName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.CardName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.PartNo, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.DeviceTypeId)
                .ToList();
        }

        /// <summary>
        /// Unlike ResolveCandidates, no device types are excluded here. Each candidate is kept and
        /// flagged when its device type is already bound at this drawing and handle.
        /// </summary>
        public static List<ConnectCandidate> ResolveCandidatesForDisplay(
            WorkingDbModel context,
            Guid circuitId,
            Guid drawingId,
            string entityHandle,
            Guid deviceId)
        {
            // Usages are read from CircuitDevices at the same drawing and handle for every
            // circuit, circuitId itself included. Origin rows and rows without a device type are
            // skipped.
            var deviceUsages = context.CircuitDevices
                .AsNoTracking()
                .Where(x =>
                    x.DrawingId == drawingId
                    && x.EntityHandle == entityHandle
                    && !x.IsOrigin
                    && x.DeviceTypeId != null)
                .Select(x => new
                {
                    DeviceTypeId = x.DeviceTypeId,
                    CircuitId = x.CircuitId
                })
                .ToList();

            // When several rows use the same device type, the first row's circuit is the one
            // reported. Rows with a null DeviceTypeId were already filtered out above, so Value is
            // always present.
            var usageByDeviceTypeId = deviceUsages
                .GroupBy(x => x.DeviceTypeId!.Value)
                .ToDictionary(group => group.Key, group => group.First().CircuitId);

            return EnumerateCandidates(context, circuitId, drawingId, entityHandle, deviceId)
                .Select(x =>
                {
                    var inUse = usageByDeviceTypeId.TryGetValue(x.DeviceTypeId, out var usedCircuitId);
                    // The circuit display name is looked up with its own query for each in-use
                    // candidate.
                    return BuildCandidate(context, x, inUse, inUse ? GetCircuitDisplayName(context, usedCircuitId) : string.Empty);
                })
                .OrderBy(x => x.InUse)
                .ThenBy(x => !x.IsCommonType)
                .ThenBy(x => x.TypeName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.CardName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.PartNo, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.DeviceTypeId)
                .ToList();
        }

        /// <summary>
        /// The device types of the placed device (its rows by drawing and handle) whose limit type
        /// the circuit has a limit for, each with the circuit's first limit of that type.
        /// </summary>
        private static List<CandidateRow> EnumerateCandidates(WorkingDbModel context, Guid circuitId, Guid drawingId, string entityHandle, Guid deviceId)
        {
            // Only the circuit's limits that have a limit type are loaded. They are materialized
            // so that the matching below runs in memory.
            var limits = context.CircuitLimits.AsNoTracking().Where(x => x.CircuitId == circuitId && x.TypeId != null).ToList();
            // Device types are also materialized before matching. For each one, the first limit in
            // list order with the same TypeId is taken, and a device type with no such limit is
            // dropped.
            return context.DeviceTypes.AsNoTracking()
                .Where(x => x.DrawingId == drawingId && x.EntityHandle == entityHandle && x.TypeId != null)
                .ToList()
                .Select(x => (Type: x, Limit: limits.FirstOrDefault(l => l.TypeId == x.TypeId)))
                .Where(x => x.Limit != null)
                .Select(x => new CandidateRow
                {
                    DeviceTypeId = x.Type.DeviceTypeId, LimitId = x.Limit.LimitId, TypeId = x.Type.TypeId, AssemblyConfigurationId = x.Type.AssemblyConfigurationId, DeviceId = x.Type.DeviceId,
                    DeviceTypeTemplateId = x.Type.DeviceTypeTemplateId, ReqdAlarmCurrent = x.Type.ReqdAlarmCurrent, Description = x.Type.Description ?? string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// Type name and common flag come from the per-context caches. Card name, part number and
        /// selection group each run their own queries, so one candidate can cost up to four
        /// queries.
        /// </summary>
        private static ConnectCandidate BuildCandidate(WorkingDbModel context, CandidateRow candidateRow, bool inUse, string inUseBy)
        {
            return new ConnectCandidate
            {
                DeviceTypeId = candidateRow.DeviceTypeId,
                LimitId = candidateRow.LimitId,
                TypeId = candidateRow.TypeId,
                TypeName = GetLimitTypeName(context, candidateRow.TypeId),
                IsCommonType = candidateRow.TypeId.HasValue && GetCommonLimitTypeIds(context).Contains(candidateRow.TypeId.Value),
                AssemblyConfigurationId = candidateRow.AssemblyConfigurationId,
                CardName = GetAssemblyConfigurationName(context, candidateRow.AssemblyConfigurationId),
                PartNo = GetPartNo(context, candidateRow.AssemblyConfigurationId, candidateRow.DeviceId),
                SelectionGroup = GetSelectionGroup(context, candidateRow.DeviceTypeTemplateId),
                Description = candidateRow.Description ?? string.Empty,
                ReqdAlarmCurrent = candidateRow.ReqdAlarmCurrent,
                InUse = inUse,
                InUseBy = inUseBy ?? string.Empty
            };
        }

        /// <summary>
        /// Returns an empty string when the circuit is missing or its name is null or blank. Only
        /// otherwise does it ask CacheHelper.BuildCircuitDisplayName for the formatted name.
        /// </summary>
        private static string GetCircuitDisplayName(WorkingDbModel context, Guid circuitId)
        {
            var circuitName = context.Circuits
                .AsNoTracking()
                .Where(x => x.CircuitId == circuitId)
                .Select(x => x.CircuitName)
                .FirstOrDefault();

            return string.IsNullOrWhiteSpace(circuitName)
                ? string.Empty
                : CacheHelper.BuildCircuitDisplayName(circuitId, circuitName, "_CC");
        }

        /// <summary>
        /// Public counterpart that maps a DeviceType entity directly, with the limit id supplied by
        /// the caller. It fills the fields the same way as the private overload, and a null inUseBy
        /// becomes an empty string.
        /// </summary>
        public static ConnectCandidate BuildCandidate(WorkingDbModel context, DeviceType deviceType, Guid? limitId, bool inUse = false, string inUseBy = "")
        {
            return new ConnectCandidate
            {
                DeviceTypeId = deviceType.DeviceTypeId, LimitId = limitId, TypeId = deviceType.TypeId, TypeName = GetLimitTypeName(context, deviceType.TypeId), IsCommonType = deviceType.TypeId.HasValue && GetCommonLimitTypeIds(context).Contains(deviceType.TypeId.Value), AssemblyConfigurationId = deviceType.AssemblyConfigurationId, CardName = GetAssemblyConfigurationName(context, deviceType.AssemblyConfigurationId), PartNo = GetPartNo(context, deviceType.AssemblyConfigurationId, deviceType.DeviceId), SelectionGroup = GetSelectionGroup(context, deviceType.DeviceTypeTemplateId), Description = deviceType.Description ?? string.Empty, ReqdAlarmCurrent = deviceType.ReqdAlarmCurrent, InUse = inUse, InUseBy = inUseBy ?? string.Empty
            };
        }

        /// <summary>
        /// The card name is the configuration's NodeName. A null id, a missing row or a null name
        /// all give an empty string.
        /// </summary>
        private static string GetAssemblyConfigurationName(WorkingDbModel context, Guid? assemblyConfigurationId)
        {
            if (!assemblyConfigurationId.HasValue)
                return string.Empty;

            return context.AssemblyConfigurations
                .AsNoTracking()
                .Where(x => x.AssemblyConfigurationId == assemblyConfigurationId.Value)
                .Select(x => x.NodeName)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// The part number comes from the configuration's sub-part device when a configuration is
        /// set and found, and otherwise from the device itself. For example, a device D with
        /// configuration C whose SubPartDeviceId is S yields the PartNo of S; if C does not exist,
        /// the PartNo of D is used.
        /// </summary>
        private static string GetPartNo(WorkingDbModel context, Guid? assemblyConfigurationId, Guid deviceId)
        {
            var effectiveDeviceId = deviceId;
            if (assemblyConfigurationId.HasValue)
            {
                var assemblyConfiguration = context.AssemblyConfigurations
                    .AsNoTracking()
                    .FirstOrDefault(x => x.AssemblyConfigurationId == assemblyConfigurationId.Value);

                if (assemblyConfiguration != null)
                    effectiveDeviceId = assemblyConfiguration.SubPartDeviceId;
            }

            // Returns an empty string when no device row matches or its PartNo is null.
            return context.DeviceTables
                .AsNoTracking()
                .Where(x => x.DeviceId == effectiveDeviceId)
                .Select(x => x.PartNo)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Resolves the template's group through an inner join on the group id, cast to Guid? to
        /// match the template's nullable key. A template with no group, or with no matching group
        /// row, yields an empty string.
        /// </summary>
        private static string GetSelectionGroup(WorkingDbModel context, Guid? deviceTypeTemplateId)
        {
            if (!deviceTypeTemplateId.HasValue)
                return string.Empty;

            var selectionGroup = context.DeviceTypeTemplates
                .AsNoTracking()
                .Join(
                    context.DeviceTypeTemplateGroups.AsNoTracking(),
                    deviceType => deviceType.DeviceTypeTemplateGroupId,
                    cardLayoutGroup => (Guid?)cardLayoutGroup.DeviceTypeTemplateGroupId,
                    (deviceType, cardLayoutGroup) => new { t = deviceType, g = cardLayoutGroup })
                .Where(x => x.t.DeviceTypeTemplateId == deviceTypeTemplateId.Value)
                .Select(x => x.g.SelectionGroup)
                .FirstOrDefault();

            return selectionGroup ?? string.Empty;
        }

        /// <summary>
        /// In-memory row that carries a device type's fields, plus the id of the matched circuit
        /// limit, from EnumerateCandidates to BuildCandidate.
        /// </summary>
        private sealed class CandidateRow
        {
            public Guid DeviceTypeId { get; init; }

            /// <summary>
            /// Taken from the circuit's matched limit, not from the device type.
            /// </summary>
            public Guid? LimitId { get; init; }

            public Guid? TypeId { get; init; }

            public Guid? AssemblyConfigurationId { get; init; }

            public Guid DeviceId { get; init; }

            public Guid? DeviceTypeTemplateId { get; init; }

            public decimal ReqdAlarmCurrent { get; init; }

            /// <summary>
            /// Defaults to an empty string; EnumerateCandidates also replaces a null Description
            /// with an empty string.
            /// </summary>
            public string Description { get; init; } = string.Empty;
        }
    }
}
