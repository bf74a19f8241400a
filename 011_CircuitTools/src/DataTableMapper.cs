/*
 * Copies a sequence of items into a DataTable, one row per item, with a column for each public
 * field and property of T, or a single column when T is primitive or string. The constructor
 * caches T's members; EnsureColumns adds any missing columns and records each member name's
 * ordinal in a dictionary that CreateRow then reads to place values. ToDataTable therefore
 * prepares the columns before it builds any row. An item whose runtime type derives from T gets
 * its extra members added as columns while its row is built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

internal sealed class DataTableMapper<T>
{
    private readonly FieldInfo[] fields;
    /// <summary>
    /// Maps a member name to its column ordinal. The map is keyed by name only and is shared by
    /// every table this mapper fills.
    /// </summary>
    private readonly Dictionary<string, int> ordinals;
    private readonly PropertyInfo[] properties;
    private readonly Type type;

    internal DataTableMapper()
    {
        type = typeof(T);
        fields = type.GetFields();
        properties = type.GetProperties();
        ordinals = new Dictionary<string, int>();
    }

    internal DataTable ToDataTable(IEnumerable<T> source, DataTable table, LoadOption? options)
    {
        // Primitive types and strings have no members to map, so they fill one column instead.
        if (typeof(T).IsPrimitive || typeof(T) == typeof(string))
        {
            return ToSingleColumnDataTable(source, table, options);
        }

        // A null table is replaced by a new one named after T.
        table ??= new DataTable(typeof(T).Name);
        table = EnsureColumns(table, typeof(T));

        // BeginLoadData suspends notifications, index upkeep and constraint checks until
        // EndLoadData, which checks constraints again.
        table.BeginLoadData();
        foreach (var item in source)
        {
            var values = CreateRow(table, item);
            // LoadDataRow updates the row whose primary key matches and adds a row otherwise; with
            // no option given, the row's changes are accepted.
            if (options.HasValue)
                table.LoadDataRow(values, options.Value);
            else
                table.LoadDataRow(values, true);
        }
        table.EndLoadData();

        return table;
    }

    internal DataTable ToSingleColumnDataTable(IEnumerable<T> source, DataTable table, LoadOption? options)
    {
        table ??= new DataTable(typeof(T).Name);

        // A column of this name that already exists is reused, whatever its type.
        var columnName = StringLookup.LookupString(735569299);
        if (!table.Columns.Contains(columnName))
        {
            table.Columns.Add(columnName, typeof(T));
        }

        table.BeginLoadData();
        // One array serves every item, and only the named column's slot is rewritten, so other
        // columns stay null in each row.
        var values = new object[table.Columns.Count];
        foreach (var item in source)
        {
            values[table.Columns[columnName].Ordinal] = item;
            if (options.HasValue)
                table.LoadDataRow(values, options.Value);
            else
                table.LoadDataRow(values, true);
        }
        table.EndLoadData();

        return table;
    }

    internal DataTable EnsureColumns(DataTable table, Type sourceType)
    {
        foreach (var field in sourceType.GetFields())
        {
            // A name already cached is skipped only while this table holds it at that ordinal, so
            // a new or different table gets its own columns and ordinals.
            if (ordinals.TryGetValue(field.Name, out var ordinal) && table.Columns.IndexOf(field.Name) == ordinal)
                continue;

            // A Nullable<X> member gets a column of X. A column already named like the member is
            // reused as it stands.
            var column = table.Columns.Contains(field.Name)
                ? table.Columns[field.Name]
                : table.Columns.Add(field.Name, Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType);
            ordinals[field.Name] = column.Ordinal;
        }

        foreach (var property in sourceType.GetProperties())
        {
            if (ordinals.TryGetValue(property.Name, out var ordinal) && table.Columns.IndexOf(property.Name) == ordinal)
                continue;

            var columnType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var column = table.Columns.Contains(property.Name)
                ? table.Columns[property.Name]
                : table.Columns.Add(property.Name, columnType);
            ordinals[property.Name] = column.Ordinal;
        }

        return table;
    }

    internal object[] CreateRow(DataTable table, T item)
    {
        var itemFields = fields;
        var itemProperties = properties;

        // Example: T has members A and B, and the item's type adds C. EnsureColumns adds C at
        // ordinal 2, and the array below then has length 3.
        var itemType = item.GetType();
        if (itemType != typeof(T))
        {
            EnsureColumns(table, itemType);
            itemFields = itemType.GetFields();
            itemProperties = itemType.GetProperties();
        }

        // Sized after any columns are added, so every recorded ordinal fits.
        var values = new object[table.Columns.Count];
        foreach (var field in itemFields)
        {
            // A field and a property with the same name share one slot, and the property, written
            // later, wins.
            values[ordinals[field.Name]] = field.GetValue(item);
        }
        foreach (var property in itemProperties)
        {
            values[ordinals[property.Name]] = property.GetValue(item, null);
        }

        return values;
    }
}
