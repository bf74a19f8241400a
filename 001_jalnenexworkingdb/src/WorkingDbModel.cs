using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        private DbSet<AssemblyConfiguration> assemblyConfigurations;
        private DbSet<AssemblyPartsTable> assemblyPartsTables;
        private DbSet<Cable> cables;
        private DbSet<Category> categories;
        private DbSet<CircuitClass> circuitClasses;
        private DbSet<CircuitDevice> circuitDevices;
        private DbSet<CircuitLimit> circuitLimits;
        private DbSet<CircuitLimitTemplate> circuitLimitTemplates;
        private DbSet<Circuit> circuits;
        private DbSet<CircuitTemplateDevice> circuitTemplateDevices;
        private DbSet<CircuitTemplateGroup> circuitTemplateGroups;
        private DbSet<CircuitTemplate> circuitTemplates;
        private DbSet<ConduitTable> conduitTables;
        private DbSet<CustomPropertiesTable> customPropertiesTables;
        private DbSet<DefaultBlockDefinition> defaultBlockDefinitions;
        private DbSet<DeviceDetail> deviceDetails;
        private DbSet<DeviceTable> deviceTables;
        private DbSet<DeviceType> deviceTypes;
        private DbSet<DeviceTypeTemplateDevice> deviceTypeTemplateDevices;
        private DbSet<DeviceTypeTemplateGroup> deviceTypeTemplateGroups;
        private DbSet<DeviceTypeTemplate> deviceTypeTemplates;
        private DbSet<Drawing> drawings;
        private DbSet<DynAssignedConduitId> dynAssignedConduitIds;
        private DbSet<EntitiesTable> entitiesTables;
        private DbSet<EntityPropertiesTable> entityPropertiesTables;
        private DbSet<EntityValidationTable> entityValidationTables;
        private DbSet<LabelTable> labelTables;
        private DbSet<LimitType> limitTypes;
        private DbSet<LockedAddress> lockedAddresses;
        private DbSet<MainCircuitType> mainCircuitTypes;
        private DbSet<Manufacturer> manufacturers;
        private DbSet<NodeMap> nodeMaps;
        private DbSet<Option> options;
        private DbSet<PreviousSegmentsTable> previousSegmentsTables;
        private DbSet<ProductLine> productLines;
        private DbSet<ProjectInfo> projectInfos;
        private DbSet<ProjectCode> projectCodes;
        private DbSet<ProjectRevision> projectRevisions;
        private DbSet<SegmentTable> segmentTables;
        private DbSet<SegmentType> segmentTypes;
        private DbSet<SystemsTable> systemsTables;
        private DbSet<TemplateDevice> templateDevices;
        private DbSet<TemplateFile> templateFiles;
        private DbSet<Template> templates;
        private DbSet<VersionTable> versionTables;
        private DbSet<VoltageType> voltageTypes;

        private DbSet<VwCircuitData> circuitDataViews;
        private DbSet<VwCircuitDeviceData> circuitDeviceDataViews;
        private DbSet<VwCircuitDeviceDataT2> circuitDeviceDataT2Views;
        private DbSet<VwCircuitDeviceDataT3> circuitDeviceDataT3Views;
        private DbSet<VwCircuitDeviceDataT4> circuitDeviceDataT4Views;
        private DbSet<VwCircuitDeviceDataT5> circuitDeviceDataT5Views;
        private DbSet<TmpDeviceTemplateItem> tmpDeviceTemplateItems;
        private DbSet<TmpDeviceTemplateOption> tmpDeviceTemplateOptions;
        private DbSet<TmpEntityList> tmpEntityLists;
        private DbSet<PnlCircuitFunction> pnlCircuitFunctions;
        private DbSet<PnlDeviceFunction> pnlDeviceFunctions;
        private DbSet<PnlFunctionValuesEnum> pnlFunctionValuesEnums;
        private DbSet<PnlLoopTypeEnum> pnlLoopTypeEnums;
        private DbSet<PnlPointTypeEnum> pnlPointTypeEnums;
        private DbSet<SegmentCircuits> segmentCircuitSets;
        private DbSet<VwCircuitdevicehierarchies> circuitDeviceHierarchyViews;

        public WorkingDbModel()
        {
        }

        public WorkingDbModel(DbContextOptions<WorkingDbModel> options)
            : base(options)
        {
        }

        /// <summary>
        /// Gets the System Compatibility ID for the device in the specified circuit
        /// </summary>
        /// <param name="circuitId">The circuit ID</param>
        /// <returns>System Compatibility ID or null if not found</returns>
        public long? GetSystemCompatibilityIdForCircuit(Guid? circuitId)
        {
            // A null circuit gives the same null as a circuit with no origin device, so callers
            // cannot tell the two cases apart.
            if (!circuitId.HasValue) return null;

            // Get the system compatibility ID from the origin device of the circuit
            return CircuitDevices
                .Where(cd => cd.CircuitId == circuitId.Value && cd.IsOrigin == true)
                .Select(cd => cd.DeviceTable.SystemCompatibilityId)
                .FirstOrDefault();
        }

        /// <summary>
        /// Gets devices in a drawing that are compatible with a specific circuit and not yet assigned to a circuit
        /// </summary>
        /// <param name="circuitId">Circuit ID</param>
        /// <param name="drawingId">Drawing ID</param>
        /// <returns>List of compatible devices with their drawing ID and entity handle</returns>
        public List<(Guid DrawingId, string EntityHandle)> GetCompatibleDevices(Guid? circuitId, Guid? drawingId)
        {
            // Missing IDs give an empty list, never null, so callers can iterate without checking.
            if (!circuitId.HasValue || !drawingId.HasValue)
                return new List<(Guid, string)>();

            // Get circuit class information
            var circuitClassIds = CircuitLimits
                .Where(c => c.CircuitId == circuitId.Value)
                .Select(c => c.TypeId)
                .ToHashSet();

            // A circuit with no limit rows has no class to match, so no entity could pass the type
            // filter. Returning here skips the drawing-wide query.
            if (!circuitClassIds.Any())
                return new List<(Guid, string)>();

            // Get system compatibility ID for the circuit
            long? systemCompatibilityId = GetSystemCompatibilityIdForCircuit(circuitId);

            // Get all entities that:
            // 1. Are in the drawing
            // 2. Have a device type that's compatible with the circuit class and not yet in a circuit
            // 3. Share a system compatibility bit with the circuit (if both are specified)
            return EntitiesTables
                .Where(e => e.DrawingId == drawingId.Value && 
                            e.DeviceTypes.Any(dt => circuitClassIds.Contains(dt.TypeId) && 
                            !dt.CircuitDevices.Any()) && (e.DeviceTable == null || 
                            e.DeviceTable.SystemCompatibilityId == null || 
                            systemCompatibilityId == null || 
                            (e.DeviceTable.SystemCompatibilityId & systemCompatibilityId) != 0))
                .Select(e => new { e.DrawingId, e.EntityHandle })
                .ToList()
                .Select(x => (x.DrawingId, x.EntityHandle))
                .ToList();
        }

        /// <summary>
        /// Asynchronously gets devices in a drawing that are compatible with a specific circuit and not yet assigned to a circuit
        /// </summary>
        /// <param name="circuitId">Circuit ID</param>
        /// <param name="drawingId">Drawing ID</param>
        /// <returns>List of compatible devices with their drawing ID and entity handle</returns>
        public async Task<List<(Guid DrawingId, string EntityHandle)>> GetCompatibleDevicesAsync(Guid? circuitId, Guid? drawingId)
        {
            if (!circuitId.HasValue || !drawingId.HasValue)
                return new List<(Guid, string)>();

            // Get circuit class information
            var circuitClassIds = await CircuitLimits
                .Where(c => c.CircuitId == circuitId.Value)
                .Select(c => c.TypeId)
                .ToHashSetAsync();

            if (!circuitClassIds.Any())
                return new List<(Guid, string)>();

            // Get system compatibility ID for the circuit
            long? systemCompatibilityId = GetSystemCompatibilityIdForCircuit(circuitId);

            // Get all entities that:
            // 1. Are in the drawing
            // 2. Have a device type that's compatible with the circuit class and not yet in a circuit
            // 3. Share a system compatibility bit with the circuit (if both are specified)
            var results = await EntitiesTables
                .Where(e => e.DrawingId == drawingId.Value && 
                            e.DeviceTypes.Any(dt => circuitClassIds.Contains(dt.TypeId) && 
                            !dt.CircuitDevices.Any()) && (e.DeviceTable == null || 
                            e.DeviceTable.SystemCompatibilityId == null || 
                            systemCompatibilityId == null || 
                            (e.DeviceTable.SystemCompatibilityId & systemCompatibilityId) != 0))
                .Select(e => new { e.DrawingId, e.EntityHandle })
                .ToListAsync();

            // The tuple conversion happens after materialization, for the same translation reason
            // as in the synchronous version.
            return results
                .Select(x => (x.DrawingId, x.EntityHandle))
                .ToList();
        }

        /// <summary>
        /// Gets devices that are already connected to the specified circuit
        /// </summary>
        /// <param name="circuitId">Circuit ID</param>
        /// <param name="drawingId">Drawing ID</param>
        /// <returns>List of connected devices with their drawing ID and entity handle</returns>
        public List<(Guid DrawingId, string EntityHandle)> GetConnectedDevices(Guid? circuitId, Guid? drawingId)
        {
            // Both IDs are required, and a missing one gives an empty list.
            if (!circuitId.HasValue || !drawingId.HasValue)
                return new List<(Guid, string)>();

            // Get devices that are already in the circuit
            return CircuitDevices
                .Where(cd => cd.CircuitId == circuitId.Value && cd.DrawingId == drawingId.Value)
                .Select(cd => new { cd.DrawingId, cd.EntityHandle })
                .ToList()
                .Select(x => (x.DrawingId, x.EntityHandle))
                .ToList();
        }
    }
}
