using System.Collections;
using System.Data;
using System.Reflection;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.SQL
{
    /// <summary>
    /// Turns a list of project-file rows into a <see cref="DataTable"/> for bulk copy.
    /// </summary>
    public static class DataTableConverter
    {
        /// <summary>
        /// One column per public property of the row type, named by its ColumnName attribute or
        /// else the property name; null values become <see cref="DBNull"/>.
        /// </summary>
        public static DataTable ConvertToDataTable(IList rows, string tableName)
        {
            Type rowType = rows.GetType().GetGenericArguments().FirstOrDefault() ?? typeof(object);
            PropertyInfo[] properties = rowType.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            DataTable table = new DataTable(tableName);
            foreach (PropertyInfo property in properties)
            {
                string columnName = property.GetCustomAttribute<ColumnNameAttribute>()?.Name ?? property.Name;
                table.Columns.Add(columnName, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
            }

            foreach (object row in rows)
            {
                table.Rows.Add(properties.Select(property => property.GetValue(row) ?? DBNull.Value).ToArray());
            }

            return table;
        }
    }
}
