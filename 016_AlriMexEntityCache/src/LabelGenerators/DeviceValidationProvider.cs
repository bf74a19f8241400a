/*
 * Computes two validation flags per drawing entity from cached project data: whether the entity
 * has no device type rows, and whether any of its device groups still lacks connections. An
 * entity's device type rows are grouped by device and assembly configuration. Each group's
 * effective device table supplies a required connection count, which is compared with how many
 * rows in the group have a DeviceTypeId that appears among the entity's circuit devices.
 * GetDeviceValidation handles one handle, GetAllDeviceValidations handles a whole drawing, and the
 * two filter methods narrow its output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.EntityCache.Core;
using Microsoft.Extensions.Logging;
using jalnenex.workingdb;

namespace AlriMex.EntityCache.LabelGenerators
{
    /// <summary>
    /// Data provider for device input/output validation using cached entity data.
    /// </summary>
    public class DeviceValidationProvider : IDeviceValidationProvider
    {
        private readonly ProjectCache _cache;
        private readonly ILogger<DeviceValidationProvider> _logger;

        /// <summary>
        /// The logger may be null, in which case every logging call is skipped through the
        /// null-conditional operator and caught errors leave no trace.
        /// </summary>
        public DeviceValidationProvider(ProjectCache cache, ILogger<DeviceValidationProvider> logger = null)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _logger = logger;
        }

        /// <summary>
        /// Returns both flags for one entity, or both flags null if anything in the cache lookups
        /// throws.
        /// </summary>
        public DeviceValidationData GetDeviceValidation(Guid drawingId, string entityHandle)
        {
            try
            {
                DeviceValidationData item = new DeviceValidationData
                {
                    DrawingId = drawingId,
                    EntityHandle = entityHandle
                };

                var deviceTypes = _cache.DeviceTypes.GetAll()
                    .Where((CachedEntity<DeviceType> dt) => dt.Entity.DrawingId == drawingId && dt.Entity.EntityHandle == entityHandle)
                    .ToList();

                // With no device type rows the entity has nothing to connect, so the unconnected
                // flag is false and the grouping work is skipped.
                item.DynHasNoAssignedDeviceTypes = !deviceTypes.Any();
                if (!deviceTypes.Any())
                {
                    item.DynHasUnconnectedDeviceTypes = false;
                    return item;
                }

                // Each device type row has its own DeviceTypeId, so a circuit device counts only
                // toward the row it is connected to.
                var connectedDeviceTypeIds = _cache.CircuitDevices.GetAll()
                    .Where((CachedEntity<CircuitDevice> cd) => cd.Entity.DrawingId == drawingId && cd.Entity.EntityHandle == entityHandle)
                    .Select((CachedEntity<CircuitDevice> cd) => cd.Entity.DeviceTypeId)
                    .ToHashSet();

                // Rows sharing a device and an assembly configuration are judged together, because
                // the required quantity comes from the table resolved for that pair.
                var deviceTypeGroups = deviceTypes
                    .GroupBy((CachedEntity<DeviceType> dt) => (dt.Entity.DeviceId, dt.Entity.AssemblyConfigurationId))
                    .ToList();

                // Becomes true at the first group that falls short, and the loop stops there, so
                // later groups are not examined.
                bool yesResult = false;
                foreach (var group in deviceTypeGroups)
                {
                    // A miss yields a null device, which is still passed on to the table resolver.
                    DeviceTable device = _cache.Devices.Get(group.Key.DeviceId)?.Entity;
                    // A group whose configuration resolves to no table is ignored and cannot make
                    // the entity count as unconnected.
                    DeviceTable config = _cache.ResolveEffectiveDeviceTableForAssemblyConfig(group.Key.AssemblyConfigurationId, device);

                    if (config == null) continue;

                    // With no required quantity, every row must be connected: 3 rows with 2
                    // connected is unconnected, 3 of 3 moves on. A required quantity of 0 never
                    // flags. Otherwise fewer connections than required flags, so a requirement of
                    // 2 is met by 2 connected rows even if the group has 4. A requirement of 5 on
                    // a 3-row group always flags.
                    int? requiredAmount = config.RequiredConnectionQty;
                    int currentConnections = group.Count(dt => connectedDeviceTypeIds.Contains(dt.Entity.DeviceTypeId));
                    int maxAllowed = group.Count();

                    if (requiredAmount == null)
                    {
                        if (currentConnections >= maxAllowed) continue;
                        yesResult = true;
                        break;
                    }
                    else if (requiredAmount != 0 && currentConnections < requiredAmount)
                    {
                        yesResult = true;
                        break;
                    }
                }

                item.DynHasUnconnectedDeviceTypes = yesResult;

                return item;
            }
            catch (Exception ex)
            {
                // Null flags let callers tell a failed lookup from a computed false.
                _logger?.LogError(ex, "Error getting device validation for {DrawingId}/{EntityHandle}", drawingId, entityHandle);
                return new DeviceValidationData
                {
                    DrawingId = drawingId,
                    EntityHandle = entityHandle,
                    DynHasUnconnectedDeviceTypes = null,
                    DynHasNoAssignedDeviceTypes = null
                };
            }
        }

        public List<DeviceValidationData> GetAllDeviceValidations(Guid drawingId)
        {
            try
            {
                // Rows without a handle are dropped here, since they could not serve as dictionary
                // keys and would match no entity anyway.
                Dictionary<string, List<CachedEntity<DeviceType>>> deviceTypesByEntity = _cache.DeviceTypes.GetAll()
                    .Where((CachedEntity<DeviceType> dt) => dt.Entity.DrawingId == drawingId && dt.Entity.EntityHandle != null)
                    .GroupBy((CachedEntity<DeviceType> dt) => dt.Entity.EntityHandle)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Builds the connected DeviceTypeIds per handle once, so the per-entity loop below
                // does dictionary lookups instead of rescanning the whole circuit device cache.
                Dictionary<string, HashSet<Guid?>> circuitDevicesByEntity = _cache.CircuitDevices.GetAll()
                    .Where((CachedEntity<CircuitDevice> cd) => cd.Entity.DrawingId == drawingId && cd.Entity.EntityHandle != null)
                    .GroupBy((CachedEntity<CircuitDevice> cd) => cd.Entity.EntityHandle)
                    .ToDictionary(g => g.Key, g => g.Select((CachedEntity<CircuitDevice> cd) => cd.Entity.DeviceTypeId).ToHashSet());

                // The result holds one item per entity in the drawing, including entities with no
                // device types, which get the no-assigned flag.
                List<CachedEntity<EntitiesTable>> entitiesTable = _cache.Entities.GetAll()
                    .Where(e => e.Entity.DrawingId == drawingId)
                    .ToList();
                
                List<DeviceValidationData> result = new List<DeviceValidationData>(entitiesTable.Count);

                foreach (CachedEntity<EntitiesTable> entity in entitiesTable)
                {
                    DeviceValidationData item = new DeviceValidationData
                    {
                        DrawingId = drawingId,
                        EntityHandle = entity.Entity.EntityHandle
                    };

                    // Matches the single-entity early exit: no rows means no-assigned true and
                    // unconnected false.
                    if (!deviceTypesByEntity.TryGetValue(entity.Entity.EntityHandle, out var deviceTypes) || deviceTypes.Count == 0)
                    {
                        item.DynHasNoAssignedDeviceTypes = true;
                        item.DynHasUnconnectedDeviceTypes = false;
                        result.Add(item);
                        continue;
                    }

                    item.DynHasNoAssignedDeviceTypes = false;
                    // Entities with no circuit devices get an empty set, so every group counts
                    // zero connections.
                    HashSet<Guid?> connectedDeviceTypeIds = circuitDevicesByEntity.TryGetValue(entity.Entity.EntityHandle, out var ids) ? ids : new HashSet<Guid?>();

                    bool yesResult = false;
                    // Uses the same grouping and the same quantity rules as GetDeviceValidation,
                    // so both methods agree for any entity.
                    foreach (var group in deviceTypes.GroupBy(dt => (dt.Entity.DeviceId, dt.Entity.AssemblyConfigurationId)))
                    {
                        DeviceTable deviceType = _cache.Devices.Get(group.Key.DeviceId)?.Entity;
                        DeviceTable config = _cache.ResolveEffectiveDeviceTableForAssemblyConfig(group.Key.AssemblyConfigurationId, deviceType);

                        if (config == null) continue;

                        int? requiredAmount = config.RequiredConnectionQty;
                        int currentConnections = group.Count(dt => connectedDeviceTypeIds.Contains(dt.Entity.DeviceTypeId));
                        int maxAllowed = group.Count();

                        if (requiredAmount == null)
                        {
                            if (currentConnections >= maxAllowed) continue;
                            yesResult = true;
                            break;
                        }
                        else if (requiredAmount != 0 && currentConnections < requiredAmount)
                        {
                            yesResult = true;
                            break;
                        }
                    }

                    item.DynHasUnconnectedDeviceTypes = yesResult;
                    result.Add(item);
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting all device validations for drawing {DrawingId}", drawingId);
                // On failure an empty list is returned, which looks the same as a drawing with no
                // entities.
                return new List<DeviceValidationData>();
            }
        }

        public List<DeviceValidationData> GetEntitiesWithAvailableInputs(Guid drawingId)
        {
            try
            {
                // Keeps entities where some device group is short of its required connections.
                // Flags here are always true or false, since GetAllDeviceValidations sets both for
                // every item it returns.
                return GetAllDeviceValidations(drawingId)
                    .Where(v => v.DynHasUnconnectedDeviceTypes == true)
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting entities with available inputs for drawing {DrawingId}", drawingId);
                return new List<DeviceValidationData>();
            }
        }

        public List<DeviceValidationData> GetEntitiesWithNoInput(Guid drawingId)
        {
            try
            {
                // Keeps entities that have no device type rows at all. Any error inside
                // GetAllDeviceValidations is already caught there and produces an empty list
                // rather than reaching this catch.
                return GetAllDeviceValidations(drawingId)
                    .Where(v => v.DynHasNoAssignedDeviceTypes == true)
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting entities with no input for drawing {DrawingId}", drawingId);
                return new List<DeviceValidationData>();
            }
        }
    }
}
