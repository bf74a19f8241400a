using System.Linq;

namespace AlriMex.ReportEngine.Core
{
    /// <summary>
    /// Context data for a single report row using entity tables and helper classes
    /// </summary>
    public class ReportRowContext
    {
        /// <summary>
        /// Entity table record (source data)
        /// </summary>
        public jalnenex.workingdb.EntitiesTable Entity { get; set; }

        /// <summary>
        /// Device table record (device definition)
        /// </summary>
        public jalnenex.workingdb.DeviceTable Device { get; set; }

        /// <summary>
        /// Manufacturer information
        /// </summary>
        public jalnenex.workingdb.Manufacturer Manufacturer { get; set; }

        /// <summary>
        /// Category information
        /// </summary>
        public jalnenex.workingdb.Category Category { get; set; }

        /// <summary>
        /// Product line information  
        /// </summary>
        public jalnenex.workingdb.ProductLine ProductLine { get; set; }

        /// <summary>
        /// Block definition (for legend blocks)
        /// </summary>
        public jalnenex.workingdb.DefaultBlockDefinition BlockDefinition { get; set; }

        /// <summary>
        /// Assembly configuration (for SubParts and CableAssemblies expansion)
        /// </summary>
        public jalnenex.workingdb.AssemblyConfiguration AssemblyConfig { get; set; }

        /// <summary>
        /// Label generator data (parsed label values)
        /// </summary>
        public AlriMex.EntityCache.LabelGenerators.DeviceLabelData LabelData { get; set; }

        /// <summary>
        /// Parent device (for assembly components)
        /// </summary>
        public jalnenex.workingdb.DeviceTable ParentDevice { get; set; }

        /// <summary>
        /// Create context from entity table record
        /// </summary>
        public static ReportRowContext FromEntity(jalnenex.workingdb.EntitiesTable entity, AlriMex.EntityCache.LabelGenerators.DeviceLabelData labelData = null)
        {
            // Every related record is read through the entity's DeviceTable, so an entity with no
            // device gets a context where device, maker, category, product line and block are all
            // null, while Entity and LabelData stay set. Navigation properties must already be
            // loaded for these to be filled.
            return new ReportRowContext
            {
                Entity = entity,
                Device = entity.DeviceTable,
                Manufacturer = entity.DeviceTable?.Manufacturer,
                Category = entity.DeviceTable?.Category_CategoryGuid,
                ProductLine = entity.DeviceTable?.ProductLine,
                BlockDefinition = entity.DeviceTable?.DefaultBlockDefinition_BlockId,
                LabelData = labelData
            };
        }

        /// <summary>
        /// Create context from assembly configuration component
        /// </summary>
        public static ReportRowContext FromAssemblyConfig(jalnenex.workingdb.AssemblyConfiguration assemblyConfig, jalnenex.workingdb.EntitiesTable parentEntity, AlriMex.EntityCache.LabelGenerators.DeviceLabelData labelData = null)
        {
            // Entity is the parent's entity record, not one for the sub part, so entity-based
            // columns show the parent's values while device columns describe the sub part from
            // DeviceTable_SubPartDeviceId. ParentDevice comes from the assembly side of the same
            // configuration. A null sub part device leaves all device-derived fields null but
            // keeps AssemblyConfig and ParentDevice set. assemblyConfig itself must not be null,
            // since it is read without a null check.
            return new ReportRowContext
            {
                Entity = parentEntity,
                Device = assemblyConfig.DeviceTable_SubPartDeviceId,
                Manufacturer = assemblyConfig.DeviceTable_SubPartDeviceId?.Manufacturer,
                Category = assemblyConfig.DeviceTable_SubPartDeviceId?.Category_CategoryGuid,
                ProductLine = assemblyConfig.DeviceTable_SubPartDeviceId?.ProductLine,
                BlockDefinition = assemblyConfig.DeviceTable_SubPartDeviceId?.DefaultBlockDefinition_BlockId,
                AssemblyConfig = assemblyConfig,
                ParentDevice = assemblyConfig.DeviceTable_AssemblyDeviceId,
                LabelData = labelData
            };
        }
    }
}
