/*
 * Assembles label values for a drawing entity from the project cache and builds the final
 * multi-line label text. GenerateDeviceLabels looks the entity up and hands off to
 * ComputeLabelData. ComputeLabelData copies the entity's flags and asks the property, count and
 * power-rating generators for strings. It then fills address and wire labels through a lazily
 * built index of circuit devices grouped by entity, resolves the block name, and formats
 * everything into DynDeviceLabel. Results are stored on the cached entity under the key
 * "DeviceLabelData", which the Invalidate methods clear so later calls recompute from the current
 * cache.
 */
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlriMex.EntityCache.LabelGenerators
{
    /// <summary>
    /// Data object containing all device label values.
    /// </summary>
    public class DeviceLabelData
    {
        /// <summary>
        /// Together with EntityHandle this identifies the entity the label belongs to, and it is
        /// the pair used for the cache lookups in DeviceLabelProvider.
        /// </summary>
        public Guid DrawingId { get; set; }
        /// <summary>
        /// Declared non-nullable with a null! default, so an instance created without setting it
        /// holds null despite its type; the provider sets it on every object it builds.
        /// </summary>
        public string EntityHandle { get; set; } = null!;
        public Guid DeviceId { get; set; }
        /// <summary>
        /// The flags are nullable and copied straight from the entity; GenerateFinalDeviceLabel
        /// tests them with == true or != true, so null suppresses nothing and requests nothing
        /// extra.
        /// </summary>
        public bool? IsExisting { get; set; }
        public bool? SuppressPanelLabel { get; set; }
        public bool? SuppressNodeLabel { get; set; }
        public bool? SuppressCircuitLabel { get; set; }
        public bool? SuppressAddressLabel { get; set; }
        public bool? SuppressWattsLabel { get; set; }
        public bool? SuppressCandelaLabel { get; set; }
        public bool? ShowDecibelsLabel { get; set; }
        public bool? ApplySubAddressing { get; set; }
        public bool? SuppressEOL { get; set; }
        public bool? ShowBranchNo { get; set; }
        /// <summary>
        /// On the empty-result path most Dyn strings become empty strings, but
        /// DynAllEntityProperties and DynAllCustomProperties stay null.
        /// </summary>
        public string? DynEntityProperties { get; set; }
        public string? DynAllEntityProperties { get; set; }
        public string? DynCustomProperties { get; set; }
        public string? DynAllCustomProperties { get; set; }
        /// <summary>
        /// Holds the addresses of the circuit devices at this entity, joined with " | " and sorted
        /// by circuit order priority, then by address.
        /// </summary>
        public string? DynDeviceAddressLabels { get; set; }
        public string? DynWireLabelFromPrev { get; set; }
        public string? DynWireLabelToNext { get; set; }
        public int? DynEntityOriginCount { get; set; }
        public int? DynEntityConnectionCount { get; set; }
        public string? DynCandelaString { get; set; }
        public string? DynDecibelString { get; set; }
        public string? DynWattString { get; set; }
        /// <summary>
        /// Built last, from the other fields, by GenerateFinalDeviceLabel.
        /// </summary>
        public string? DynDeviceLabel { get; set; }
        public string? BlockName { get; set; }
        public string? DynRoom { get; set; }
        public string? DynFloor { get; set; }
        public string? DynLocation { get; set; }
        public string? DynMapNumber { get; set; }
        public string? MaintenanceDate { get; set; }
        public bool? IsManufCode { get; set; }
        public string? Attr_MaintenanceDate { get; set; }
        public string? Attr_MaintenancePerformedBy { get; set; }
        public string? Attr_PerformedBy { get; set; }
        public string? Attr_Tagnumber { get; set; }
        public string? Attr_Tagnum { get; set; }
    }

    /// <summary>
    /// Works over one ProjectCache: the address and wire path generators are injected, while the
    /// four property, rating and count generators are created here over the same cache with no
    /// logger.
    /// </summary>
    public class DeviceLabelProvider : IDeviceLabelProvider
    {
        private readonly ProjectCache _cache;
        private readonly DeviceAddressLabelGenerator _deviceAddressGenerator;
        private readonly WirePathLabelGenerator _wirePathGenerator;
        private readonly CustomPropertiesGenerator _customPropertiesGenerator;
        private readonly EntityPropertiesGenerator _entityPropertiesGenerator;
        private readonly PowerRatingsGenerator _powerRatingsGenerator;
        private readonly EntityCountsGenerator _entityCountsGenerator;
        private readonly ILogger<DeviceLabelProvider>? _logger;

        /// <summary>
        /// Lazily built index of CircuitDevices grouped by (DrawingId, EntityHandle).
        /// Used to look up devices at a specific polyline vertex.
        /// </summary>
        private Dictionary<(Guid DrawingId, string EntityHandle), List<CircuitDevice>>? _deviceByPolylineIndex;
        /// <summary>
        /// Static, so one lock is shared by every DeviceLabelProvider instance even though each
        /// holds its own index.
        /// </summary>
        private static readonly object _deviceIndexLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceLabelProvider"/> class.
        /// </summary>
        /// <param name="cache">The project cache to read from.</param>
        /// <param name="deviceAddressGen">Generator for device address labels.</param>
        /// <param name="wirePathGen">Generator for wire path labels.</param>
        /// <param name="logger">Optional logger for diagnostic output.</param>
        public DeviceLabelProvider(
            ProjectCache cache,
            DeviceAddressLabelGenerator deviceAddressGen,
            WirePathLabelGenerator wirePathGen,
            ILogger<DeviceLabelProvider>? logger = null)
        {
            // The three injected dependencies are required; the logger is optional and every log
            // call goes through ?., so a null logger just turns logging off.
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _deviceAddressGenerator = deviceAddressGen ?? throw new ArgumentNullException(nameof(deviceAddressGen));
            _wirePathGenerator = wirePathGen ?? throw new ArgumentNullException(nameof(wirePathGen));
            _logger = logger;

            // Initialize property generators
            _customPropertiesGenerator = new CustomPropertiesGenerator(cache, null);
            _entityPropertiesGenerator = new EntityPropertiesGenerator(cache, null);
            _powerRatingsGenerator = new PowerRatingsGenerator(cache, null);
            _entityCountsGenerator = new EntityCountsGenerator(cache, null);
        }

        /// <summary>
        /// Builds the reverse index mapping (DrawingId, EntityHandle) → List&lt;CircuitDevice&gt;.
        /// Built once on first call and reused for all subsequent lookups.
        /// </summary>
        /// <returns>A dictionary mapping entity keys to their associated CircuitDevices.</returns>
        private Dictionary<(Guid DrawingId, string EntityHandle), List<CircuitDevice>> GetDeviceByPolylineIndex()
        {
            // Double-checked pattern: the first read skips the lock once the index exists, and the
            // second check inside the lock stops two threads that both saw null from building it
            // twice.
            if (_deviceByPolylineIndex != null)
                return _deviceByPolylineIndex;

            lock (_deviceIndexLock)
            {
                if (_deviceByPolylineIndex != null)
                    return _deviceByPolylineIndex;

                // Grouping is by the circuit device's entity rather than its own key, so several
                // circuit devices at one vertex land in the same list.
                _deviceByPolylineIndex = _cache.CircuitDevices.GetAll()
                    .GroupBy(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle))
                    .ToDictionary(g => g.Key, g => g.Select(cd => cd.Entity).ToList());

                // Count is the number of distinct (DrawingId, EntityHandle) keys, not of circuit
                // devices; three circuit devices at one vertex make one entry.
                _logger?.LogDebug("Built device-by-polyline index with {Count} entries", _deviceByPolylineIndex.Count);
                return _deviceByPolylineIndex;
            }
        }

        /// <summary>
        /// Generates all device label values for a polyline vertex.
        /// </summary>
        /// <param name="drawingId">The drawing ID.</param>
        /// <param name="entityHandle">The entity handle (vertex).</param>
        /// <returns>Device label data object ready for serialization.</returns>
        public DeviceLabelData GenerateDeviceLabels(Guid drawingId, string entityHandle)
        {
            try
            {
                // Look up EntitiesTable from cache
                var entityKey = (drawingId, entityHandle);
                // A key missing from the cache yields an empty label object rather than an
                // exception, logged as a warning.
                var cachedEntity = _cache.Entities.Get(entityKey);

                if (cachedEntity == null)
                {
                    _logger?.LogWarning("Entity not found in cache: DrawingId={DrawingId}, Handle={Handle}",
                        drawingId, entityHandle);
                    return CreateEmptyLabelData(drawingId, entityHandle);
                }

                // Try to get full label data from cached entity
                return cachedEntity.GetOrCompute("DeviceLabelData", () => ComputeLabelData(cachedEntity.Entity));
            }
            catch (Exception ex)
            {
                // Any exception during lookup or computation, including from the generators, is
                // logged and replaced by an empty label, so callers get a result instead of the
                // exception.
                _logger?.LogError(ex, "Error generating device labels for DrawingId={DrawingId}, Handle={Handle}",
                    drawingId, entityHandle);
                return CreateEmptyLabelData(drawingId, entityHandle);
            }
        }

        /// <summary>
        /// Computes label data for an entity.
        /// </summary>
        private DeviceLabelData ComputeLabelData(EntitiesTable entity)
        {
            // Fields are filled in dependency order: the rating strings, address and wire labels
            // and block name must all be set before GenerateFinalDeviceLabel reads them at the
            // end.
            var drawingId = entity.DrawingId;
            var entityHandle = entity.EntityHandle;

            // Initialize result with basic properties
            var result = new DeviceLabelData
            {
                DrawingId = drawingId,
                EntityHandle = entityHandle,
                DeviceId = entity.DeviceId,
                IsExisting = entity.IsExisting,
                SuppressPanelLabel = entity.SuppressPanelLabel,
                SuppressNodeLabel = entity.SuppressNodeLabel,
                SuppressCircuitLabel = entity.SuppressCircuitLabel,
                SuppressAddressLabel = entity.SuppressAddressLabel,
                SuppressWattsLabel = entity.SuppressWattsLabel,
                SuppressCandelaLabel = entity.SuppressCandelaLabel,
                ShowDecibelsLabel = entity.ShowDecibelsLabel,
                ApplySubAddressing = entity.ApplySubAddressing,
                SuppressEOL = entity.SuppressEOL,
                ShowBranchNo = entity.ShowBranchNo,
                DynEntityOriginCount = _entityCountsGenerator.GetEntityOriginCount(drawingId, entityHandle),
                DynEntityConnectionCount = _entityCountsGenerator.GetEntityConnectionCount(drawingId, entityHandle),
                DynEntityProperties = _entityPropertiesGenerator.GenerateEntityPropertiesString(drawingId, entityHandle),
                DynCustomProperties = _customPropertiesGenerator.GenerateCustomPropertiesString(entity.DeviceId),
                DynAllEntityProperties = _entityPropertiesGenerator.GenerateAllEntityPropertiesString(drawingId, entityHandle),
                DynAllCustomProperties = _customPropertiesGenerator.GenerateAllCustomPropertiesString(entity.DeviceId),
                DynRoom = _entityPropertiesGenerator.GetPropertyValue(drawingId, entityHandle, "DeviceRoom"),
                DynFloor = _entityPropertiesGenerator.GetPropertyValue(drawingId, entityHandle, "Floor"),
                DynLocation = _entityPropertiesGenerator.GetPropertyValue(drawingId, entityHandle, "Location"),
                DynMapNumber = _entityPropertiesGenerator.GetPropertyValue(drawingId, entityHandle, "MapNumber")
            };

            // Generate power ratings strings (candela, decibel, watt).
            var device = _cache.Entities.Get((drawingId, entityHandle))?.Entity;
            // If the entity is not found here, the three rating strings stay null and
            // GenerateFinalDeviceLabel omits them, since it tests with string.IsNullOrEmpty.
            if (device != null)
            {
                // The entity's suppress or show flag is passed to each rating generator and is
                // also checked again during final formatting.
                result.DynCandelaString = _powerRatingsGenerator.GenerateCandelaStringForEntity(drawingId, entityHandle, device.SuppressCandelaLabel);
                result.DynDecibelString = _powerRatingsGenerator.GenerateDecibelStringForEntity(drawingId, entityHandle, device.ShowDecibelsLabel);
                result.DynWattString = _powerRatingsGenerator.GenerateWattStringForEntity(drawingId, entityHandle, device.SuppressWattsLabel);
            }

            // Generate device address labels
            GenerateDeviceAddressLabels(result, drawingId, entityHandle);

            // Generate block name from device
            GenerateBlockName(result, entity.DeviceId);

            // Generate final formatted device label
            result.DynDeviceLabel = GenerateFinalDeviceLabel(result);

            return result;
        }

        /// <summary>
        /// Generates the block name for a device.
        /// </summary>
        private void GenerateBlockName(DeviceLabelData result, Guid deviceId)
        {
            // A missing device, or one without a BlockId, gives an empty block name rather than
            // null.
            var device = _cache.Devices.Get(deviceId)?.Entity;
            if (device?.BlockId == null)
            {
                result.BlockName = string.Empty;
                return;
            }

            // BlockDefinitions is read with ?., so a cache without that table also falls back to
            // an empty name.
            var blockDef = _cache.BlockDefinitions?.Get(device.BlockId.Value)?.Entity;
            result.BlockName = blockDef?.BlockName ?? string.Empty;
        }

        /// <summary>
        /// Generates device address labels for all circuit devices at this instance.
        /// Uses the reverse index for lookup instead of iterating all CircuitDevices.
        /// </summary>
        private void GenerateDeviceAddressLabels(DeviceLabelData result, Guid drawingId, string entityHandle)
        {
            // With no circuit devices at this entity, all three address and wire fields become
            // empty strings, not null.
            if (!GetDeviceByPolylineIndex().TryGetValue((drawingId, entityHandle), out var circuitDevices)
                || !circuitDevices.Any())
            {
                result.DynDeviceAddressLabels = string.Empty;
                result.DynWireLabelFromPrev = string.Empty;
                result.DynWireLabelToNext = string.Empty;
                return;
            }

            // Get device addresses with circuit order sorting
            var showWirepathLabel = _cache.Options.Get(1)?.Entity?.ShowWirepathLabelAtDevices ?? false;

            // Empty or null addresses are dropped; the rest are ordered by the priority
            // LabelFormattingSettings gives the limit type's name (null when TypeId is unset),
            // then by address text. For example, "B2" with priority 0 and "A1" with priority 1
            // come out as "B2 | A1". Duplicate addresses are kept.
            var deviceAddresses = circuitDevices
                .Select(cd => new
                {
                    Address = _deviceAddressGenerator.GenerateDeviceAddressLabel(cd.CircuitDeviceId),
                    CircuitOrder = LabelFormattingSettings.GetCircuitOrderPriority(
                        cd.TypeId.HasValue ? _cache.LimitTypes.Get(cd.TypeId.Value)?.Entity?.TypeName : null)
                })
                .Where(x => !string.IsNullOrEmpty(x.Address))
                .OrderBy(x => x.CircuitOrder)
                .ThenBy(x => x.Address)
                .Select(x => x.Address)
                .ToList();

            result.DynDeviceAddressLabels = deviceAddresses.Any() ? string.Join(" | ", deviceAddresses) : string.Empty;

            // Wire labels are produced only when option row 1 enables ShowWirepathLabelAtDevices;
            // a missing row or entity counts as disabled.
            if (showWirepathLabel)
            {
                // Unlike addresses, wire labels are deduplicated with Distinct and keep the order
                // of the circuit device list, so two devices reporting the same label show it
                // once.
                var wireFromPrev = circuitDevices
                    .Select(cd => _wirePathGenerator.GenerateWireLabelFromPrevious(cd.CircuitDeviceId))
                    .Where(label => !string.IsNullOrEmpty(label))
                    .Distinct()
                    .ToList();

                result.DynWireLabelFromPrev = wireFromPrev.Any() ? string.Join(" | ", wireFromPrev) : string.Empty;

                var wireToNext = circuitDevices
                    .Select(cd => _wirePathGenerator.GenerateWireLabelToNext(cd.CircuitDeviceId))
                    .Where(label => !string.IsNullOrEmpty(label))
                    .Distinct()
                    .ToList();

                result.DynWireLabelToNext = wireToNext.Any() ? string.Join(" | ", wireToNext) : string.Empty;
            }
            else
            {
                result.DynWireLabelFromPrev = string.Empty;
                result.DynWireLabelToNext = string.Empty;
            }
        }

        /// <summary>
        /// Generates the final formatted device label from assembled components.
        /// </summary>
        private string GenerateFinalDeviceLabel(DeviceLabelData result)
        {
            // Lines are appended in a fixed order: candela when split, addresses, ratings, custom
            // properties, entity properties, wire from previous, wire to next, then the existing
            // marker.
            var sb = new StringBuilder();

            // Read “Show all properties on single line” configuration
            var showPropertiesSingleLine = _cache.Options.Get(1)?.Entity?.ShowPropertiesOnSingleLine ?? false;

            // Read candela/address split config
            var splitAroundAddress = LabelFormattingSettings.SplitRatingsAroundAddress;

            // Compute suppress states
            bool candelaDisplay = result.SuppressCandelaLabel != true && !string.IsNullOrEmpty(result.DynCandelaString);
            // Candela and watts show unless explicitly suppressed, while decibels show only when
            // explicitly requested; each also needs a non-empty string.
            bool wattDisplay = result.SuppressWattsLabel != true && !string.IsNullOrEmpty(result.DynWattString);
            bool decibelDisplay = result.ShowDecibelsLabel == true && !string.IsNullOrEmpty(result.DynDecibelString);

            // If splitting, candela goes above address; otherwise it joins the ratings list below
            if (splitAroundAddress && candelaDisplay)
            {
                // With SplitRatingsAroundAddress on, candela gets its own line above the
                // addresses.
                sb.Append(result.DynCandelaString);
                sb.Append("\n");
            }

            if (!string.IsNullOrEmpty(result.DynDeviceAddressLabels))
            {
                sb.Append(result.DynDeviceAddressLabels);
                sb.Append("\n");
            }

            // Build consolidated ratings line(s) from candela, watt, and decibel
            // If candela is already placed above, exclude it from the ratings line
            var ratingsParts = new List<string>();
            // Candela joins the ratings only when it was not already placed above, so it appears
            // at most once.
            if (!splitAroundAddress && candelaDisplay) ratingsParts.Add(result.DynCandelaString);
            if (wattDisplay) ratingsParts.Add(result.DynWattString);
            if (decibelDisplay) ratingsParts.Add(result.DynDecibelString);

            if (ratingsParts.Any())
            {
                // Example: with watts "15W" and decibels "85dB", the single-line option gives one
                // line "15W, 85dB"; otherwise each rating gets its own line.
                if (showPropertiesSingleLine)
                {
                    sb.Append(string.Join(", ", ratingsParts));
                    sb.Append("\n");
                }
                else
                {
                    foreach (var ratingPart in ratingsParts)
                    {
                        sb.Append(ratingPart);
                        sb.Append("\n");
                    }
                }
            }
            // After handling address/ratings, append additional properties
            if (!string.IsNullOrEmpty(result.DynCustomProperties))
            {
                sb.Append(result.DynCustomProperties);
                sb.Append("\n");
            }

            if (!string.IsNullOrEmpty(result.DynEntityProperties))
            {
                sb.Append(result.DynEntityProperties);
                sb.Append("\n");
            }

            if (!string.IsNullOrEmpty(result.DynWireLabelFromPrev))
            {
                sb.Append(result.DynWireLabelFromPrev);
                sb.Append("\n");
            }

            if (!string.IsNullOrEmpty(result.DynWireLabelToNext))
            {
                sb.Append(result.DynWireLabelToNext);
                sb.Append("\n");
            }

            // An existing device ends with "EXIST"; otherwise a newline is appended, which the
            // final trim then removes.
            if (result.IsExisting == true)
                sb.Append("EXIST");
            else
                sb.Append("\n");

            // Trailing spaces, tabs, line breaks and commas are stripped, so the label does not
            // end in a blank line; address "A1" and watts "15W" on a device that is not existing
            // give "A1\n15W".
            return sb.ToString().TrimEnd(' ', '\t', '\n', '\r', ',');
        }

        /// <summary>
        /// Invalidates cached label data for a specific entity.
        /// </summary>
        public void InvalidateDeviceLabels(Guid drawingId, string entityHandle)
        {
            // Invalidate entity's cached computation
            var cachedEntity = _cache.Entities.Get((drawingId, entityHandle));
            // Only the label stored on this entity is dropped; the next GenerateDeviceLabels call
            // for it recomputes.
            cachedEntity?.InvalidateCache("DeviceLabelData");

            // Cascade to all circuit devices associated with this entity
            var circuitDevices = _cache.CircuitDevices.GetAll()
                .Where(cd => cd.Entity.DrawingId == drawingId
                          && cd.Entity.EntityHandle == entityHandle)
                .ToList();

            // Circuit devices are found by scanning the whole table rather than the polyline
            // index, so this works whether or not the index is built. Each one loses its address,
            // wire and label entries.
            foreach (var circuitDevice in circuitDevices)
            {
                circuitDevice.InvalidateCache("DeviceAddressLabel");
                circuitDevice.InvalidateCache("WireLabelFromPrev");
                circuitDevice.InvalidateCache("WireLabelToNext");
                circuitDevice.InvalidateCache("DeviceLabel");
            }
        }

        /// <summary>
        /// Invalidates all cached label data.
        /// </summary>
        public void InvalidateAll()
        {
            // Clearing under the same lock used for building keeps this from interleaving with a
            // build in progress; the next lookup rebuilds from the current cache.
            lock (_deviceIndexLock)
            {
                _deviceByPolylineIndex = null;
            }

            // The entity counts generator keeps its own index, cleared here too; property
            // generator indexes are left alone and are cleared by InvalidatePropertyIndexes.
            _entityCountsGenerator.InvalidateIndex();

            // Invalidate entity-level cache
            foreach (var cachedEntity in _cache.Entities.GetAll())
            {
                cachedEntity.InvalidateCache("DeviceLabelData");
            }

            // Also invalidate circuit device labels
            foreach (var circuitDevice in _cache.CircuitDevices.GetAll())
            {
                circuitDevice.InvalidateCache("DeviceAddressLabel");
                circuitDevice.InvalidateCache("WireLabelFromPrev");
                circuitDevice.InvalidateCache("WireLabelToNext");
                circuitDevice.InvalidateCache("DeviceLabel");
            }
        }

        /// <summary>
        /// Invalidates the circuit device polyline index and the entity counts index.
        /// </summary>
        public void InvalidateCircuitDeviceIndex()
        {
            // Cached DeviceLabelData on entities is not cleared here, so labels already computed
            // keep their old address and wire text until invalidated separately.
            lock (_deviceIndexLock)
            {
                _deviceByPolylineIndex = null;
            }

            _entityCountsGenerator.InvalidateIndex();
        }

        /// <summary>
        /// Invalidates property generator indexes.
        /// </summary>
        public void InvalidatePropertyIndexes()
        {
            // Clears the indexes of the three generators that read properties and ratings; the
            // entity counts index is cleared by the other two invalidation methods.
            _customPropertiesGenerator.InvalidateIndex();
            _entityPropertiesGenerator.InvalidateIndex();
            _powerRatingsGenerator.InvalidateIndex();
        }

        private DeviceLabelData CreateEmptyLabelData(Guid drawingId, string entityHandle)
        {
            // Returned when the entity is missing or computation throws: the ids are echoed back,
            // DeviceId is Guid.Empty, counts are zero and most strings empty, while the boolean
            // flags and the two DynAll strings stay null.
            return new DeviceLabelData
            {
                DrawingId = drawingId,
                EntityHandle = entityHandle,
                DeviceId = Guid.Empty,
                DynEntityProperties = string.Empty,
                DynCustomProperties = string.Empty,
                DynDeviceAddressLabels = string.Empty,
                DynWireLabelFromPrev = string.Empty,
                DynWireLabelToNext = string.Empty,
                DynCandelaString = string.Empty,
                DynDecibelString = string.Empty,
                DynWattString = string.Empty,
                DynDeviceLabel = string.Empty,
                DynEntityOriginCount = 0,
                DynEntityConnectionCount = 0,
                DynRoom = string.Empty,
                DynFloor = string.Empty,
                DynLocation = string.Empty,
                DynMapNumber = string.Empty,
                BlockName = string.Empty
            };
        }
    }
}
