using System.Data;
using System.Reflection;
using jalnenex.MessagePack.Data;
using Microsoft.Data.SqlClient;

namespace AlriMex.Bridge.Project;

/// <summary>
/// Moves a whole AlriMex project through SQL Server one table at a time.
///
/// <para>Reads every table of the generated <see cref="ProjectFile"/> from the
/// project's database, or writes one back. Tables and columns are matched to the
/// database BY NAME. The mapping is therefore generated code plus data, not a list
/// that has to be kept in step with the schema by hand.</para>
///
/// <para>Columns that have no member in the generated classes are not carried.</para>
/// </summary>
public static class ProjectMapper
{
    /// <summary>
    /// Insert order: a table comes after the tables it references. The reverse of this
    /// is the delete order.
    /// </summary>
    public static readonly string[] TableOrder =
    {
        "ProjectInfo", "ProjectCodes", "ProjectRevisions", "Options", "NodeMap",
        "SystemsTable", "Manufacturers", "Categories", "ProductLines", "Cables",
        "ConduitTable", "CircuitClasses", "MainCircuitTypes", "VoltageTypes",
        "LimitTypes", "DefaultBlockDefinitions", "Templates",
        "CircuitTemplateGroups", "DeviceTypeTemplateGroups", "DeviceTable",
        "DeviceDetails", "CustomPropertiesTable", "TemplateDevices", "TemplateFiles",
        "AssemblyPartsTable", "CircuitTemplateDevices", "DeviceTypeTemplateDevices",
        "CircuitTemplates", "DeviceTypeTemplates", "CircuitLimitTemplates",
        "Drawings", "EntitiesTable", "EntityPropertiesTable", "SegmentTable",
        "LabelTable", "SegmentTypes", "AssemblyConfiguration", "Circuits",
        "CircuitLimits", "DeviceTypes", "CircuitDevices", "PreviousSegmentsTable",
        "LockedAddresses", "SegmentCircuits",
    };

    /// <summary>ORDER BY for the reads of tables whose rows must come back in a set
    /// order. Tables not listed here are read without an ORDER BY.</summary>
    private static readonly Dictionary<string, string> LoadOrderBy = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ProjectCodes"] = "[SortOrder], [ProjectCodeId]",
        ["ProjectRevisions"] = "[SortOrder], [RevisionDate], [ProjectRevisionId]",
    };

    /// <summary>
    /// The table name must equal a public property of ProjectFile. A name in TableOrder with no
    /// such property throws and stops the whole Load or Import.
    /// </summary>
    private static PropertyInfo ListProp(string table) =>
        typeof(ProjectFile).GetProperty(table, BindingFlags.Public | BindingFlags.Instance)
        ?? throw new InvalidOperationException("ProjectFile has no property for table " + table);

    /// <summary>
    /// The property is taken to be a generic list whose first type argument is the row class, so a
    /// List of DeviceTable yields DeviceTable.
    /// </summary>
    private static Type ElementType(PropertyInfo listProp) =>
        listProp.PropertyType.GetGenericArguments()[0];

    /// <summary>Every table, whole, into a new <see cref="ProjectFile"/> (the
    /// "save project" half).</summary>
    public static ProjectFile Load(SqlConnection cn)
    {
        var pf = new ProjectFile();

        foreach (var table in TableOrder)
        {
            var listProp = ListProp(table);
            var elem = ElementType(listProp);
            // A fresh list is made even when the table is empty, so after Load no table property
            // is left null.
            var list = (System.Collections.IList)Activator.CreateInstance(listProp.PropertyType)!;
            // Only settable members can receive a column. Names match case-insensitively.
            var props = elem.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite)
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

            using var cmd = cn.CreateCommand();
            // Table names are put in brackets inside the SQL text and come only from TableOrder.
            cmd.CommandText = LoadOrderBy.TryGetValue(table, out var orderBy)
                ? $"select * from [{table}] order by {orderBy}"
                : $"select * from [{table}]";
            cmd.CommandTimeout = 120;
            using var r = cmd.ExecuteReader();
            // Columns are resolved to members once per table, not per row. A column with no member
            // is dropped and never read.
            var maps = Enumerable.Range(0, r.FieldCount)
                .Select(i => (i, PropFor(props, r.GetName(i))))
                .Where(x => x.Item2 is not null)
                .ToArray();
            while (r.Read())
            {
                object obj = Activator.CreateInstance(elem)!;
                foreach (var (i, p) in maps)
                {
                    // A NULL column is skipped, so the member keeps whatever default the new
                    // object gave it.
                    if (r.IsDBNull(i)) continue;
                    var raw = r.GetValue(i);
                    // An unconvertible value makes Convert throw, which ends the whole Load.
                    p!.SetValue(obj, Convert(raw, p.PropertyType));
                }
                list.Add(obj);
            }
            listProp.SetValue(pf, list);
        }
        return pf;
    }

    /// <summary>
    /// Replaces the project (dependents first, so no constraint can fire)
    /// and loads every table of <paramref name="pf"/>. Returns (tables written, rows),
    /// counting only tables that had rows.
    /// </summary>
    public static (int tables, int rows) Import(SqlConnection cn, ProjectFile pf)
    {
        int tables = 0, rows = 0;

        // Clear child rows before parents: the reverse of the insert order.
        foreach (var table in Enumerable.Reverse(TableOrder))
            using (var del = cn.CreateCommand())
            {
                // Every row of every listed table is removed on the connection as given. Any
                // transaction around this belongs to the caller.
                del.CommandText = $"delete from [{table}]";
                del.CommandTimeout = 120;
                del.ExecuteNonQuery();
            }

        foreach (var table in TableOrder)
        {
            var listProp = ListProp(table);
            // A null or empty list leaves the table empty after the delete above, and the table is
            // not counted.
            if (listProp.GetValue(pf) is not System.Collections.IList list || list.Count == 0)
                continue;
            var elem = ElementType(listProp);
            var dt = ToDataTable(cn, table, elem, list);
            // When no member matches a column there is nothing to copy, and the table is not
            // counted.
            if (dt.Columns.Count == 0)
                continue;

            // Map columns by name, not position: the member order and the table's
            // column order need not agree.
            using var bulk = new SqlBulkCopy(cn) { DestinationTableName = $"[{table}]", BulkCopyTimeout = 300 };
            foreach (DataColumn c in dt.Columns)
                bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);
            bulk.WriteToServer(dt);
            tables++;
            rows += dt.Rows.Count;
        }
        return (tables, rows);
    }

    // ---------- DataTable construction with real SQL column types ----------

    private static DataTable ToDataTable(SqlConnection cn, string table, Type elem, System.Collections.IList data)
    {
        var dbCols = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = cn.CreateCommand())
        {
            // TOP 0 with SchemaOnly returns each column's name and CLR type without fetching rows.
            cmd.CommandText = $"select top 0 * from [{table}]";
            using var r = cmd.ExecuteReader(System.Data.CommandBehavior.SchemaOnly);
            for (int i = 0; i < r.FieldCount; i++) dbCols[r.GetName(i)] = r.GetFieldType(i);
        }

        // Which member fills which column. Exact name first; then a member Name1
        // for a DB column named Name that no member has claimed yet.
        var mapping = new List<(PropertyInfo Prop, string Col)>();
        foreach (var p in elem.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead))
        {
            // An exact name wins. Otherwise a member such as Type1 fills column Type, but only if
            // a member handled earlier has not already taken Type.
            if (dbCols.ContainsKey(p.Name)) mapping.Add((p, p.Name));
            else if (p.Name.EndsWith('1') && dbCols.ContainsKey(p.Name[..^1])
                     && !mapping.Any(m => m.Col.Equals(p.Name[..^1], StringComparison.OrdinalIgnoreCase)))
                mapping.Add((p, p.Name[..^1]));
        }

        var dt = new DataTable(table);
        // Each DataTable column gets the database column's CLR type, so SqlBulkCopy receives
        // values already in that type.
        foreach (var (_, col) in mapping) dt.Columns.Add(col, dbCols[col]);
        foreach (var item in data)
        {
            var row = dt.NewRow();
            foreach (var (prop, col) in mapping)
            {
                var v = prop.GetValue(item);
                // A null member becomes DBNull. Any other value is converted to the column's type
                // first.
                row[col] = v is null ? DBNull.Value : Convert(v, dbCols[col]);
            }
            dt.Rows.Add(row);
        }
        return dt;
    }

    /// <summary>
    /// This mirrors the write-side rule: the exact column name first, then the column name plus
    /// "1".
    /// </summary>
    private static PropertyInfo? PropFor(Dictionary<string, PropertyInfo> props, string column) =>
        props.GetValueOrDefault(column) ?? props.GetValueOrDefault(column + "1");

    /// <summary>Coerce a value into the given type: ADO.NET values into the generated
    /// classes' member types, and member values into the SQL column types.</summary>
    private static object Convert(object v, Type target)
    {
        // Nullable targets are unwrapped, so int? is converted as int.
        var t = Nullable.GetUnderlyingType(target) ?? target;
        // A value already of the target type is returned unchanged.
        if (t.IsInstanceOfType(v)) return v;
        // Strings are parsed as a Guid. Anything else is cast, which throws if it is not a Guid.
        if (t == typeof(Guid)) return v is string s ? Guid.Parse(s) : (Guid)v;
        // Any value becomes a string through ToString.
        if (t == typeof(string)) return v.ToString()!;
        if (t == typeof(decimal)) return System.Convert.ToDecimal(v);
        if (t == typeof(double)) return System.Convert.ToDouble(v);
        if (t == typeof(int)) return System.Convert.ToInt32(v);
        if (t == typeof(long)) return System.Convert.ToInt64(v);
        if (t == typeof(short)) return System.Convert.ToInt16(v);
        if (t == typeof(byte)) return System.Convert.ToByte(v);
        if (t == typeof(bool)) return System.Convert.ToBoolean(v);
        if (t == typeof(DateTime)) return System.Convert.ToDateTime(v);
        // Byte arrays are only cast, never converted.
        if (t == typeof(byte[])) return (byte[])v;
        // Other types go through ChangeType, which throws InvalidCastException when no conversion
        // exists.
        return System.Convert.ChangeType(v, t);
    }
}
