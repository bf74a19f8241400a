/*
 * Provides async methods on the working-database context, named after stored procedures. The two
 * validation wrappers run their synchronous checks through Task.Run. The redundancy check fails
 * only when an ID is missing. SpGetCompatibleCircuitIdAsync runs sp_getCompatibleCircuitId on the
 * context's own connection and turns each returned row into a result object.
 */
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Serilog;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        public async Task<ValidationResult> SpValidateAsync()
        {
            // Task.Run moves the synchronous check onto a thread-pool thread, and its result is
            // returned unchanged.
            return await Task.Run(ValidateEntityHandles);
        }

        public async Task<ValidationResult> SpRedundancyValidateAsync(Guid? circuitId, Guid? configId)
        {

            // If either ID is null, a failure comes back without starting a task. If both are
            // present, the result is success whatever their values.
            if (!circuitId.HasValue || !configId.HasValue)
                return ValidationResult.Fail("필수 ID 값이 누락되었습니다.");

            return await Task.Run(() =>
            {
                return ValidationResult.Ok();
            });
        }

        public async Task<List<GetCompatibleCircuitIdResult>> SpGetCompatibleCircuitIdAsync(Guid? circuitId)
        {
            var results = new List<GetCompatibleCircuitIdResult>();

            var conn = Database.GetDbConnection();
            // This records whether this method opened the context-owned connection, so the finally
            // block closes only a connection it opened itself.
            bool openedHere = false;

            if (conn.State != ConnectionState.Open)
            {
                await conn.OpenAsync();
                openedHere = true;
            }

            try
            {
                using var cmd = conn.CreateCommand();

                // The context's configured timeout is copied to the raw command; if none is set,
                // the provider default stays.
                if (Database.GetCommandTimeout() != null)
                    cmd.CommandTimeout = Database.GetCommandTimeout().Value;

                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "EXEC [sp_getCompatibleCircuitId] @CircuitId";

                var p = cmd.CreateParameter();
                p.ParameterName = "CircuitId";
                p.Direction = ParameterDirection.Input;
                p.DbType = System.Data.DbType.Guid;

                if (circuitId != null)
                    p.Value = circuitId.Value;
                else
                {
                    // A null ID is sent as DBNull so the procedure receives SQL NULL.
                    p.Size = -1;
                    p.Value = DBNull.Value;
                }

                cmd.Parameters.Add(p);

                using var reader = await cmd.ExecuteReaderAsync();

                // Column names are read once and used to choose how each row is mapped.
                var cols = Enumerable.Range(0, reader.FieldCount)
                                     .Select(i => reader.GetName(i))
                                     .ToArray();

                while (reader.Read())
                {
                    var item = new GetCompatibleCircuitIdResult();

                    // A single unnamed column is read by position; otherwise the CircuitId column
                    // is read by name. A row with a null value, or with neither column shape,
                    // still adds an item with the default Guid.
                    if (cols.Length == 1 && string.IsNullOrEmpty(cols[0]) && !reader.IsDBNull(0))
                    {
                        item.CircuitId = (Guid)Convert.ChangeType(reader.GetValue(0), typeof(Guid));
                    }
                    else if (cols.Contains("CircuitId") && !reader.IsDBNull(reader.GetOrdinal("CircuitId")))
                    {
                        item.CircuitId = (Guid)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("CircuitId")), typeof(Guid));
                    }
                    results.Add(item);
                }
            }
            finally
            {
                if (openedHere)
                    conn.Close();
            }
            return results;
        }

        public async Task<ValidationResult> SpSegRedundancyValidateAsync()
        {
            return await Task.Run(ValidateIncomingCircuitSelections);
        }
    }
}
