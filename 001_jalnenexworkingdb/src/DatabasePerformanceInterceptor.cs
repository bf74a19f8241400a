/*
 * Times Entity Framework Core commands, spots SQL that repeats too often and counts in-flight
 * commands per database, logging through Serilog. It handles reader commands, asynchronous
 * non-query commands and failures. Before a command runs, a stopwatch is stored against its
 * DbContext and the command is recorded in the static trackers. After it runs or fails, the
 * stopwatch is read back from the same context, the per-database count is lowered, and slow or
 * failed commands are logged. All tracking state is static, so every instance in the process
 * shares one set of counters; queries over 5 s may also start a background SQL Server session
 * query, at most once a minute.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using Serilog;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Enhanced DbCommandInterceptor that provides detailed logging for Entity Framework queries
    /// with focus on duplicate SQL detection (N+1 query issues).
    /// NEW APPROACH: Uses DbCommandInterceptor to capture actual SQL executed by Entity Framework.
    /// </summary>
    public class DatabasePerformanceInterceptor : DbCommandInterceptor
    {
        // Connection diagnostics throttling (shared by all interceptor instances)
        private static long _lastConnectionDiagnosticsTime = 0;
        private static readonly ConcurrentDictionary<string, QueryTrackingInfo> _queryTracker
    = new ConcurrentDictionary<string, QueryTrackingInfo>();

        // Track DateTime ranges per query pattern
        private static readonly ConcurrentDictionary<string, List<DateTime>> _dateTimeTracker
            = new ConcurrentDictionary<string, List<DateTime>>();

        // Track active command count per connection key
        private static readonly ConcurrentDictionary<string, int> _connectionCounts
            = new ConcurrentDictionary<string, int>();

        // Regex to normalize SQL queries by removing parameter values
        private static readonly Regex _sqlNormalizationRegex
            = new Regex(@"@p\d+", RegexOptions.Compiled);

        // Throttle connection diagnostics to prevent spam
        private static readonly TimeSpan ConnectionDiagnosticsInterval = TimeSpan.FromSeconds(60); // Log at most once per 60s

        #region Constructor

        /// <summary>
        /// There is nothing to set up, because all state lives in static fields and instances are
        /// interchangeable.
        /// </summary>
        public DatabasePerformanceInterceptor()
        {

        }

        #endregion

        #region IDbCommandInterceptor Implementation

        /// <summary>
        /// Async reader start: the stopwatch starts first and tracking follows, so the measured
        /// time includes the tracking work. The result is passed to the base unchanged, so EF runs
        /// the command as usual.
        /// </summary>
        public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(
            DbCommand command,
            CommandEventData eventData,
            InterceptionResult<DbDataReader> result,
            CancellationToken cancellationToken = default)
        {
            StartStopwatch(eventData);
            LogCommandExecutionStart(command, eventData);
            return base.ReaderExecutingAsync(command, eventData, result, cancellationToken);
        }

        /// <summary>
        /// Async reader completion: judges the duration and lowers the in-flight count, then hands
        /// the reader back untouched.
        /// </summary>
        public override ValueTask<DbDataReader> ReaderExecutedAsync(
            DbCommand command,
            CommandExecutedEventData eventData,
            DbDataReader result,
            CancellationToken cancellationToken = default)
        {
            LogCommandExecutedSlow(command, eventData);
            return base.ReaderExecutedAsync(command, eventData, result, cancellationToken);
        }

        /// <summary>
        /// Synchronous counterpart of the async reader start, with the same order of steps.
        /// </summary>
        public override InterceptionResult<DbDataReader> ReaderExecuting(
            DbCommand command,
            CommandEventData eventData,
            InterceptionResult<DbDataReader> result)
        {
            StartStopwatch(eventData);
            LogCommandExecutionStart(command, eventData);
            return base.ReaderExecuting(command, eventData, result);
        }

        /// <summary>
        /// Synchronous counterpart of the async reader completion.
        /// </summary>
        public override DbDataReader ReaderExecuted(
            DbCommand command,
            CommandExecutedEventData eventData,
            DbDataReader result)
        {
            LogCommandExecutedSlow(command, eventData);
            return base.ReaderExecuted(command, eventData, result);
        }

        /// <summary>
        /// Async non-query start (INSERT, UPDATE, DELETE and similar), handled the same way as
        /// reader commands.
        /// </summary>
        public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(
            DbCommand command,
            CommandEventData eventData,
            InterceptionResult<int> result,
            CancellationToken cancellationToken = default)
        {
            StartStopwatch(eventData);
            LogCommandExecutionStart(command, eventData);
            return base.NonQueryExecutingAsync(command, eventData, result, cancellationToken);
        }

        /// <summary>
        /// Async non-query completion; the affected-row count passes through unchanged.
        /// </summary>
        public override ValueTask<int> NonQueryExecutedAsync(
            DbCommand command,
            CommandExecutedEventData eventData,
            int result,
            CancellationToken cancellationToken = default)
        {
            LogCommandExecutedSlow(command, eventData);
            return base.NonQueryExecutedAsync(command, eventData, result, cancellationToken);
        }

        /// <summary>
        /// A failed command still lowers the in-flight count, so failures do not leave the
        /// per-database total raised. The error is logged with the exception and the shortened SQL.
        /// </summary>
        public override void CommandFailed(
            DbCommand command,
            CommandErrorEventData eventData)
        {
            var stopwatch = GetCommandStopwatch(eventData);
            stopwatch?.Stop();
            var normalizedSql = NormalizeAndCleanSql(command);
            // With no stopwatch for the context, the duration is logged as 0 ms rather than being
            // left out.
            var elapsed = stopwatch == null ? 0L : stopwatch.ElapsedMilliseconds;
            DecrementConnectionCount(command);
            Log.Error(eventData.Exception, ">>> EF COMMAND FAILED: Duration={Ms}ms, Sql={Sql}", elapsed, normalizedSql);
            base.CommandFailed(command, eventData);
        }

        /// <summary>
        /// Async counterpart of CommandFailed with the same steps.
        /// </summary>
        public override Task CommandFailedAsync(
            DbCommand command,
            CommandErrorEventData eventData,
            CancellationToken cancellationToken = default)
        {
            var stopwatch = GetCommandStopwatch(eventData);
            stopwatch?.Stop();
            var normalizedSql = NormalizeAndCleanSql(command);
            var elapsed = stopwatch == null ? 0L : stopwatch.ElapsedMilliseconds;
            DecrementConnectionCount(command);
            Log.Error(eventData.Exception, ">>> EF COMMAND FAILED: Duration={Ms}ms, Sql={Sql}", elapsed, normalizedSql);
            return base.CommandFailedAsync(command, eventData, cancellationToken);
        }

        #endregion

        #region Stopwatch Management

        /// <summary>
        /// A new stopwatch is created for each command and stored against its DbContext, replacing
        /// any earlier one for that context. The Executed and Failed handlers find it through the
        /// same context. When the context is null, nothing is stored and those handlers get null
        /// back.
        /// </summary>
        private static void StartStopwatch(CommandEventData eventData)
        {
            var stopwatch = Stopwatch.StartNew();
            // Attach stopwatch to context for retrieval in ReaderExecuted
            var dbContext = ((DbContextEventData)eventData).Context;
            dbContext?.SetStopwatch(stopwatch);
        }

        #endregion

        #region Command Logging

        /// <summary>
        /// Despite its name this writes no log itself: it records the SQL pattern and raises the
        /// in-flight count, and any warnings come from those two helpers.
        /// </summary>
        private static void LogCommandExecutionStart(
            DbCommand command,
            CommandEventData eventData)
        {
            TrackQuery(command);
            TrackConnection(command);
        }

        /// <summary>
        /// Stops the command's stopwatch and sorts the duration into tiers. For example, 7 000 ms
        /// gives a SLOW warning and a diagnostics attempt, 45 000 ms gives only the CRITICAL
        /// warning plus diagnostics, and 3 000 ms logs nothing.
        /// </summary>
        private static void LogCommandExecutedSlow(
            DbCommand command,
            CommandExecutedEventData eventData)
        {
            var stopwatch = GetCommandStopwatch(eventData);
            stopwatch?.Stop();

            // Without a stopwatch there is no duration to judge, so the method returns here.
            if (stopwatch == null)
                return;

            var elapsed = stopwatch.ElapsedMilliseconds;
            var normalizedSql = NormalizeAndCleanSql(command);

            // Matches the increment made by TrackConnection when the command started.
            DecrementConnectionCount(command);

            // Log critical performance issues with detailed metrics
            if (elapsed > 30000) // 30 seconds - critical threshold
            {
                // Only durations strictly above 30 000 ms reach this branch; it is checked first,
                // so these never also get the 5 s warning.
                var callStackForCritical = GetQueryCallStack();
                Log.Warning(">>> EF COMMAND CRITICAL SLOW QUERY: Sql={Sql}, Duration={Ms}ms (threshold: {Threshold}ms), CallStack={CallStack}",
                    normalizedSql, elapsed, 30000, callStackForCritical);
            }
            else if (elapsed > 5000) // 5 seconds - warning threshold
            {
                // Covers 5 001 to 30 000 ms.
                var callStackForSlow = GetQueryCallStack();
                Log.Warning(">>> EF COMMAND SLOW QUERY: Sql={Sql}, Duration={Ms}ms (threshold: {Threshold}ms), CallStack={CallStack}",
                    normalizedSql, elapsed, 5000, callStackForSlow);
            }

            // Capture connection diagnostics for slow queries
            if (elapsed > 5000) // Only capture for slow queries to avoid overhead
            {
                // Runs for both slow tiers; the method itself throttles to one run per minute.
                CaptureConnectionDiagnostics(command);
            }
        }

        #endregion

        #region SQL Processing

        /// <summary>
        /// Reads back the stopwatch that StartStopwatch stored for the same DbContext, or returns
        /// null if there is no context or no entry.
        /// </summary>
        private static Stopwatch? GetCommandStopwatch(CommandEventData eventData)
        {
            var dbContext = ((DbContextEventData)eventData).Context;
            return dbContext?.GetStopwatch();
        }

        private static string NormalizeAndCleanSql(DbCommand command)
        {
            var sql = command.CommandText?.Trim() ?? "";

            // Truncate extremely long queries
            if (sql.Length > 200)
            {
                sql = sql.Substring(0, 200) + "...";
            }

            // Remove parameter placeholders for normalization
            sql = Regex.Replace(sql, @"@p\d+", "@P");

            return sql;
        }

        private static string NormalizeSqlInternal(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return "";

            // Replace parameter values with placeholders
            return Regex.Replace(_sqlNormalizationRegex.Replace(sql, "?"), @"@p\d+", "@P").Trim();
        }

        #endregion

        #region Call Stack

        /// <summary>
        /// Walks the current stack from the innermost frame and returns the first frame outside the
        /// listed namespace prefixes that has source-file information. The result has the form
        /// "File.cs:Method:Line"; "Unknown" means no frame qualified.
        /// </summary>
        private static string GetQueryCallStack()
        {
            var stackTrace = new StackTrace(true);
            foreach (var frame in stackTrace.GetFrames())
            {
                var method = frame.GetMethod();
                var filePath = frame.GetFileName();
                var fileLineNumber = frame.GetFileLineNumber();

                // Frames without a file name, which usually means no debug symbols, are skipped,
                // as are frames whose declaring type has no namespace.
                if (method != null &&
                    method.DeclaringType?.Namespace != null &&
                    !method.DeclaringType.Namespace.StartsWith("jalnenex") &&
                    !method.DeclaringType.Namespace.StartsWith("amtsw") &&
                    !method.DeclaringType.Namespace.StartsWith("JalnenexCadApp") &&
                    !string.IsNullOrEmpty(filePath))
                {
                    var file = Path.GetFileName(filePath);
                    return $"{file}:{method.Name}:{fileLineNumber}";
                }
            }

            return "Unknown";
        }

        /// <summary>
        /// Returns the first caller outside the skipped namespaces as "Type.Method" with file and line when available
        /// </summary>
        private static string GetCallerInfo()
        {
            // Stack capture errors are swallowed so that tracking never breaks query execution.
            try
            {
                foreach (var frame in new StackTrace(true).GetFrames())
                {
                    var method = frame.GetMethod();
                    // This skips a different prefix set from GetQueryCallStack: "Microsoft"
                    // instead of "amtsw", so EF Core's own frames are passed over. Unlike that
                    // method, it also accepts frames without a file name.
                    if (method != null &&
                        method.DeclaringType?.Namespace != null &&
                        !method.DeclaringType.Namespace.StartsWith("jalnenex") &&
                        !method.DeclaringType.Namespace.StartsWith("Microsoft") &&
                        !method.DeclaringType.Namespace.StartsWith("JalnenexCadApp"))
                    {
                        var filePath = frame.GetFileName();
                        var fileLineNumber = frame.GetFileLineNumber();
                        var caller = method.DeclaringType.Name + "." + method.Name;
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            // Gives "Type.Method at File.cs:Line" when symbols are available, or
                            // just "Type.Method" otherwise.
                            return $"{caller} at {Path.GetFileName(filePath)}:{fileLineNumber}";
                        }
                        return caller;
                    }
                }
            }
            catch
            {
                // Call stack capture failed, will return default
            }

            // Returned when no frame qualifies or stack capture throws.
            return "Unknown caller";
        }

        #endregion

        #region Duplicate Query Detection

        /// <summary>
        /// Tracks executions per normalized SQL pattern and warns about frequently repeated queries and bursts
        /// </summary>
        private static void TrackQuery(DbCommand command)
        {
            // Commands with empty or whitespace-only text are not tracked.
            var sql = command.CommandText?.Trim();
            if (string.IsNullOrEmpty(sql))
                return;

            // The key ignores placeholder numbering, while the caller is taken from this
            // execution's stack.
            var normalizedSql = NormalizeSqlInternal(sql);
            var callSite = GetCallerInfo();
            var executionTime = DateTime.UtcNow;

            // The first run adds an entry with count 1. Later runs update the existing entry under
            // its lock: they raise the count, move LastSeen forward and append this time.
            _queryTracker.AddOrUpdate(normalizedSql,
                new QueryTrackingInfo
                {
                    Count = 1,
                    FirstSeen = executionTime,
                    LastSeen = executionTime,
                    CallStack = callSite,
                    RecentExecutions = new List<DateTime> { executionTime }
                },
                (key, existing) =>
                {
                    lock (existing)
                    {
                        existing.Count++;
                        existing.LastSeen = executionTime;
                        existing.RecentExecutions.Add(executionTime);
                        // Drops recent times older than ConnectionTracker.BurstWindowMs from this
                        // run, so the list only spans one burst window.
                        existing.RecentExecutions.RemoveAll(t => (executionTime - t).TotalMilliseconds > ConnectionTracker.BurstWindowMs);
                    }
                    return existing;
                });

            // Reads the entry back from the dictionary to run the checks below on it.
            var info = _queryTracker[normalizedSql];

            // Repeated query: at least 50 executions at 2 or more per second
            if (info.Count >= 50 && !info.HasWarned)
            {
                // Rate uses the whole first-to-last span, with at least 1 s as divisor. For
                // example, 60 runs over 20 s give 3/s and trigger the warning, while 60 over 40 s
                // give 1.5/s and are checked again on later runs. 50 runs within 0.4 s count as
                // 50/s.
                var span = info.LastSeen - info.FirstSeen;
                var rate = info.Count / Math.Max(span.TotalSeconds, 1d);
                if (rate >= 2d)
                {
                    // Warns only once per entry; the flag clears only when cleanup removes the
                    // entry and a later run creates a new one.
                    info.HasWarned = true;
                    Log.Warning("[DB_DUPLICATE_SQL] Query executed {Count} times in {DurationMs}ms ({Rate}/s), Sql={Sql}, CallSite={CallSite}",
                        info.Count, span.TotalMilliseconds, rate, normalizedSql, callSite);
                }
            }

            // Burst detection: 25 or more executions within the recent window
            int recentCount;
            // Locked because other threads may be adding to or pruning the same list at the same
            // moment.
            lock (info)
            {
                recentCount = info.RecentExecutions.Count(t => (executionTime - t).TotalMilliseconds <= ConnectionTracker.BurstWindowMs);
            }
            // A burst begins when 25 or more runs fall inside the window. While it lasts,
            // BurstCount follows the latest windowed count; a burst only ends on a later run of
            // the same pattern whose window holds fewer than 25.
            var inBurst = recentCount >= 25;
            if (inBurst && !info.InBurst)
            {
                info.InBurst = true;
                info.BurstStartTime = executionTime;
                info.BurstCount = recentCount;
            }
            else if (inBurst && info.InBurst)
            {
                info.BurstCount = recentCount;
            }
            else if (!inBurst && info.InBurst)
            {
                // When a burst ends, the rate is BurstCount over the time since the burst began,
                // with at least 0.1 s as divisor. For example, 40 runs with the burst ending 2 000
                // ms after it started give 20/s, which is logged; 40 over 5 000 ms gives 8/s,
                // which is not.
                var burstDurationMs = (executionTime - info.BurstStartTime).TotalMilliseconds;
                var burstRate = info.BurstCount / Math.Max(burstDurationMs / 1000d, 0.1);
                if (burstRate >= 10d)
                {
                    Log.Warning("[DB_SQL_BURST] Burst of {Count} executions in {DurationMs}ms ({Rate}/s), Sql={Sql}, CallSite={CallSite}",
                        info.BurstCount, burstDurationMs, burstRate, normalizedSql, callSite);
                }
                // Resets the burst state so that a later burst is measured from scratch.
                info.InBurst = false;
                info.BurstCount = 0;
            }

            // Cleanup runs on every 100th run of any one pattern, which keeps its cost away from
            // most executions.
            if (info.Count % 100 == 0)
            {
                CleanupStaleQueries();
            }
        }

        /// <summary>
        /// Removes tracked query patterns not seen within the last 30 seconds
        /// </summary>
        private static void CleanupStaleQueries()
        {
            // Patterns last seen more than 30 s ago count as stale.
            var cutoffTime = DateTime.UtcNow.AddMilliseconds(-30000);
            var staleKeys = _queryTracker
                .Where(kv => kv.Value.LastSeen < cutoffTime)
                .Select(kv => kv.Key)
                .ToList();

            foreach (var key in staleKeys)
            {
                // A removed pattern that runs again starts over with count 1 and a cleared warning
                // flag.
                _queryTracker.TryRemove(key, out _);
            }
        }

        #endregion

        #region Diagnostics

        /// <summary>
        /// Captures connection pool diagnostics to detect pool exhaustion
        /// ✅ OPTIMIZATION: Throttled to log at most once per 60 seconds to prevent log spam
        /// </summary>
        private static void CaptureConnectionDiagnostics(DbCommand command)
        {
            // ✅ OPTIMIZATION: Throttle connection diagnostics with Interlocked for thread safety
            var now = DateTime.UtcNow.Ticks;
            // The stored value starts at 0, so the first slow query in the process always passes
            // the time check.
            var lastTime = Interlocked.Read(ref _lastConnectionDiagnosticsTime);


            // 60 s is 600 000 000 ticks; a slow query arriving within that time of the last
            // recorded run is ignored.
            if ((now - lastTime) < ConnectionDiagnosticsInterval.Ticks)
            {
                return; // Skip logging - too soon since last measurement
            }

            // Atomic compare-and-swap: only update if another thread hasn't already updated
            if (Interlocked.CompareExchange(ref _lastConnectionDiagnosticsTime, now, lastTime) != lastTime)
            {
                // Reached when another thread replaced the timestamp first. Only the thread whose
                // CompareExchange still finds the value it read goes on, so at most one diagnostic
                // run starts per interval.
                return; // Another thread is already logging, skip
            }


            // ✅ PERFORMANCE: Fire-and-forget to avoid blocking query execution
            // Capture connection string immediately before Task.Run to avoid closure
            // AFTER command execution (when connection is already closed/disposed).
            var capturedConnectionString = command.Connection?.ConnectionString;
            // The timestamp has already moved forward at this point, so a command with no
            // connection string still uses up the minute.
            if (string.IsNullOrEmpty(capturedConnectionString))
                return;

            // Not awaited, so the slow command's thread does not wait; all errors are caught
            // inside QueryConnectionPoolStatus.
            System.Threading.Tasks.Task.Run(() => QueryConnectionPoolStatus(capturedConnectionString));
        }

        /// <summary>
        /// Queries SQL Server system views for active connection count
        /// </summary>
        private static void QueryConnectionPoolStatus(string connectionString)
        {
            // Runs on a thread-pool thread and opens its own connection, separate from the one EF
            // used.
            try
            {
                // Build connection with short timeout for diagnostic query
                var builder = new SqlConnectionStringBuilder(connectionString)
                {
                    ConnectTimeout = 5
                };

                // Connect and command timeouts of 5 s keep a busy server from holding this
                // background task for long.
                using (var conn = new SqlConnection(builder.ConnectionString))
                {
                    // The query counts sessions and requests from SQL Server's dynamic management
                    // views. It is filtered to this session's own request row, so the running
                    // batch yields the single result row.
                    conn.Open();

                    // Query to get current connection count
                    using (var cmd = new SqlCommand(
                        "SELECT @@SPID as SPID, " +
                        @"(SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE status != 'sleeping') as ActiveSessions, " +
                        @"(SELECT COUNT(*) FROM sys.dm_exec_requests WHERE status != 'sleeping') as ActiveRequests, " +
                        @"(SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE status = 'sleeping') as SleepingSessions, " +
                        @"(SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE is_user_process = 0) as SystemProcesses " +
                        @"FROM sys.dm_exec_requests WHERE session_id = @@SPID", conn))
                    {

                        cmd.CommandTimeout = 5;

                        using (var reader = cmd.ExecuteReader())
                        {
                            // If no row comes back, nothing is logged.
                            if (reader.Read())
                            {
                                // The first five columns come from the SELECT list in the order
                                // written there.
                                var spid = Convert.ToInt64(reader.GetValue(0));                    // @@SPID
                                var activeSessions = Convert.ToInt64(reader.GetValue(1));         // ActiveSessions
                                var activeRequests = Convert.ToInt64(reader.GetValue(2));         // ActiveRequests
                                var sleepingSessions = Convert.ToInt64(reader.GetValue(3));        // SleepingSessions
                                var systemProcesses = Convert.ToInt64(reader.GetValue(4));        // SystemProcesses
                                // Columns past index 4 are read only when the reader has them;
                                // otherwise they are logged as 0.
                                var stat5 = reader.FieldCount > 5 ? Convert.ToInt64(reader.GetValue(5)) : 0L;
                                var stat6 = reader.FieldCount > 6 ? Convert.ToInt64(reader.GetValue(6)) : 0L;
                                var stat7 = reader.FieldCount > 7 ? Convert.ToInt64(reader.GetValue(7)) : 0L;
                                var stat8 = reader.FieldCount > 8 ? Convert.ToInt64(reader.GetValue(8)) : 0L;
                                var stat9 = reader.FieldCount > 9 ? Convert.ToInt64(reader.GetValue(9)) : 0L;

                                // Logged at Warning level so that it shows next to the slow-query
                                // warning that triggered it.
                                Log.Warning("[DB_CONNECTION_STATS] SPID:{Spid}, " +
                                    "ActiveSessions:{ActiveSessions}, " +
                                    "ActiveRequests:{ActiveRequests}, " +
                                    "SleepingSessions:{SleepingSessions}, " +
                                    "SystemProcesses:{SystemProcesses}, " +
                                    "Stat5:{Stat5}, Stat6:{Stat6}, Stat7:{Stat7}, Stat8:{Stat8}, Stat9:{Stat9}",
                                    spid, activeSessions, activeRequests, sleepingSessions, systemProcesses,
                                    stat5, stat6, stat7, stat8, stat9);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail - diagnostics should never break query execution
                Log.Debug(ex, "[DB_CONNECTION_DIAG] Pool status query failed");
            }
        }

        #endregion

        #region Connection Pool Tracking

        /// <summary>
        /// Tracks connection usage per connection string and logs when threshold is reached
        /// </summary>
        private static void TrackConnection(DbCommand command)
        {
            // Raises the in-flight command count for this command's server and database and
            // compares it with that connection string's Max Pool Size. Errors are logged at Debug
            // level and otherwise ignored.
            try
            {
                var connectionString = command.Connection?.ConnectionString;
                if (string.IsNullOrEmpty(connectionString))
                    return;

                // Get normalized connection key (DataSource + InitialCatalog)
                var connectionKey = GetConnectionKey(connectionString);

                // Increment the connection count for this key
                var currentCount = _connectionCounts.AddOrUpdate(connectionKey, 1, (key, count) => count + 1);

                // Check if we've hit the threshold (maxPoolSize * 0.8 or 80% of limit)
                var maxPoolSize = GetMaxPoolSize(connectionString);

                // With Max Pool Size 100, a count of 81 logs the warning. A count of 96 logs both
                // the warning and the critical error, since the checks are independent.
                if (currentCount > maxPoolSize * 0.8)
                {
                    Log.Warning("[DB_CONNECTION_THRESHOLD] WARNING: Connection count {ConnectionCount}/{MaxPoolSize} (80% threshold) for {Connection}",
                        currentCount, maxPoolSize, GetConnectionKeyReadable(connectionString));
                }

                // Also log if we're getting close to the limit (95%)
                if (currentCount > maxPoolSize * 0.95)
                {
                    // Logged at Error level and in addition to the 80% warning above.
                    Log.Error("[DB_CONNECTION_THRESHOLD] CRITICAL: Connection count {ConnectionCount}/{MaxPoolSize} (95% threshold) for {Connection}",
                        currentCount, maxPoolSize, GetConnectionKeyReadable(connectionString));
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, without the exception object.
                Log.Debug("[DB_CONNECTION_PERF] Track connection error: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Gets a normalized connection key based on connection string
        /// </summary>
        private static string GetConnectionKey(string connectionString)
        {
            // Connection strings naming the same server and database share one count, even when
            // other settings differ.
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                return $"{builder.DataSource}|{builder.InitialCatalog}";
            }
            catch
            {
                // If the string can't be parsed, its hash serves as the key. That key only holds
                // within one process, which is enough because the counts live in memory.
                return connectionString.GetHashCode().ToString();
            }
        }

        /// <summary>
        /// Gets a readable connection key for logging
        /// </summary>
        private static string GetConnectionKeyReadable(string connectionString)
        {
            // Gives only the server and database, so credentials in the connection string stay out
            // of the logs.
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                return $"Server={builder.DataSource}, Database={builder.InitialCatalog}";
            }
            catch
            {
                // Shown when SqlConnectionStringBuilder rejects the string.
                return "Unknown Connection";
            }
        }

        /// <summary>
        /// Gets the Max Pool Size from connection string (or default of 100)
        /// </summary>
        private static int GetMaxPoolSize(string connectionString)
        {
            // SqlConnectionStringBuilder reports 100 when the string sets no Max Pool Size.
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                return builder.MaxPoolSize;
            }
            catch
            {
                // Used when the string can't be parsed at all.
                return 100; // Default SQL Server max pool size
            }
        }

        /// <summary>
        /// Decrements the connection count for a connection string (called on command finished/failed)
        /// </summary>
        private static void DecrementConnectionCount(DbCommand command)
        {
            // Mirrors TrackConnection when a command completes or fails, using the same key.
            try
            {
                var connectionString = command.Connection?.ConnectionString;
                if (string.IsNullOrEmpty(connectionString))
                    return;

                // An unknown key is added at 0, and an existing count never drops below 0, even if
                // decrements outnumber increments.
                var connectionKey = GetConnectionKey(connectionString);

                // Decrement the count
                _connectionCounts.AddOrUpdate(connectionKey, 0, (key, count) => Math.Max(0, count - 1));
            }
            catch
            {
            }
        }

        #endregion
    }
}
