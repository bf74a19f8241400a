/*
 * Runs the GetCompatibleDevices stored procedure over the context's own connection and maps each
 * result row to a GetCompatibleDeviceResult by column name. The connection is opened only when it
 * was closed, and closed again only in that case, so a caller that already holds it open keeps it
 * open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using SytaRa;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        /// <summary>
        /// Returns an empty list when the procedure yields no rows. An error from opening,
        /// executing or reading propagates, after the finally block has closed a connection that
        /// this call opened.
        /// </summary>
        public async Task<List<GetCompatibleDeviceResult>> GetCompatibleDevicesAsync(Guid? p_deviceTableId, Guid? p_deviceTypeId)
        {
            var l_conn = Database.GetDbConnection();
            var l_opened = false;
            var l_results = new List<GetCompatibleDeviceResult>();

            try
            {
                if (l_conn.State != ConnectionState.Open)
                {
                    await l_conn.OpenAsync();
                    l_opened = true;
                }

                using var l_cmd = l_conn.CreateCommand();

                // Uses the context's command timeout when one is set, and otherwise keeps the
                // provider's default already on the new command.
                l_cmd.CommandTimeout = Database.GetCommandTimeout() ?? l_cmd.CommandTimeout;

                l_cmd.CommandType = System.Data.CommandType.StoredProcedure;
                l_cmd.CommandText = "GetCompatibleDevices";
                // A null argument adds no parameter at all, so the procedure's default for that
                // parameter applies.
                if (p_deviceTableId != null)
                {
                    var param = l_cmd.CreateParameter();
                    // These names must match the procedure's parameter names.
                    param.ParameterName = "@p_device_table_id";
                    param.Value = p_deviceTableId;
                    l_cmd.Parameters.Add(param);
                }

                if (p_deviceTypeId != null)
                {
                    var param = l_cmd.CreateParameter();
                    param.ParameterName = "@p_device_type_id";
                    param.Value = p_deviceTypeId;
                    l_cmd.Parameters.Add(param);
                }

                // The using declaration ends with the try block, so the reader is disposed before
                // the finally block closes the connection.
                using var reader = await l_cmd.ExecuteReaderAsync();

                // Each row read becomes one result. A null column leaves that member at its
                // default value.
                while (reader.Read())
                {
                    var row = new GetCompatibleDeviceResult();
                    // Columns are looked up by the result type's member names, so those names must
                    // match the procedure's column names exactly. A missing column throws here,
                    // unlike in GetDynAssignedConduitIdsAsync.
                    if (!reader.IsDBNull(reader.GetOrdinal(nameof(row.deviceType_id))))
                        row.deviceType_id = (Guid)Convert.ChangeType(reader.GetValue(reader.GetOrdinal(nameof(row.deviceType_id))), typeof(Guid));

                    // ChangeType widens a narrower integer value, such as an int, to long. A value
                    // that cannot be converted throws.
                    if (!reader.IsDBNull(reader.GetOrdinal(nameof(row.max_load))))
                        row.max_load = (long)Convert.ChangeType(reader.GetValue(reader.GetOrdinal(nameof(row.max_load))), typeof(long));

                    if (!reader.IsDBNull(reader.GetOrdinal(nameof(row.operational_load))))
                        row.operational_load = (long)Convert.ChangeType(reader.GetValue(reader.GetOrdinal(nameof(row.operational_load))), typeof(long));

                    if (!reader.IsDBNull(reader.GetOrdinal(nameof(row.deviceTableName))))
                        row.deviceTableName = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal(nameof(row.deviceTableName))), typeof(string));

                    if (!reader.IsDBNull(reader.GetOrdinal(nameof(row.ruleseteName))))
                        row.ruleseteName = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal(nameof(row.ruleseteName))), typeof(string));

                    l_results.Add(row);
                }
            }
            finally
            {
                if (l_opened)
                    l_conn.Close();
            }
            return l_results;
        }

    }
}
