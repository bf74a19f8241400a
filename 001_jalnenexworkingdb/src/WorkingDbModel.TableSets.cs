/*
 * Exposes the context's entity sets as public virtual DbSet properties, and each one reads and
 * writes a same-named lower-camel-case field. Every property has a public setter, so EF Core's
 * DbContext assigns a DbSet instance to each one when the context is created. Each DbSet<T>
 * property also adds T to the model by convention. Other members of the class query these sets
 * with LINQ; for example, GetCompatibleCircuitIds joins CircuitDevices to DeviceTypes and
 * LimitTypes and then filters CircuitLimits.
 */
namespace jalnenex.workingdb;

using Microsoft.EntityFrameworkCore;

public partial class WorkingDbModel : DbContext
{
	/// <summary>
	/// Because this property and all the others are virtual, a subclass or mocking library can
	/// override them and return a substitute set in tests.
	/// </summary>
	public virtual DbSet<AssemblyConfiguration> AssemblyConfigurations { get => assemblyConfigurations; set => assemblyConfigurations = value; }

	public virtual DbSet<AssemblyPartsTable> AssemblyPartsTables { get => assemblyPartsTables; set => assemblyPartsTables = value; }

	public virtual DbSet<Cable> Cables { get => cables; set => cables = value; }

	public virtual DbSet<Category> Categories { get => categories; set => categories = value; }

	public virtual DbSet<CircuitClass> CircuitClasses { get => circuitClasses; set => circuitClasses = value; }

	/// <summary>
	/// GetCompatibleCircuitIds filters this set by CircuitId and joins it to DeviceTypes on the
	/// pair DeviceId and TypeId, so a circuit device counts only when both values match a
	/// DeviceType row.
	/// </summary>
	public virtual DbSet<CircuitDevice> CircuitDevices { get => circuitDevices; set => circuitDevices = value; }

	/// <summary>
	/// GetCompatibleCircuitIds keeps rows here whose non-null TypeId is among the collected limit
	/// type IDs, skips the queried circuit's own rows, and returns the distinct CircuitId values.
	/// </summary>
	public virtual DbSet<CircuitLimit> CircuitLimits { get => circuitLimits; set => circuitLimits = value; }

	public virtual DbSet<CircuitLimitTemplate> CircuitLimitTemplates { get => circuitLimitTemplates; set => circuitLimitTemplates = value; }

	public virtual DbSet<Circuit> Circuits { get => circuits; set => circuits = value; }

	public virtual DbSet<CircuitTemplateDevice> CircuitTemplateDevices { get => circuitTemplateDevices; set => circuitTemplateDevices = value; }

	public virtual DbSet<CircuitTemplateGroup> CircuitTemplateGroups { get => circuitTemplateGroups; set => circuitTemplateGroups = value; }

	public virtual DbSet<CircuitTemplate> CircuitTemplates { get => circuitTemplates; set => circuitTemplates = value; }

	public virtual DbSet<ConduitTable> ConduitTables { get => conduitTables; set => conduitTables = value; }

	public virtual DbSet<CustomPropertiesTable> CustomPropertiesTables { get => customPropertiesTables; set => customPropertiesTables = value; }

	public virtual DbSet<DefaultBlockDefinition> DefaultBlockDefinitions { get => defaultBlockDefinitions; set => defaultBlockDefinitions = value; }

	public virtual DbSet<DeviceDetail> DeviceDetails { get => deviceDetails; set => deviceDetails = value; }

	public virtual DbSet<DeviceTable> DeviceTables { get => deviceTables; set => deviceTables = value; }

	/// <summary>
	/// Rows are reached from CircuitDevices on DeviceId plus TypeId, and their TypeId then drives
	/// the join to LimitTypes.
	/// </summary>
	public virtual DbSet<DeviceType> DeviceTypes { get => deviceTypes; set => deviceTypes = value; }

	public virtual DbSet<DeviceTypeTemplateDevice> DeviceTypeTemplateDevices { get => deviceTypeTemplateDevices; set => deviceTypeTemplateDevices = value; }

	public virtual DbSet<DeviceTypeTemplateGroup> DeviceTypeTemplateGroups { get => deviceTypeTemplateGroups; set => deviceTypeTemplateGroups = value; }

	public virtual DbSet<DeviceTypeTemplate> DeviceTypeTemplates { get => deviceTypeTemplates; set => deviceTypeTemplates = value; }

	public virtual DbSet<Drawing> Drawings { get => drawings; set => drawings = value; }

	public virtual DbSet<DynAssignedConduitId> DynAssignedConduitIds { get => dynAssignedConduitIds; set => dynAssignedConduitIds = value; }

	public virtual DbSet<EntitiesTable> EntitiesTables { get => entitiesTables; set => entitiesTables = value; }

	public virtual DbSet<EntityPropertiesTable> EntityPropertiesTables { get => entityPropertiesTables; set => entityPropertiesTables = value; }

	public virtual DbSet<EntityValidationTable> EntityValidationTables { get => entityValidationTables; set => entityValidationTables = value; }

	public virtual DbSet<LabelTable> LabelTables { get => labelTables; set => labelTables = value; }

	/// <summary>
	/// GetCompatibleCircuitIds keeps rows whose IgnoreCompatibilityCheck is false or null, so only
	/// an explicit true leaves a limit type out of the compatibility match.
	/// </summary>
	public virtual DbSet<LimitType> LimitTypes { get => limitTypes; set => limitTypes = value; }

	public virtual DbSet<LockedAddress> LockedAddresses { get => lockedAddresses; set => lockedAddresses = value; }

	public virtual DbSet<MainCircuitType> MainCircuitTypes { get => mainCircuitTypes; set => mainCircuitTypes = value; }

	public virtual DbSet<Manufacturer> Manufacturers { get => manufacturers; set => manufacturers = value; }

	public virtual DbSet<NodeMap> NodeMaps { get => nodeMaps; set => nodeMaps = value; }

	public virtual DbSet<Option> Options { get => options; set => options = value; }

	public virtual DbSet<PreviousSegmentsTable> PreviousSegmentsTables { get => previousSegmentsTables; set => previousSegmentsTables = value; }

	public virtual DbSet<ProductLine> ProductLines { get => productLines; set => productLines = value; }

	public virtual DbSet<ProjectInfo> ProjectInfos { get => projectInfos; set => projectInfos = value; }

	public virtual DbSet<ProjectCode> ProjectCodes { get => projectCodes; set => projectCodes = value; }

	public virtual DbSet<ProjectRevision> ProjectRevisions { get => projectRevisions; set => projectRevisions = value; }

	public virtual DbSet<SegmentTable> SegmentTables { get => segmentTables; set => segmentTables = value; }

	public virtual DbSet<SegmentType> SegmentTypes { get => segmentTypes; set => segmentTypes = value; }

	public virtual DbSet<SystemsTable> SystemsTables { get => systemsTables; set => systemsTables = value; }

	/// <summary>
	/// The public setters also let code swap any set after construction, which changes what later
	/// queries through that property read.
	/// </summary>
	public virtual DbSet<TemplateDevice> TemplateDevices { get => templateDevices; set => templateDevices = value; }
}
