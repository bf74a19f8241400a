/*
 * Runs a fixed sequence of stored procedures over the drawing entity tables while foreign-key and
 * check constraints on three tables are switched off. UpdateSegmentHandles only commits when
 * TmpEntityLists is empty. Otherwise it disables constraints, executes the procedures in order and
 * sums the rows each reports. It then truncates the staged list, re-enables constraints and
 * commits. Failures are logged and returned as a failed ValidationResult.
 */
using Microsoft.EntityFrameworkCore;
using Serilog;
using static StringCache;
namespace jalnenex.workingdb
{
    /// <summary>
    /// The idea of this function is to Reset Segment Handles
    /// </summary>
    public static class UpdateSegmentHandlesHelper
    {
        /// <summary>
        /// DisableConstraints and EnableConstraints both walk this list, so any table added here is
        /// switched off and back on together.
        /// </summary>
        private static readonly string[] TableNames = ["DrawingsEntity_Center", "DrawingsEntities", "DrawingsEntity_Zones"];

        public static ValidationResult UpdateSegmentHandles(WorkingDbModel dc)
        {
            using var workingDbModelTransaction = dc.Database.BeginTransaction();

            bool constraintsDisabled = false;

            try
            {
                int entityCount = dc.TmpEntityLists.Count();
                Log.Information(jh(-1296344973), entityCount);

                if (entityCount == 0)
                {
                    workingDbModelTransaction.Commit();
                    return ValidationResult.Ok();
                }


                int recordsAffected = 0;
                // The flag is set before disabling starts, so if DisableConstraints fails partway
                // the finally block still tries to switch every table back on.
                constraintsDisabled = true;

                DisableConstraints(dc);

                // Respace Entities segments, then refresh ids, then remove ticks
                string sql = $@"Execute Refresh_Drawing_Entities";
                // Each procedure's reported count is added to recordsAffected; the truncate result
                // further down is not counted.
                int affected = dc.Database.ExecuteSqlRaw(sql);
                recordsAffected += affected;
                Log.Information(jh(-1296344648), affected);

                // Selections for incoming circuits
                sql = $@"Execute Set_Drawing_Selections";
                affected = dc.Database.ExecuteSqlRaw(sql);
                recordsAffected += affected;
                Log.Information(jh(-1296344367), affected);

                sql = $"Execute Update_Incoming_Circuit_Selections";
                affected = dc.Database.ExecuteSqlRaw(sql);
                recordsAffected += affected;
                Log.Information(jh(-1296344114), affected);

                // Reset Temp table
                dc.Database.ExecuteSqlRaw("Execute Truncate_TmpEntityList");

                EnableConstraints(dc);
                // Clearing the flag after a successful enable keeps the finally block from running
                // it a second time.
                constraintsDisabled = false;
                workingDbModelTransaction.Commit();

                Log.Information(jh(-1296346062), recordsAffected);

                return ValidationResult.Ok(recordsAffected);

            }
            catch (Exception ex)
            {
                // There is no explicit rollback; the uncommitted transaction is rolled back when
                // the using declaration disposes it at method exit.
                Log.Error(ex, jh(-1296346005));
                return ValidationResult.Fail(ex);
            }
            finally
            {
                if (constraintsDisabled)
                {
                    try
                    {
                        // An error while re-enabling is only logged, so the caller still receives
                        // the original failure result.
                        EnableConstraints(dc);
                    }
                    catch (Exception constraintEx)
                    {
                        Log.Error(constraintEx, jh(-1296345944));

                    }
                }
            }
        }

        private static void DisableConstraints(WorkingDbModel dc)
        {
            foreach (var tableName in TableNames)
            {
                string strSql = $"ALTER TABLE [{tableName}] NOCHECK CONSTRAINT ALL;";
                dc.Database.ExecuteSqlRaw(strSql);
            }

            Log.Debug(jh(-1296345829), TableNames.Length);
        }

        private static void EnableConstraints(WorkingDbModel dc)
        {
            foreach (var tableName in TableNames)
            {
                string strSql = $"ALTER TABLE [{tableName}] CHECK CONSTRAINT ALL;";
                dc.Database.ExecuteSqlRaw(strSql);
            }

            Log.Debug(jh(-1296345787), TableNames.Length);
        }
    }
}
