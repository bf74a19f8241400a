/*
 * Reads every project table from a named SQL Server database back into a new ProjectFile.
 * LoadFromDatabase opens one connection and runs a fixed list of steps in order. Each step fills
 * one ProjectFile property through the generic ReadTable and then reports progress once. ReadTable
 * takes the table name from the row type's TableName attribute and selects all columns. It maps
 * each column onto a property by its ColumnName attribute or, failing that, the property's own
 * name. Missing columns and database nulls leave the property at the value a new instance starts
 * with.
 */
using Microsoft.Data.SqlClient;
using jalnenex.MessagePack.Attributes;
using jalnenex.MessagePack.Data;
using jalnenex.MessagePack.Models;
using jalnenex.SQL;
using System.Reflection;
using jalnenex.MessagePack.Core;

namespace jalnenex.MessagePack.Core;

public static class ProjectDatabaseLoader
{
    /// <summary>
    /// incrementProgress, when given, is called once per completed step, so a caller sizing a
    /// progress bar should expect one tick per entry in the loader list.
    /// </summary>
    public static ProjectFile LoadFromDatabase(string dbName, Action? incrementProgress = null)
    {
        ProjectFile project = new();

        // Open connection to the specific database
        var dataSource = DataSourceHelper.CreateSqlClientConnectionStringInitialCatalog(dbName);
        using SqlConnection? connection = new SqlConnection(dataSource);
        // The connection stays open for every step and is disposed when the method returns or a
        // step throws; an exception stops the loop, so later tables are not read and no project is
        // returned.
        connection.Open();

        // Tables load in ProjectFile's key order, and each step calls progress once, giving one
        // step per ProjectFile table.
        List<Action> loaders = new()
        {
            () => project.ProjectInfo = ReadTable<ProjectInfo>(connection),
            () => project.Options = ReadTable<Option>(connection),
            () => project.NodeMap = ReadTable<NodeMap>(connection),
            () => project.SystemsTable = ReadTable<SystemsTable>(connection),
            () => project.Manufacturers = ReadTable<Manufacturer>(connection),
            () => project.Categories = ReadTable<Category>(connection),
            () => project.ProductLines = ReadTable<ProductLine>(connection),
            () => project.DefaultBlockDefinitions = ReadTable<DefaultBlockDefinition>(connection),
            () => project.DeviceTable = ReadTable<DeviceTable>(connection),
            () => project.DeviceDetails = ReadTable<DeviceDetail>(connection),
            () => project.CustomPropertiesTable = ReadTable<CustomPropertiesTable>(connection),
            () => project.Templates = ReadTable<Template>(connection),
            () => project.TemplateDevices = ReadTable<TemplateDevice>(connection),
            () => project.TemplateFiles = ReadTable<TemplateFile>(connection),
            () => project.AssemblyPartsTable = ReadTable<AssemblyPartsTable>(connection),
            () => project.CircuitTemplateGroups = ReadTable<CircuitTemplateGroup>(connection),
            () => project.CircuitTemplateDevices = ReadTable<CircuitTemplateDevice>(connection),
            () => project.Cables = ReadTable<Cable>(connection),
            () => project.ConduitTable = ReadTable<ConduitTable>(connection),
            () => project.CircuitClasses = ReadTable<CircuitClass>(connection),
            () => project.CircuitTemplates = ReadTable<CircuitTemplate>(connection),
            () => project.MainCircuitTypes = ReadTable<MainCircuitType>(connection),
            () => project.VoltageTypes = ReadTable<VoltageType>(connection),
            () => project.DeviceTypeTemplateGroups = ReadTable<DeviceTypeTemplateGroup>(connection),
            () => project.DeviceTypeTemplateDevices = ReadTable<DeviceTypeTemplateDevice>(connection),
            () => project.LimitTypes = ReadTable<LimitType>(connection),
            () => project.DeviceTypeTemplates = ReadTable<DeviceTypeTemplate>(connection),
            () => project.CircuitLimitTemplates = ReadTable<CircuitLimitTemplate>(connection),
            () => project.Drawings = ReadTable<Drawing>(connection),
            () => project.EntitiesTable = ReadTable<EntitiesTable>(connection),
            () => project.EntityPropertiesTable = ReadTable<EntityPropertiesTable>(connection),
            () => project.SegmentTable = ReadTable<SegmentTable>(connection),
            () => project.LabelTable = ReadTable<LabelTable>(connection),
            () => project.SegmentTypes = ReadTable<SegmentType>(connection),
            () => project.AssemblyConfiguration = ReadTable<AssemblyConfiguration>(connection),
            () => project.Circuits = ReadTable<Circuit>(connection),
            () => project.CircuitLimits = ReadTable<CircuitLimit>(connection),
            () => project.DeviceTypes = ReadTable<DeviceType>(connection),
            () => project.CircuitDevices = ReadTable<CircuitDevice>(connection),
            () => project.PreviousSegmentsTable = ReadTable<PreviousSegmentsTable>(connection),
            () => project.LockedAddresses = ReadTable<LockedAddress>(connection),
            () => project.SegmentCircuits = ReadTable<SegmentCircuits>(connection),
            () => project.ProjectCodes = ReadTable<ProjectCode>(connection),
            () => project.ProjectRevisions = ReadTable<ProjectRevision>(connection),
        };

        // Steps run strictly in list order, and progress is reported only after a step succeeds,
        // so a failing table produces no tick of its own.
        foreach (var load in loaders)
        {
            load();
            incrementProgress?.Invoke();
        }

        return project;
    }

    /// <summary>
    /// Each row yields one new T, which is why T needs a parameterless constructor. A type without
    /// TableNameAttribute throws before any query is sent.
    /// </summary>
    private static List<T> ReadTable<T>(SqlConnection connection) where T : new()
    {
        TableNameAttribute? tableNameAttribute = typeof(T).GetCustomAttribute<TableNameAttribute>();
        if (tableNameAttribute is null)
        {
            throw new InvalidOperationException("Type does not have a TableName attribute defined: " + typeof(T).Name);
        }

        // The attribute's name is placed into the query text exactly as written, with no schema or
        // brackets added.
        string tableName = tableNameAttribute.Name;
        List<T> results = new List<T>();

        // Simple "SELECT *" - in a real app you might want to select specific columns or filter
        using var command = new SqlCommand($"SELECT * FROM {tableName}", connection);
        using SqlDataReader? reader = command.ExecuteReader();
        
        // All public properties of T are tried for every row, including ones that have no matching
        // column.
        PropertyInfo[] properties = typeof(T).GetProperties();

        while (reader.Read())
        {
            // Properties that get no value below keep whatever the constructor or initializers
            // gave them.
            T item = new T();
            foreach (PropertyInfo property in properties)
            {
                // 1. Get the SQL Column Name from the attribute
                string columnName = property.GetCustomAttributes(typeof(ColumnNameAttribute), false)
                    .Cast<ColumnNameAttribute>()
                    .FirstOrDefault()?.Name ?? property.Name;

                // 2. Check if the column exists in the reader to avoid crashes if the DB schema is old
                try {
                    // GetOrdinal throws IndexOutOfRangeException when no column has this name; the
                    // empty catch below absorbs it, so the property is simply left unset, which
                    // lets older table layouts still load.
                    int ordinal = reader.GetOrdinal(columnName);
                    
                    // 3. Handle DBNull (Database Null) -> C# Null
                    if (!reader.IsDBNull(ordinal))
                    {
                        // The value is assigned as the provider returns it, with no conversion
                        // beyond what reflection itself applies; a type mismatch makes SetValue
                        // throw ArgumentException, which is not caught here and stops the whole
                        // load.
                        object value = reader[columnName];
                        
                        // 4. Set the property value
                        property.SetValue(item, value);
                    }
                }
                catch (IndexOutOfRangeException) { }
            }
            // Rows keep the reader's order, and the SELECT has no ORDER BY, so the list order is
            // whatever SQL Server returns.
            results.Add(item);
        }

        return results;
    }
}
