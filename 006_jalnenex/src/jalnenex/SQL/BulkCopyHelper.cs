using System.Data;
using Microsoft.Data.SqlClient;

namespace jalnenex.SQL
{
    /// <summary>
    /// Bulk copy of project-file tables into the working database.
    /// </summary>
    public static class BulkCopyHelper
    {
        /// <summary>
        /// The TABLE_NAME and COLUMN_NAME of every column of the dbo tables. It is read on a second
        /// connection, because the import's connection holds an open transaction.
        /// </summary>
        public static DataTable GetAllColumnsSchema(SqlConnection connection)
        {
            using SqlConnection schemaConnection = new(connection.ConnectionString);
            schemaConnection.Open();
            using SqlCommand command = new(@"SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT t.name AS TABLE_NAME, c.name AS COLUMN_NAME
                FROM sys.columns c JOIN sys.tables t ON t.object_id = c.object_id
                WHERE SCHEMA_NAME(t.schema_id) = N'dbo';", schemaConnection);
            DataTable schema = new DataTable();
            using SqlDataAdapter adapter = new(command);
            adapter.Fill(schema);
            return schema;
        }

        /// <summary>
        /// Copies the rows of <paramref name="data"/> into dbo.[data.TableName], mapping only the
        /// columns that the table has; identity values are kept.
        /// </summary>
        public static void CopyToWorkingDatabase(DataTable data, SqlConnection connection, DataTable columnSchemaTable,
            SqlTransaction? transaction, int commandTimeoutSecs)
        {
            HashSet<string> tableColumns = columnSchemaTable.Rows.Cast<DataRow>()
                .Where(row => string.Equals((string)row["TABLE_NAME"], data.TableName, StringComparison.OrdinalIgnoreCase))
                .Select(row => (string)row["COLUMN_NAME"])
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (tableColumns.Count == 0 || data.Rows.Count == 0)
            {
                return;
            }

            using SqlBulkCopy bulkCopy = new(connection, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.KeepNulls, transaction)
            {
                DestinationTableName = "dbo.[" + data.TableName + "]",
                BulkCopyTimeout = commandTimeoutSecs
            };
            foreach (DataColumn column in data.Columns)
            {
                if (tableColumns.Contains(column.ColumnName))
                {
                    bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                }
            }
            bulkCopy.WriteToServer(data);
        }
    }
}
