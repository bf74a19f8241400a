using jalnenex.MessagePack.Attributes;
using Microsoft.Data.SqlClient;
using Serilog;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using jalnenex.MessagePack.Data;
using jalnenex.SQL;
using static jalnenex.MessagePack.Data.ProjectFileHelper;

namespace jalnenex.MessagePack.Core;

public static class ProjectDatabaseImporter
{
    /// <summary>
    /// Imports the project from the .jalnenex file into the working database.
    /// </summary>
    public static void ImportToWorkingDatabase(ProjectFile project, string workingDbName, string sourcePath, Action incrementProgress, int? timeoutSeconds = null)
    {
        // Each phase restarts this watch, so every logged duration covers only its own step, not
        // the running total.
        Stopwatch stopwatch = Stopwatch.StartNew();

        using SqlConnection connection = new(DataSourceHelper.CreateSqlClientConnectionStringInitialCatalog(workingDbName));
        connection.Open();

        // Start background task to capture SQL Server warnings (cancelable token).
        using CancellationTokenSource sqlWarningCancellationSource = CaptureSqlServerWarnings(workingDbName);

        // The warning sampler is cancelled in the finally block, so it stops whether the import
        // commits or throws; an uncommitted transaction is rolled back when it is disposed.
        try
        {
            // Use a single transaction so failed imports can be rolled back.
            using SqlTransaction transaction = connection.BeginTransaction();

            // Clearing must come before the bulk load in the same transaction, or new rows would
            // collide with or sit beside the old ones.
            ClearAllTablesByDisablingForeignKeys(connection, transaction, incrementProgress, timeoutSeconds);
            Log.Information("Clear all tables took {elapsedWorking}ms", stopwatch.ElapsedMilliseconds);
            stopwatch.Restart();

            ImportAllProjectFileTables(project, connection, transaction, incrementProgress, timeoutSeconds);
            Log.Information("Import all tables took {elapsedWorking}ms", stopwatch.ElapsedMilliseconds);
            stopwatch.Restart();

            // Runs after the load so the default Project and Recipient rows are only inserted when
            // the imported data brought none.
            UpdateWorkingDatabaseMetadata(connection, transaction, sourcePath, timeoutSeconds);
            Log.Information("Update metadata took {elapsedWorking}ms", stopwatch.ElapsedMilliseconds);

            transaction.Commit();
        }
        finally
        {
            sqlWarningCancellationSource.Cancel(); // Signal to warning capture task that import is finished
        }
    }

    /// <summary>
    /// Creates and starts a task that logs SQL Server informational messages while the import runs.
    /// The returned CancellationTokenSource should be cancelled when the import finishes.
    /// </summary>
    private static CancellationTokenSource CaptureSqlServerWarnings(string workingDbName)
    {
        // The caller owns and disposes this source; the sampling task only observes its token.
        CancellationTokenSource cancellationSource = new();
        CancellationToken cancellationToken = cancellationSource.Token;

        // Fire-and-forget independent patient task that will sample SQL Server messages every minute.
        _ = Task.Run(async () =>
        {
            try
            {
                // Wait 30 seconds in case import finishes early.
                try
                {
                    // Sampling starts only after 30 seconds, so short imports never open the extra
                    // diagnostic connection.
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    return; // token was cancelled before we completed the initial delay
                }

                // Then capture and log messages every 60 seconds until cancelled.
                Log.Warning("CaptureSqlServerWarnings() finishing due to import complete from elapsed duration: {Duration}s", 30);

                // Outer loop: sample messages and wait until the operation is done.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Sampling happens before each wait, so the first rows are logged at about 30
                    // s, then at about 90 s, 150 s and so on.
                    LogCurrentSqlPrintMessages(workingDbName);
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(60), cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SQL Server warning capture task failed");
            }
        }, cancellationToken);

        return cancellationSource;
    }

    /// <summary>
    /// Reads recent rows from dbo.Serilog in the working database and logs them with our static Log context.
    /// </summary>
    private static void LogCurrentSqlPrintMessages(string workingDbName)
    {
        // Any failure here is only logged, because a diagnostic read must never abort the import
        // it is watching.
        try
        {
            using SqlConnection masterConnection = new(DataSourceHelper.CreateSqlClientConnectionStringInitialCatalog(workingDbName));
            masterConnection.Open();

            using SqlCommand masterCommand = new("SELECT TOP 50 Timestamp, LEVEL, Message, Exception FROM dbo.Serilog ORDER BY Timestamp DESC;", masterConnection);
            // Keep this query short - it's only for diagnostics and should not delay the import completion.
            masterCommand.CommandTimeout = 5; // seconds

            using SqlDataReader? reader = masterCommand.ExecuteReader();

            System.Text.StringBuilder sb = new();
            int count = 0;
            while (reader.Read())
            {
                ++count;
                // A null Exception column prints as "(null)" rather than an empty field, so blank
                // and missing stay distinct.
                sb.AppendLine($"Time={reader["Timestamp"]}, Level={reader["Level"]}, Message={reader["Message"]}, Exception={(reader["Exception"] == DBNull.Value ? "(null)" : reader["Exception"])}");
            }

            if (count == 0)
                Log.Warning($"No recent Serilog rows found in DB {workingDbName}");
            else
                Log.Warning("Recent Serilog warnings {Count}{NewLine}{Rows}", count, Environment.NewLine, sb.ToString());
        }
        catch (Exception ex)
        {
            // best-effort logging; don't fail the import
            Log.Warning(ex, "Failed to capture SQL Server warnings");
        }
    }

    /// <summary>
    /// Sets the connection command timeout if specified. Use <c>null</c> to keep the provider default.
    /// </summary>
    /// <param name="command">The SQL command to configure.</param>
    /// <param name="timeoutSeconds">Timeout in seconds or <c>null</c>.</param>
    private static void SetTimeout(SqlCommand command, int? timeoutSeconds)
    {
        // A null timeout leaves the provider default in place, unlike the truncate and bulk-copy
        // steps, which apply their own larger defaults.
        if (timeoutSeconds.HasValue)
        {
            command.CommandTimeout = timeoutSeconds.Value;
        }
    }
    
    /// <summary>
    /// Truncates all tables defined in <see cref="ProjectFileHelper.GetProjectFileTableNames"/>,
    /// then deletes the recipient rows.
    /// </summary>
    /// <param name="connection">An open <see cref="SqlConnection"/> to the working database.</param>
    private static void ClearAllTablesByDisablingForeignKeys(SqlConnection connection, SqlTransaction? transaction, Action? incrementProgress, int? timeoutSeconds = null)
    {
        List<string> tableNames = GetProjectFileTableNames();

        // Safety: ensure table names are simple identifiers before interpolating into SQL
        foreach (string table in tableNames)
        {
            // Table names are put straight into SQL text, so anything other than letters, digits
            // and underscores is rejected before any statement runs.
            if (!Regex.IsMatch(table, @"^[A-Za-z0-9_]+$"))
                throw new InvalidOperationException("Unexpected table name: " + table);
        }

        // TRUNCATE existing rows for each table
        foreach (string table in tableNames)
        {
            using SqlCommand truncateCommand = new($@"IF OBJECT_ID('dbo.{table}', 'U') IS NOT NULL TRUNCATE TABLE dbo.{table};", connection, transaction);
            // With no timeout given, each truncate waits up to 2400 s (40 min) for other queries
            // to release the table.
            truncateCommand.CommandTimeout = timeoutSeconds ?? 2400; // wait up to 40 min for any interfering SQL queries on the same table to complete
            truncateCommand.ExecuteNonQuery();
            // Progress advances once per listed table, even when OBJECT_ID finds no such table and
            // nothing is truncated.
            incrementProgress?.Invoke();
        }
        
        // Remove the recipient rows.
        {
            using SqlCommand removeRecipientCommand = new("DELETE FROM dbo.Recipient;", connection, transaction);
            SetTimeout(removeRecipientCommand, timeoutSeconds);
            removeRecipientCommand.ExecuteNonQuery();
        }
    }
    
    /// <summary>
    /// Imports all data from a <see cref="ProjectFile"/> into the working database using bulk copy.
    /// This assumes the tables have been cleared within the open transaction.
    /// </summary>
    /// <param name="project">The populated <see cref="ProjectFile"/> to be imported.</param>
    /// <param name="connection">An open <see cref="SqlConnection"/> to the working database.</param>
    /// <param name="transaction">A <see cref="SqlTransaction"/> to commit after a successful bulk copy operation</param>
    private static void ImportAllProjectFileTables(ProjectFile project, SqlConnection connection, SqlTransaction? transaction, Action incrementProgress, int? timeoutSeconds = null)
    {
        // The column schema is read once and shared by every table's bulk copy instead of being
        // queried per table.
        DataTable columnSchemaTable = BulkCopyHelper.GetAllColumnsSchema(connection); 
        List<string> tableNames = GetProjectFileTableNames();
        foreach (string tableName in tableNames)
        {
            IList? rows = GetRowsByTableName(project, tableName);
            // A null result covers both a table with no matching ProjectFile property and a
            // property that is null or not an IList. The table is skipped, but progress still
            // advances, so the step count matches the clear phase.
            if (rows is null)
            {
                // No rows for this table, but still counts as progress.
                incrementProgress?.Invoke();
                continue;
            }

            // With no timeout given, each bulk copy waits up to 300 s (5 min).
            BulkCopyHelper.CopyToWorkingDatabase(DataTableConverter.ConvertToDataTable(rows, tableName), connection, columnSchemaTable, transaction,
                commandTimeoutSecs: timeoutSeconds ?? 300 // wait up to 5 min for any interfering SQL queries on the same table to complete,
            );
            incrementProgress?.Invoke();
        }
    }

    /// <summary>
    /// Gets the rows from the project file object for a specific table name using reflection.
    /// </summary>
    /// <param name="project">The populated <see cref="ProjectFile"/> to be imported.</param>
    /// <param name="tableName">The table name.</param>
    /// <returns>An <see cref="IList"/> containing the rows to import.</returns>
    private static IList? GetRowsByTableName(ProjectFile project, string tableName)
    {
        // Matches on the TableName attribute of the list's row type, not the property name; if
        // several properties carry the same name, the first one found wins.
        System.Reflection.PropertyInfo? propertyInfo = typeof(ProjectFile)
            .GetProperties()
            .FirstOrDefault(prop => prop.PropertyType.GetGenericArguments().FirstOrDefault()?.GetCustomAttributes(typeof(TableNameAttribute), false)
                .Cast<TableNameAttribute>()
                .FirstOrDefault()?.Name == tableName);
        return propertyInfo?.GetValue(project) as IList;
    }
    
    /// <summary>
    /// Updates the <c>Project</c> table in the working database with the original file path
    /// and the timestamp of when the project file was imported.
    /// A <c>Project</c> row and a <c>Recipient</c> row are created if none exist.
    /// </summary>
    /// <param name="connection">An open <see cref="SqlConnection"/> to the working database.</param>
    /// <param name="sourcePath">The source file path of the imported project file.</param>
    private static void UpdateWorkingDatabaseMetadata(SqlConnection connection, SqlTransaction? transaction, string sourcePath, int? timeoutSeconds = null)
    {
        // Drawing paths that are null are set to the empty string.
        using SqlCommand clearNullDrawingPaths = new(@"UPDATE dbo.Drawing SET Path = N'' WHERE Path IS NULL;", connection, transaction);
        SetTimeout(clearNullDrawingPaths, timeoutSeconds);
        clearNullDrawingPaths.ExecuteNonQuery();

        // If there is no Project record, insert one before updating its source path.
        using SqlCommand countProjects = new("SELECT ISNULL(COUNT(*), 0) FROM dbo.Project;", connection, transaction);
        SetTimeout(countProjects, timeoutSeconds);
        // COUNT(*) returns int, so the unboxing cast is exact; any existing row, even one from the
        // import, blocks the default insert.
        if ((int)countProjects.ExecuteScalar() == 0)
        {
            using SqlCommand createDefaultProject = new("INSERT INTO dbo.Project DEFAULT VALUES;", connection, transaction);
            SetTimeout(createDefaultProject, timeoutSeconds);
            createDefaultProject.ExecuteNonQuery();
        }

        using SqlCommand setPath = new(@"
                UPDATE dbo.Project
                SET Path = @value,
                    CreatedOn = SYSUTCDATETIME()
            ;", connection, transaction);
        SetTimeout(setPath, timeoutSeconds);
        setPath.Parameters.Add("@value", System.Data.SqlDbType.NVarChar, -1).Value = sourcePath;
        setPath.ExecuteNonQuery();
        
        using SqlCommand countRecipients = new("SELECT ISNULL(COUNT(*), 0) FROM dbo.Recipient;", connection, transaction);
        SetTimeout(countRecipients, timeoutSeconds);
        if ((int)countRecipients.ExecuteScalar() == 0)
        {
            using SqlCommand createDefaultRecipient = new(
                @"INSERT dbo.Recipient DEFAULT VALUES;",
                connection, transaction);
            SetTimeout(createDefaultRecipient, timeoutSeconds);
            createDefaultRecipient.ExecuteNonQuery();
        }
    }
    
}
