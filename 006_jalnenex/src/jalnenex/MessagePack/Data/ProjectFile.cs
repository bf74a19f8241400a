/*
 * Defines the MessagePack layout of a whole project file as one root object whose integer-keyed
 * properties each hold the rows of one table, so it is written as an array of 44 lists in key
 * order. Every list starts empty, so a newly built instance writes empty tables rather than nil.
 * ProjectFileHelper reads this class by reflection to count its list properties and to collect the
 * table name each row type declares through its TableName attribute.
 */
using MessagePack;
using System.Reflection;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Data
{
    /// <summary>
    /// With integer Key attributes, MessagePack writes this object as an array indexed by key, so
    /// each key is a position in stored files. Changing or reusing a key would misread data that is
    /// already written.
    /// </summary>
    [MessagePackObject]
    public class ProjectFile
    {
        /// <summary>
        /// Keys run from 0 to 43 with no gaps, so a new table would take key 44.
        /// </summary>
        [Key(0)]
        public List<Models.ProjectInfo> ProjectInfo { get; set; } = new();

        [Key(1)]
        public List<Models.Option> Options { get; set; } = new();

        [Key(2)]
        public List<Models.NodeMap> NodeMap { get; set; } = new();

        [Key(3)]
        public List<Models.SystemsTable> SystemsTable { get; set; } = new();

        [Key(4)]
        public List<Models.Manufacturer> Manufacturers { get; set; } = new();

        [Key(5)]
        public List<Models.Category> Categories { get; set; } = new();

        [Key(6)]
        public List<Models.ProductLine> ProductLines { get; set; } = new();

        [Key(7)]
        public List<Models.DefaultBlockDefinition> DefaultBlockDefinitions { get; set; } = new();

        [Key(8)]
        public List<Models.DeviceTable> DeviceTable { get; set; } = new();

        [Key(9)]
        public List<Models.DeviceDetail> DeviceDetails { get; set; } = new();

        [Key(10)]
        public List<Models.CustomPropertiesTable> CustomPropertiesTable { get; set; } = new();

        [Key(11)]
        public List<Models.Template> Templates { get; set; } = new();

        [Key(12)]
        public List<Models.TemplateDevice> TemplateDevices { get; set; } = new();

        [Key(13)]
        public List<Models.TemplateFile> TemplateFiles { get; set; } = new();

        [Key(14)]
        public List<Models.AssemblyPartsTable> AssemblyPartsTable { get; set; } = new();

        [Key(15)]
        public List<Models.CircuitTemplateGroup> CircuitTemplateGroups { get; set; } = new();

        [Key(16)]
        public List<Models.CircuitTemplateDevice> CircuitTemplateDevices { get; set; } = new();

        [Key(17)]
        public List<Models.Cable> Cables { get; set; } = new();

        [Key(18)]
        public List<Models.ConduitTable> ConduitTable { get; set; } = new();

        [Key(19)]
        public List<Models.CircuitClass> CircuitClasses { get; set; } = new();

        [Key(20)]
        public List<Models.CircuitTemplate> CircuitTemplates { get; set; } = new();

        [Key(21)]
        public List<Models.MainCircuitType> MainCircuitTypes { get; set; } = new();

        [Key(22)]
        public List<Models.VoltageType> VoltageTypes { get; set; } = new();

        [Key(23)]
        public List<Models.DeviceTypeTemplateGroup> DeviceTypeTemplateGroups { get; set; } = new();

        [Key(24)]
        public List<Models.DeviceTypeTemplateDevice> DeviceTypeTemplateDevices { get; set; } = new();

        [Key(25)]
        public List<Models.LimitType> LimitTypes { get; set; } = new();

        [Key(26)]
        public List<Models.DeviceTypeTemplate> DeviceTypeTemplates { get; set; } = new();

        [Key(27)]
        public List<Models.CircuitLimitTemplate> CircuitLimitTemplates { get; set; } = new();

        [Key(28)]
        public List<Models.Drawing> Drawings { get; set; } = new();

        [Key(29)]
        public List<Models.EntitiesTable> EntitiesTable { get; set; } = new();

        [Key(30)]
        public List<Models.EntityPropertiesTable> EntityPropertiesTable { get; set; } = new();

        [Key(31)]
        public List<Models.SegmentTable> SegmentTable { get; set; } = new();

        [Key(32)]
        public List<Models.LabelTable> LabelTable { get; set; } = new();

        [Key(33)]
        public List<Models.SegmentType> SegmentTypes { get; set; } = new();

        [Key(34)]
        public List<Models.AssemblyConfiguration> AssemblyConfiguration { get; set; } = new();

        [Key(35)]
        public List<Models.Circuit> Circuits { get; set; } = new();

        [Key(36)]
        public List<Models.CircuitLimit> CircuitLimits { get; set; } = new();

        [Key(37)]
        public List<Models.DeviceType> DeviceTypes { get; set; } = new();

        [Key(38)]
        public List<Models.CircuitDevice> CircuitDevices { get; set; } = new();

        [Key(39)]
        public List<Models.PreviousSegmentsTable> PreviousSegmentsTable { get; set; } = new();

        [Key(40)]
        public List<Models.LockedAddress> LockedAddresses { get; set; } = new();

        [Key(41)]
        public List<Models.SegmentCircuits> SegmentCircuits { get; set; } = new();

        [Key(42)]
        public List<Models.ProjectCode> ProjectCodes { get; set; } = new();

        /// <summary>
        /// This is the highest key in use; GetProjectFileTablesCount counts this list with the
        /// others to reach 44.
        /// </summary>
        [Key(43)]
        public List<Models.ProjectRevision> ProjectRevisions { get; set; } = new();
    }

    /// <summary>
    /// These helpers look only at property types, so adding a List property to ProjectFile or a
    /// TableName attribute to a row type changes their results with no other edits.
    /// </summary>
    public static class ProjectFileHelper
    {
        /// <summary>
        /// Counts the public properties whose type is a closed List&lt;T&gt;, which gives 44 for
        /// the lists above. It does not check TableName, so it can be larger than the length of
        /// GetProjectFileTableNames when a row type has no such attribute.
        /// </summary>
        public static int GetProjectFileTablesCount()
        {
            // GetGenericTypeDefinition throws on a non-generic type, which is why IsGenericType is
            // tested first.
            return typeof(ProjectFile).GetProperties().Count(p =>
                p.PropertyType.IsGenericType &&
                p.PropertyType.GetGenericTypeDefinition() == typeof(List<>));
        }

        /// <summary>
        /// The working-database table of each ProjectFile list, from its row type's TableName
        /// attribute, in property order.
        /// </summary>
        public static List<string> GetProjectFileTableNames()
        {
            // Takes the element type T of each List<T> property, reads its TableName attribute and
            // drops row types that have none. For example, List<AssemblyConfiguration> yields
            // "AssemblyConfiguration" and List<AssemblyPartsTable> yields "AssemblyPartsTable".
            return typeof(ProjectFile).GetProperties()
                .Where(p => p.PropertyType.IsGenericType &&
                    p.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                .Select(p => p.PropertyType.GetGenericArguments()[0].GetCustomAttribute<TableNameAttribute>()?.Name)
                .Where(name => name != null)
                .ToList();
        }
    }
}
