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
    /// Reads every mapped table into a new ProjectFile on one connection, advancing progress once
    /// per table.
    /// </summary>
    public static ProjectFile LoadFromDatabase(string dbName, Action incrementProgress)
    {
        ProjectFile project = new();

        // Open connection to the specific database
        var dataSource = DataSourceHelper.CreateSqlClientConnectionStringInitialCatalog(dbName);
        using SqlConnection? connection = new SqlConnection(dataSource);
        connection.Open();

        // Tables load in this listed order, and each step calls progress once, giving 31 steps in
        // all.
        List<Action> loaders = new()
        {
            () => project.FileHeaders = ReadTable<FileHeader>(connection),
            () => project.Lookups = ReadTable<Lookup>(connection),
            () => project.Project = ReadTable<Project>(connection),
            () => project.ProjectTags = ReadTable<ProjectTag>(connection),
            () => project.ProjectInfo = ReadTable<ProjectInfo>(connection),
            () => project.ProjectRevisions = ReadTable<ProjectRevision>(connection),
            () => project.IssueSheets = ReadTable<IssueSheet>(connection),
            () => project.Views = ReadTable<ViewPort>(connection),
            () => project.ViewLines = ReadTable<ViewLine>(connection),
            () => project.Drawings = ReadTable<Drawing>(connection),
            () => project.DrawingVariables = ReadTable<DrawingVariable>(connection),
            () => project.Attributes = ReadTable<AttributeDef>(connection),
            () => project.Notes = ReadTable<Note>(connection),
            () => project.NoteBreaks = ReadTable<NoteBreak>(connection),
            () => project.NoteRevisions = ReadTable<NoteRevision>(connection),
            () => project.NoteCustoms = ReadTable<NoteCustom>(connection),
            () => project.NoteBreakCustoms = ReadTable<NoteBreakCustom>(connection),
            () => project.NoteCustomReferences = ReadTable<NoteCustomReference>(connection),
            () => project.Links = ReadTable<Link>(connection),
            () => project.LinkDetails = ReadTable<LinkDetail>(connection),
            () => project.LinkDetailReferences = ReadTable<LinkDetailReference>(connection),
            () => project.LinkDetailClashes = ReadTable<LinkDetailClash>(connection),
            () => project.LinkAttributes = ReadTable<LinkAttribute>(connection),
            () => project.Hatch = ReadTable<Hatch>(connection),
            () => project.HatchRevisions = ReadTable<HatchRevision>(connection),
            () => project.CategoryNotes = ReadTable<CategoryNote>(connection),
            () => project.CategoryRows = ReadTable<CategoryRow>(connection),
            () => project.CategoryColumns = ReadTable<CategoryColumn>(connection),
            () => project.CategoryDatumTypes = ReadTable<CategoryDatumType>(connection),
            () => project.CategoryDatumTypeValues = ReadTable<CategoryDatumTypeValue>(connection),
            () => project.CategoryRevisions = ReadTable<CategoryRevision>(connection),
        };

        foreach (var load in loaders)
        {
            load();
            incrementProgress?.Invoke();
        }

        return project;
    }

    private static List<T> ReadTable<T>(SqlConnection connection) where T : new()
    {
        // Only types with a TableName attribute can be read; any other type fails before a query
        // is sent.
        TableNameAttribute? tableNameAttribute = typeof(T).GetCustomAttribute<TableNameAttribute>();
        if (tableNameAttribute is null)
        {
            throw new InvalidOperationException("Type does not have a TableName attribute defined: " + typeof(T).Name);
        }

        string tableName = tableNameAttribute.Name;
        List<T> results = new List<T>();

        // Simple "SELECT *" - in a real app you might want to select specific columns or filter
        using var command = new SqlCommand($"SELECT * FROM {tableName}", connection);
        using SqlDataReader? reader = command.ExecuteReader();
        
        PropertyInfo[] properties = typeof(T).GetProperties();

        // Each row becomes a new T. Columns that are NULL or missing leave the property at its
        // constructor default.
        while (reader.Read())
        {
            T item = new T();
            foreach (PropertyInfo property in properties)
            {
                // 1. Get the SQL Column Name from the attribute
                string columnName = property.GetCustomAttributes(typeof(ColumnNameAttribute), false)
                    .Cast<ColumnNameAttribute>()
                    .FirstOrDefault()?.Name ?? property.Name;

                // 2. Check if the column exists in the reader to avoid crashes if the DB schema is old
                try {
                    // GetOrdinal throws IndexOutOfRangeException for an unknown column; that case
                    // is caught below, so the property is just skipped.
                    int ordinal = reader.GetOrdinal(columnName);
                    
                    // 3. Handle DBNull (Database Null) -> C# Null
                    if (!reader.IsDBNull(ordinal))
                    {
                        object value = reader[columnName];
                        
                        // 4. Set the property value
                        property.SetValue(item, value);
                    }
                }
                catch (IndexOutOfRangeException) { }
            }
            results.Add(item);
        }

        return results;
    }
}
