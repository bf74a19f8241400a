/*
 * Keeps the LocalDB working database usable: it creates, starts and migrates the instance with
 * retries and destructive cleanup between attempts, warms it up, keeps it warm with a timer and
 * empties it on request. ValidateWorkingDatabase serialises callers on _validationLock and records
 * the last success time, which lets later calls with quickCheckIfRecent skip migration for five
 * minutes. EnsureWalWarmUp switches on snapshot isolation once per process, guarded by
 * _columnstoreBackgroundEnabled, and both validation and warm-up call it. WarmUpWorkingDatabase
 * starts one shared keep-alive timer, and its ticks use an Interlocked flag so runs never overlap.
 * SQL scripts run through SMO against the working database by name.
 */
using jalnenex.projectdb;
using jalnenex.workingdb;
using AlriMex.Infrastructure.Database;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Data.SqlClient;
using MartinCostello.SqlLocalDb;
using Microsoft.EntityFrameworkCore;
using jalnenex.Data;
using Microsoft.SqlServer.Management.Smo;
using MessagePack;
using System.Windows;
using System.Linq;

namespace jalnenex.SQL
{
    public static class WorkingDbDataSourceHelper
    {
        /// <summary>
        /// Serialises whole validations so two callers never create, migrate or clean up the
        /// instance at the same time.
        /// </summary>
        private static readonly object _validationLock = new object();
        /// <summary>
        /// Time of the last full validation that succeeded; MinValue means none yet, so the first
        /// call always takes the full path.
        /// </summary>
        private static DateTime _lastValidationTime = DateTime.MinValue;
        private static readonly TimeSpan _validationCacheDuration = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Set only after the isolation ALTER succeeds, so a failed attempt is tried again on the
        /// next EnsureWalWarmUp call.
        /// </summary>
        private static bool _columnstoreBackgroundEnabled = false;
        /// <summary>
        /// The single keep-alive timer; holding it in a static field keeps it referenced so it goes
        /// on firing.
        /// </summary>
        private static Timer? _columnstoreTimer;
        /// <summary>
        /// 1 while a keep-alive tick is running and 0 otherwise; it is swapped with Interlocked so
        /// overlapping ticks are skipped.
        /// </summary>
        private static int _columnstoreBackgroundRunning;
        private static readonly TimeSpan _columnstoreKeepAliveInterval = TimeSpan.FromMinutes(5);


        /// <summary>
        /// Returns true after a successful check and otherwise throws, so it never returns false.
        /// With quickCheckIfRecent, a success within the last five minutes plus a passing
        /// connection test skips the full path; a failed test falls through to it. The full path
        /// makes up to three attempts.
        /// </summary>
        public static bool ValidateWorkingDatabase(bool quickCheckIfRecent = false)
        {
            lock (_validationLock)
            {
                // Fast path: if we validated recently, verify connectivity and return
                if (quickCheckIfRecent && DateTime.Now - _lastValidationTime < _validationCacheDuration)
                {
                    Log.Debug("Validation cache still valid ({Minutes} minutes remaining)",
                        (DateTime.Now - _lastValidationTime).TotalMinutes);

                    if (CanConnectToDatabaseWithoutException())
                    {
                        Log.Debug("Database connectivity verified, using cached validation");
                        return true;
                    }

                    // Cache is stale, proceed with full validation
                    Log.Warning("Cached validation failed connectivity test, performing full validation");
                }

                string instanceName = DataSourceHelper.GetServerInstanceName();
                Exception? lastException = null;
                // Delays between attempts grow as 500 * 2^(attempt-1): 500 ms after attempt 1,
                // 1000 ms after attempt 2, and none after attempt 3 because the loop ends.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        Log.Information("Attempting database validation (attempt {Attempt}/{Max})",
                            attempt, 3);

                        var sw = Stopwatch.StartNew();
                        // Disposed at the end of each attempt, so a retry gets a fresh API object.
                        using var localDb = new SqlLocalDbApi();

                        // Ensure LocalDB instance exists
                        localDb.GetOrCreateInstance(PathHelper.LocalInstanceName);
                        Log.Information("EnsureExists in {ElaspedMs}ms",sw.ElapsedMilliseconds);
                        sw.Restart();
                        // Start LocalDB instance
                        localDb.StartInstance(PathHelper.LocalInstanceName);

                        Log.Information("StartInstance in {ElaspedMs}ms", sw.ElapsedMilliseconds);
                        // The isolation step that follows only logs its own failures, so a problem
                        // there does not end the attempt.
                        sw.Restart();
                        // Optimized warm-up: WAL-aware connectivity test
                        EnsureWalWarmUp();

                        Log.Information("EnsureDatabaseFilesReady in {ElaspedMs}ms", sw.ElapsedMilliseconds);
                        sw.Restart();

                        // SMO is Windows-only and can fail on non-Windows platforms.
                        var server = new Server(instanceName);

                        Log.Information("new Server in {ElaspedMs}ms", sw.ElapsedMilliseconds);
                        sw.Restart();

                        // CleanupLocalDbState may have deleted this folder on an earlier attempt,
                        // so it is recreated before the attach.
                        if (!Directory.Exists(PathHelper.WorkingProjectDataFolder))
                        {
                            Directory.CreateDirectory(PathHelper.WorkingProjectDataFolder);
                        }

                        // Migrate applies pending EF Core migrations to the database at the
                        // working data path; the context is disposed straight after.
                        using (var workingDbContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptionsForAttach(PathHelper.WorkingProjectDataPath)))
                        {
                             workingDbContext.Database.Migrate();
                        }

                        Log.Information("Migrated in {ElaspedMs}ms", sw.ElapsedMilliseconds);

                        // Recorded only on success, so failures never extend the quick-check
                        // window.
                        _lastValidationTime = DateTime.Now;
                        Log.Information("Database validation succeeded");
                        return true;
                    }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("User instance"))
                    {
                        // A 'User instance' InvalidOperationException is treated as permanent: it
                        // is recorded and the loop stops without cleanup.
                        Log.Error(ex, "SQL instance failure: User instance errors require elevated privileges; aborting fallback spin");
                        lastException = ex;
                        break;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // Permission failures on the data folder will not clear up by retrying, so
                        // the loop ends without cleanup.
                        Log.Error(ex, "Insufficient permissions for working data folder {Path}; aborting fallback spin", PathHelper.WorkingProjectDataFolder);
                        lastException = ex;
                        break;
                    }
                    catch (IOException ioEx) when (ioEx.Message.Contains("being used by another process"))
                    {
                        // Only file-lock IOExceptions come here; other IOExceptions fall to the
                        // general handler, which also retries.
                        Log.Warning(ioEx, "Database files locked during validation attempt {Attempt}/{Max}", attempt, 3);
                        lastException = ioEx;
                        if (attempt < 3)
                        {
                            CleanupLocalDbState(attempt);
                            int delayMs = (int)(500 * Math.Pow(2, attempt - 1));
                            Log.Debug("Waiting {DelayMs}ms before retry", delayMs);
                            Thread.Sleep(delayMs);
                        }
                    }
                    catch (SqlException sqlEx)
                    {
                        // SQL errors are retried only when IsTransientSqlException accepts the
                        // error number; any other number, or the third attempt, ends the loop.
                        Log.Error(sqlEx, "SQL error during validation: {Number}/{State} - {Message}",
                            sqlEx.Number, sqlEx.State, sqlEx.Message);
                        lastException = sqlEx;

                        // Transient SQL errors - retry with cleanup
                        if (IsTransientSqlException(sqlEx) && attempt < 3)
                        {
                            CleanupLocalDbState(attempt);
                            int delayMs = (int)(500 * Math.Pow(2, attempt - 1));
                            Log.Debug("Waiting {DelayMs}ms before retry", delayMs);
                            Thread.Sleep(delayMs);
                        }
                        else
                        {
                            break; // Non-transient or final attempt
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is retried with cleanup; on the third attempt nothing
                        // more happens and the loop simply ends.
                        Log.Error(ex, "Validation attempt {Attempt} failed: {Message}",
                            attempt, ex.Message);
                        lastException = ex;

                        if (attempt < 3)
                        {
                            CleanupLocalDbState(attempt);
                            Thread.Sleep(500 * (int)Math.Pow(2, attempt - 1));
                        }
                    }
                }

                // Reached after a break or after three failed attempts; the last exception becomes
                // the InnerException of the thrown error.
                Log.Error(lastException, "All {Max} validation attempts failed", 3);
                throw new InvalidOperationException($"Database validation failed after {3} attempts", lastException);
            }
        }

        /// <summary>
        /// Clean up LocalDB state between retry attempts using high-level API
        /// </summary>
        private static void CleanupLocalDbState(int attempt)
        {
            // Stops and deletes the instance, then deletes the working data folder; each step has
            // its own try, so one failure does not skip the rest.
            Log.Debug("Cleaning up LocalDB state after attempt {Attempt}", attempt + 1);

            try
            {
                using var localDb = new SqlLocalDbApi();

                // Stop the instance if it's running
                try
                {
                    // KillProcess stops the instance by ending its process rather than waiting for
                    // a normal shutdown; the call waits at most 10 seconds.
                    localDb.StopInstance(PathHelper.LocalInstanceName, StopInstanceOptions.KillProcess, TimeSpan.FromSeconds(10));
                    Log.Debug("Stopped LocalDB instance");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to stop LocalDB instance during cleanup");
                }

                //// Delete the instance to clear any locks
                try
                {
                    // Passing true also asks for the instance files to be deleted, so the next
                    // attempt's GetOrCreateInstance starts from a new instance.
                    localDb.DeleteInstance(PathHelper.LocalInstanceName, true);
                    Log.Debug("Deleted LocalDB instance");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to delete LocalDB instance during cleanup");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to cleanup LocalDB state");
            }

            // Clean up physical files as last resort
            try
            {
                // Deleting the folder removes the working database files themselves, so any data
                // in them is lost; the next attempt recreates the folder.
                if (Directory.Exists(PathHelper.WorkingProjectDataFolder))
                {
                    Directory.Delete(PathHelper.WorkingProjectDataFolder, recursive: true);
                    Log.Debug("Deleted working data folder");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to delete working data folder");
            }
        }

        /// <summary>
        /// Checks the error number against a fixed list; for example Number -2 returns true and
        /// leads to a retry, while a number not in the list returns false and ends validation.
        /// </summary>
        private static bool IsTransientSqlException(SqlException ex)
        {
            // Common transient error numbers for LocalDB
            int[] transientErrors = {
                -2,     // Timeout expired
                20,     // SQL Server does not exist
                64,     // Specified network name is no longer available
                233,    // Named pipe error
                10053,  // Connection aborted by software
                10054,  // Connection reset by peer
                10060,  // Connection timeout
                40197,  // Service encountered error
                40501,  // Service busy
                40613,  // Database unavailable
                49918,  // Cannot process request
                49919,  // Cannot process add/update request
                49920   // Cannot process request
            };

            return Array.IndexOf(transientErrors, ex.Number) >= 0;
        }

        /// <summary>
        /// Fast database connectivity test without full validation
        /// Used for quick cache checks to avoid redundant migrations
        /// </summary>
        private static bool CanConnectToDatabaseWithoutException()
        {
            try
            {
                // Uses the same attach options as the migration step, so it tests the connection
                // that validation relies on.
                using (var dbContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptionsForAttach(PathHelper.WorkingProjectDataPath)))
                {
                    dbContext.Database.SetCommandTimeout(5); // Fast timeout for quick check
                    // Anything thrown while connecting is caught below and becomes false, so
                    // callers only ever see a bool.
                    return dbContext.Database.CanConnect();
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Quick connectivity test failed");
                return false;
            }
        }

        /// <summary>
        /// Optimized warm-up for LocalDB + ColumnstorePlus
        /// ColumnStorePlus uses in-memory delta with disk-based columnstore segments
        /// WAL mode keeps segments accessible during warm-up
        /// </summary>
        public static void WarmUpWorkingDatabase()
        {
            // Order: isolation settings, open a connection, trivial query, working-set call, cache
            // statistics, then the keep-alive timer. A failure at any step is logged and
            // swallowed, and it also skips the timer start; only the statistics read cannot cause
            // that, since it handles its own errors.
            var totalWarmUp = Stopwatch.StartNew();

            try
            {
                EnsureWalWarmUp();

                // Use ADO.NET for efficient warm-up (perfect for keep-alive)
                using var warmUpConnection = new SqlConnection(DataSourceHelper.CreateSqlClientConnectionStringInitialCatalog(PathHelper.DefaultWorkingDatabaseName));

                // The connection string uses the working database as initial catalog, and this one
                // connection serves all of the following steps.
                warmUpConnection.Open();

                // Minimal warm-up query to load engine without scanning data
                // Avoids touching columnstore cache and indexes
                using (var warmUpCmd = new SqlCommand(@"SELECT 1 AS WarmUpValue;", warmUpConnection))
                {
                    warmUpCmd.ExecuteScalar();
                }

                // Throws on failure, which skips the rest of the warm-up, timer included.
                EnsureColumnstorePlusCache(warmUpConnection);

                // A result of (-1, -1) means the statistics could not be read.
                var columnstorePlusInfo = GetColumnstorePlusInfo(warmUpConnection);

                Log.Information("LocalDB warm-up completed in {TotalMs}ms (Cache: {MemoryMB}MB, Segments: {Segments})",
                    totalWarmUp.ElapsedMilliseconds, columnstorePlusInfo.MemoryUsedMB, columnstorePlusInfo.SegmentsInMemory);

                // Start keep-alive to prevent checkpoint and avoid cold starts
                StartColumnstoreKeepAlive();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "LocalDB warm-up failed after {ElapsedMs}ms", totalWarmUp.ElapsedMilliseconds);
                // Continue execution - don't fail application startup for warm-up issues
            }
        }

        /// <summary>
        /// Only set command timeout (WAL mode automatically keeps segments in memory)
        /// </summary>
        private static void EnsureColumnstorePlusCache(SqlConnection connection)
        {
            // Runs the working-set stored procedure with a fixed argument on the caller's open
            // connection; exceptions go to the caller. Both warm-up and each keep-alive tick use
            // it.
            using (var enableCacheCmd = new SqlCommand("EXEC sp_sqllocaldb_SetMaxWorkingSet 115343360 ", connection))
            {
                enableCacheCmd.CommandTimeout = 30;
                enableCacheCmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Get current ColumnStorePlus cache information
        /// </summary>
        private static (long MemoryUsedMB, long SegmentsInMemory) GetColumnstorePlusInfo(SqlConnection connection)
        {
            // Any failure, or a query that returns no row, yields (-1, -1) instead of throwing, so
            // the caller's logging and timer start still happen.
            try
            {
                // Query ColumnStorePlus cache DMVs
                using (var infoCmd = new SqlCommand(@"
                    SELECT
                        ISNULL(SUM(used_mem_kb), 0) / 1024 AS used_mem_mb,
                        COUNT(*) AS segment_count
                    FROM
                        sys.dm_db_column_store_plus_cache WITH (NOLOCK)
                    WHERE
                        database_id = DB_ID()", connection))
                {
                    // The 5-second limit keeps warm-up from stalling on this informational query.
                    infoCmd.CommandTimeout = 5;
                    using var reader = infoCmd.ExecuteReader();
                    if (reader.Read())
                    {
                        return (
                            reader.GetInt64(0), // used_mem_mb
                            reader.GetInt64(1)  // segment_count
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to retrieve ColumnStorePlus cache information");
            }

            return (-1, -1);
        }

        /// <summary>
        /// Applies READ_COMMITTED_SNAPSHOT and ALLOW_SNAPSHOT_ISOLATION to the working database;
        /// after the first success the flag makes later calls return at once. Failures are logged,
        /// not thrown, so callers go on either way.
        /// </summary>
        private static void EnsureWalWarmUp()
        {
            if (_columnstoreBackgroundEnabled)
            {
                return;
            }

            var sw = Stopwatch.StartNew();

            try
            {
                // CURRENT in the statement needs the initial catalog of this connection to be the
                // working database.
                using var walConnection = new SqlConnection(DataSourceHelper.CreateSqlClientConnectionStringInitialCatalog(PathHelper.DefaultWorkingDatabaseName)); // Working DB receives the isolation settings
                walConnection.Open();

                // CURRENT refers to the database of the connection, here the working database.
                using var walIsolationCmd = new SqlCommand(
                    $"ALTER DATABASE CURRENT SET READ_COMMITTED_SNAPSHOT ON; ALTER DATABASE CURRENT SET ALLOW_SNAPSHOT_ISOLATION ON;", walConnection);
                // Changing these database options can wait for other open sessions, so the command
                // is capped at 15 seconds and then fails into the catch.
                walIsolationCmd.CommandTimeout = 15;
                walIsolationCmd.ExecuteNonQuery();

                _columnstoreBackgroundEnabled = true;
                Log.Information("RCSI and SI mode enabled ({Bytes} bytes) in {ElapsedMs}ms", 512, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to enable RCSI and SI mode in {ElapsedMs}ms", sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Light-weight keep-alive focused on ColumnStorePlus health
        /// Only prevents cache eviction, doesn't apply memory pressure
        /// Less aggressive since WAL mode reduces cold start risk
        /// </summary>
        private static void StartColumnstoreKeepAlive()
        {
            // A cheap early exit; the CompareExchange below still settles the race when two
            // threads pass this check together.
            if (_columnstoreTimer != null)
                return;

            // The first tick comes one interval (five minutes) after creation and then every five
            // minutes, on a thread-pool thread.
            var timer = new Timer(
                    state => EnsureWalKeepAliveInBackground(),
                    null,
                    _columnstoreKeepAliveInterval,
                    _columnstoreKeepAliveInterval);

            // Publishes the timer only if the field is still null; the losing thread disposes its
            // own timer, so just one ever runs.
            if (Interlocked.CompareExchange(ref _columnstoreTimer, timer, null) != null)
            {
                timer.Dispose();
                return;
            }

            Log.Information("ColumnStorePlus keep-alive started ({IntervalMinutes} minute interval)", _columnstoreKeepAliveInterval.TotalMinutes);
        }

        private static void EnsureWalKeepAliveInBackground()
        {
            // If an earlier tick is still running, this one returns at once rather than opening a
            // second connection.
            if (Interlocked.Exchange(ref _columnstoreBackgroundRunning, 1) == 1)
            {
                return;
            }

            try
            {
                var keepAliveStart = Stopwatch.StartNew();

                using var keepAliveConnection = new SqlConnection(DataSourceHelper.CreateSqlClientConnectionStringInitialCatalog(PathHelper.DefaultWorkingDatabaseName));
                keepAliveConnection.Open();


                // Repeats the working-set call on every tick over a fresh connection.
                EnsureColumnstorePlusCache(keepAliveConnection);


                // Ticks slower than 5000 ms are logged as warnings; faster ones log nothing.
                if (keepAliveStart.ElapsedMilliseconds > 5000)
                {
                    Log.Warning("Columnstore keep-alive took {Ms}ms", keepAliveStart.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                // Errors stay at debug level and are not rethrown, because an exception escaping a
                // timer callback would end the process.
                Log.Debug(ex, "Columnstore keep-alive failed");
            }
            finally
            {
                // Reset in finally so that one failed tick does not block all later ones.
                Interlocked.Exchange(ref _columnstoreBackgroundRunning, 0);
            }
        }

        /// <summary>
        /// Empties every table in TableMigrationList and shrinks the file. Returns true on success;
        /// failures are logged and rethrown, so it never returns false.
        /// </summary>
        public static bool ClearWorkingDatabase()
        {
            var sw = Stopwatch.StartNew();

            try
            {
                var tableList = new TableMigrationList();
                // Tables are cleared in the reverse of the list's order, with the last listed
                // table cleared first.
                tableList.Reverse();

                var sb = new StringBuilder();
                foreach (var table in tableList)
                {
                    // Per table, all rows are deleted and the identity is reseeded to 0, so the
                    // next insert into a table that has held rows, with increment 1, gets 1. For
                    // table X the line reads: DELETE FROM [X] where 1=1 ; DBCC CHECKIDENT('[X]',
                    // RESEED, 0);
                    sb.AppendLine($"DELETE FROM [{table}] where 1=1 ; DBCC CHECKIDENT('[{table}]', RESEED, 0);");
                }

                // All the per-table statements are sent together as one script through
                // RunOnWorkingDb.
                WorkingDbDataSourceHelper.RunOnWorkingDb(sb.ToString());
                Log.Information("Cleared tables in {ElapsedMs}ms", sw.ElapsedMilliseconds);

                // The shrink runs as its own script after the deletes; 128 is the target size in
                // megabytes, and the database name serves as the logical file name.
                sw.Restart();

                // Schrumpfen der Datei (nach Löschung)
                WorkingDbDataSourceHelper.RunOnWorkingDb($"DBCC SHRINKFILE ('{PathHelper.DefaultWorkingDatabaseName}', 128)");
                Log.Information("Finished in {ElapsedMs}ms", sw.ElapsedMilliseconds);

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in {ElapsedMs}", sw.ElapsedMilliseconds);
                throw;
            }
        }

        /// <summary>
        /// Opens an SMO Server for the instance on each call and runs the script against the
        /// working database by name. Always returns true; any failure comes out as an exception.
        /// </summary>
        internal static bool RunOnWorkingDb(string sqlScript)
        {
            var srv = new Server(DataSourceHelper.GetServerInstanceName());
            srv.Databases[PathHelper.DefaultWorkingDatabaseName].ExecuteNonQuery(sqlScript);
            return true;
        }
    }
}
