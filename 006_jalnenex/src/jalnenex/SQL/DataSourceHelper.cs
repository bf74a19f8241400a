using Microsoft.SqlServer.Management.Smo;
using AlriMex.Infrastructure.Database;
using jalnenex.Data;
using jalnenex.MessagePack;
using jalnenex.projectdb;
using jalnenex.workingdb;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MartinCostello.SqlLocalDb;
using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Serilog;

using Microsoft.EntityFrameworkCore;

namespace jalnenex.SQL
{
    public class DataSourceHelper
    {
        #region Startup Cleanup

        /// <summary>
        /// Scans <c>(localdb)\jalnenex_*</c> LocalDB instances whose PID is no longer running.
        /// For each orphan that still holds user data the user is asked whether to recover it
        /// into a timestamped project file; afterwards the instance and its data and log files
        /// are removed, unless recovery was cancelled or failed.
        /// </summary>
        /// <param name="recoveryMode">How to handle orphan instances. Currently always
        /// treated as <see cref="DataRecoveryMode.Prompt"/>.</param>
        public static void CleanupOrphanedDbEngines(DataRecoveryMode recoveryMode = DataRecoveryMode.Prompt)
        {
            // The mode is fixed to Prompt regardless of the value passed in.
            recoveryMode = DataRecoveryMode.Prompt;
            Log.Information("Startup orphan-instance scan.");

            try
            {
                // This takes a single snapshot of running process IDs. A process that starts or
                // exits after this point is judged against the snapshot only.
                var activePids = new HashSet<int>(Process.GetProcesses().Select(p => p.Id));
                var orphanInfo = ScanOrphanedJalnenexInstances(activePids);

                if (!orphanInfo.Any())
                {
                    Log.Debug("No orphaned jalnenex_* LocalDB instances found.");
                    return;
                }

                Log.Information("Found {Count} candidate orphaned jalnenex_* instance(s).", orphanInfo.Count);

                int savedCount = 0;
                int discardedCount = 0;
                int deferredCount = 0;

                foreach (var info in orphanInfo)
                {
                    // Saved is never returned by ProcessOrphanInstance, so savedCount stays zero.
                    // A successful recovery still ends in cleanup and is counted as discarded.
                    // CleanupFailed has no case here and is not counted at all.
                    switch (ProcessOrphanInstance(info, recoveryMode))
                    {
                        case OrphanOutcome.Saved: savedCount++; break;
                        case OrphanOutcome.Discarded: discardedCount++; break;
                        case OrphanOutcome.Deferred: deferredCount++; break;
                    }
                }

                Log.Information(
                    "Startup orphan scan complete: saved={Saved} discarded={Discarded} deferred={Deferred}",
                    savedCount, discardedCount, deferredCount);
            }
            catch (Exception ex)
            {
                // Any failure in the scan is logged and swallowed, so startup continues whatever
                // happens here.
                Log.Error(ex, "CleanupOrphanedDbEngines failed.");
            }
        }

        /// <summary>
        /// Enumerates every <c>(localdb)\jalnenex_*</c> instance and returns an
        /// <see cref="OrphanInstanceInfo"/> record for each one whose PID is no longer running.
        /// Instances whose process is still alive are skipped.
        /// </summary>
        private static List<OrphanInstanceInfo> ScanOrphanedJalnenexInstances(HashSet<int> activePids)
        {
            var result = new List<OrphanInstanceInfo>();
            try
            {
                using SqlLocalDbApi api = new SqlLocalDbApi();
                // Only instances whose names start with "jalnenex_" are considered; any other
                // LocalDB instance on the machine is left untouched.
                var jalnenexInstances = api.GetInstances()
                    .Where(i => i.Name.StartsWith("jalnenex_"))
                    .Select(i => i.Name)
                    .ToList();

                // Name rule: exactly one underscore, then a whole decimal PID. "jalnenex_123456"
                // gives PID 123456; "jalnenex_12_3" or "jalnenex_abc" is skipped with a warning.
                foreach (var instanceName in jalnenexInstances)
                {
                    // "jalnenex_123456" → 123456.
                    string[] parts = instanceName.Split('_');
                    if (parts.Length != 2)
                    {
                        Log.Warning("Skipping LocalDB instance '{Name}': not in jalnenex_{{pid}} form.", instanceName);
                        continue;
                    }

                    if (!int.TryParse(parts[1], out int pid))
                    {
                        Log.Warning("Skipping LocalDB instance '{Name}': PID part is not a number.", instanceName);
                        continue;
                    }

                    // An instance is treated as orphaned only when its PID is absent from the
                    // snapshot of running processes taken before the scan. If a PID has since been
                    // reused by an unrelated process, the instance is skipped as live.
                    if (activePids.Contains(pid))
                    {
                        Log.Debug("Skipping live jalnenex_{PID} (PID {Pid} still running).", instanceName, pid);
                        continue;
                    }

                    // The data and log file names are derived from the same PID. PID 123456 gives
                    // "lannoVio_123456.mdf" and "lannoVio_123456_log.ldf".
                    string dataFileName = $"lannoVio_{pid}.mdf";
                    string logFileName = $"lannoVio_{pid}_log.ldf";

                    // When the instance cannot be reached, or returns no path, the data file is
                    // assumed to be in the working project data folder.
                    string orphanedDataPath = ResolveOrphanPathViaServerPropertyQuery(instanceName, dataFileName)
                        ?? Path.Combine(AlriMex.Infrastructure.Database.PathHelper.WorkingProjectDataFolder, dataFileName);

                    var info = new OrphanInstanceInfo
                    {
                        Name = instanceName,
                        ProcessId = pid,
                        DataFileName = dataFileName,
                        OrphanedDataPath = orphanedDataPath,
                        LogFileName = logFileName
                    };
                    result.Add(info);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Scanning LocalDB instances for orphans failed.");
            }
            return result;
        }

        /// <summary>
        /// Connects to the orphan LocalDB instance and asks it for the path of
        /// <paramref name="dataFileName"/>. Returns <c>null</c> when the query fails or
        /// returns nothing.
        /// </summary>
        private static string ResolveOrphanPathViaServerPropertyQuery(string instanceName, string dataFileName)
        {
            try
            {
                string connStr = $@"Data Source=(LocalDB)\{instanceName};Connect Timeout=10";
                using var conn = new SqlConnection(connStr);
                conn.Open();

                // The query returns the physical path of the database file whose name matches
                // the @fileName parameter, as registered with the instance.
                using var cmd = new SqlCommand("SELECT TOP 1 physical_name FROM sys.master_files WHERE RIGHT(physical_name, LEN(@fileName) + 1) = '\\' + @fileName", conn);
                cmd.Parameters.AddWithValue("@fileName", dataFileName);
                cmd.CommandTimeout = 5;
                string path = cmd.ExecuteScalar() as string;
                if (!string.IsNullOrEmpty(path))
                {
                    Log.Debug("Existing data path for {File}: {Path}", dataFileName, path);
                    return path;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Data path query for {File} failed on {Instance}; using fallback", dataFileName, instanceName);
            }

            return null;
        }

        /// <summary>
        /// Processes a single orphan instance: optionally recovers its data, detaches it and,
        /// unless recovery was cancelled or failed, deletes the LocalDB instance and its files.
        /// Returns an <see cref="OrphanOutcome"/> so the caller can log a meaningful count.
        /// </summary>
        private static OrphanOutcome ProcessOrphanInstance(OrphanInstanceInfo info, DataRecoveryMode recoveryMode)
        {
            Log.Debug("Evaluating orphan instance {Instance} (PID {Pid})",
                info.Name, info.ProcessId);

            // Cleanup is the default. Only a cancelled prompt or a failed recovery save clears
            // this flag, so an exception in the salvage branch still leads to deletion.
            bool doCleanup = true;
            string attachFile = null;

            #region Salvage branch

            try
            {
                (string attachedPath, bool hasActivity) = AttemptAttachAndValidateData(info.OrphanedDataPath);
                attachFile = attachedPath;

                if (hasActivity)
                {
                    // The recovery target comes from the first item of the tuple, which holds
                    // LastCatalogOpened. If activity was detected only through circuits, that
                    // value is empty, and the fallback file in MyDocuments is used instead.
                    string recoveryDir = !string.IsNullOrEmpty(attachFile)
                        ? attachFile
                        : System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                            "lannoVio_recovered.fcd");

                    Log.Information(
                        "Orphan instance has activity; resolved attach file: {Attach}",
                        attachFile ?? "(none)");

                    MessageBoxResult answer;
                    // Any mode other than Prompt is decided without user interaction. Since the
                    // public method forces Prompt, this else branch is not reached from it.
                    if (recoveryMode == DataRecoveryMode.Prompt)
                    {
                        answer = ShowRecoveryPrompt(recoveryDir, info);
                    }
                    else
                    {
                        answer = DataRecoveryPromptSetting.AnswersYes(recoveryMode)
                            ? MessageBoxResult.Yes
                            : MessageBoxResult.No;
                        Log.Information(
                            "Recovery question answered ({Mode}) for orphan {Instance}: Path={Path} Attach={Attach}",
                            DataRecoveryPromptSetting.Name(recoveryMode),
                            info.Name, info.OrphanedDataPath, attachFile ?? "(none)");
                    }

                    if (answer == MessageBoxResult.Yes)
                    {
                        if (SaveRecoveredProject(info, recoveryDir))
                        {
                            Log.Information("Recovered data saved for orphan instance {Instance}.", info.Name);
                        }
                        else
                        {
                            Log.Warning("Recovery save failed for {Instance}.", info.Name);
                            doCleanup = false;
                        }
                    }
                    else if (answer == MessageBoxResult.No)
                    {
                        Log.Information("User rejected data recovery for orphan instance {Instance}.", info.Name);
                    }
                    else
                    {
                        // Cancel leaves the orphan untouched so the next launch can ask again.
                        Log.Information(
                            "User cancelled — deferring cleanup for orphan instance {Instance}.",
                            info.Name);
                        // Any result other than Yes or No, such as Cancel or closing the dialog,
                        // defers cleanup.
                        doCleanup = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Recovery prompt handling failed for {Path}; proceeding straight to cleanup.", info.OrphanedDataPath);
            }

            #endregion

            #region Delete orphaned LocalDB instance and working database files

            try
            {
                // The detach runs even when cleanup is deferred, so the database is released from
                // the server on every path. Failures here never stop the deletion step.
                DetachDatabasesAttachedToComputer(info.OrphanedDataPath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Detach sweep for {File} failed; continuing with instance cleanup.", info.OrphanedDataPath);
            }

            // The instance is deleted only when doCleanup is still true. Otherwise the orphan
            // stays, and the next start can find and offer it again.
            if (doCleanup)
            {
                return DeleteOrphanedInstance(info)
                    ? OrphanOutcome.Discarded
                    : OrphanOutcome.CleanupFailed;
            }

            return OrphanOutcome.Deferred;

            #endregion
        }

        /// <summary>
        /// Checks whether the <c>VersionTable</c> in <paramref name="filePath"/> has any content
        /// (<c>LastCatalogOpened</c> != null) or any circuits exist, indicating the project has been used.
        /// </summary>
        private static (string AttachFilePath, bool HasActivity) AttemptAttachAndValidateData(string filePath)
        {
            if (!File.Exists(filePath))
                return (null, false);

            try
            {
                using WorkingDbModel workingModel = new WorkingDbModel(
                    jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptionsForAttach(filePath));

                workingModel.SetContextTimeout(TimeoutType.UI);
                workingModel.VersionTables.Load();

                // Only the first VersionTable row is read. A null row or an empty
                // LastCatalogOpened counts as no activity at this stage.
                string lastCatalogOpened = workingModel.VersionTables.Local.FirstOrDefault()?.LastCatalogOpened;
                bool hasActivity = !string.IsNullOrEmpty(lastCatalogOpened);

                // Secondary check: any Circuit or CircuitDevice records also indicate real user data.
                if (!hasActivity)
                {
                    // This circuit check runs only when LastCatalogOpened is empty, which avoids
                    // two extra queries for projects already known to be in use.
                    hasActivity = workingModel.Circuits.Any() || workingModel.CircuitDevices.Any();
                }

                return (lastCatalogOpened, hasActivity);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not attach {FilePath} to validate data.", filePath);
                return (null, false);
            }
        }

        #region Salvage Helpers

        /// <summary>
        /// Builds the timestamped target path for a recovered project next to
        /// <paramref name="databaseLocation"/>.
        /// </summary>
        private static string BuildTimestampedDatabaseBackupPath(string databaseLocation)
        {
            // A path with no directory part gives an empty directory, so the backup file name is
            // combined with an empty folder.
            string directory = Path.GetDirectoryName(databaseLocation);
            if (directory == null)
                directory = string.Empty;

            string baseName = Path.GetFileNameWithoutExtension(databaseLocation) ?? "database";
            // Suffixes from the first matching marker to the end of the name are removed, ignoring
            // case. For example, "Plant_ML_E12" becomes "Plant". Each pattern is applied once, in
            // this order.
            baseName = Regex.Replace(baseName, @"_børk-.*$", string.Empty, RegexOptions.IgnoreCase);
            baseName = Regex.Replace(baseName, @"_mrmagoo-.*$", string.Empty, RegexOptions.IgnoreCase);
            baseName = Regex.Replace(baseName, @"_ML_E\d+$", string.Empty, RegexOptions.IgnoreCase);

            // The timestamp uses local time to the minute, so "Plant.fcd" saved at 14:05 becomes
            // "Plant_recovered_<yy.MM.dd>-14.05.fcd". Two recoveries of the same base name within
            // one minute produce the same path.
            string timestamp = DateTime.Now.ToString("yy.MM.dd-HH.mm");
            return Path.Combine(directory, $"{baseName}_recovered_{timestamp}.fcd");
        }

        /// <summary>
        /// Asks the user whether the orphan's data should be recovered.
        /// Yes recovers, No discards, Cancel leaves the orphan for the next start.
        /// </summary>
        private static MessageBoxResult ShowRecoveryPrompt(string recoveryPath, OrphanInstanceInfo info)
        {
            string fileName = Path.GetFileName(recoveryPath);
            // The path shown to the user is computed separately from the one used by
            // SaveRecoveredProject. If the minute changes between the prompt and the save, the
            // file name on disk can differ from the one displayed.
            string backupPath = BuildTimestampedDatabaseBackupPath(recoveryPath);
            string message =
                $"A previous session ended unexpectedly and left unsaved data for '{fileName}'.\n\n"
                + $"Recover it to:\n{backupPath}\n\n";

            // Yes is the default button, so pressing Enter chooses recovery. ServiceNotification
            // shows the box even when the application has no window yet at startup.
            return MessageBox.Show(
                message + "Yes = recover, No = discard, Cancel = ask again at next start.",
                "Recover project data",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes,
                MessageBoxOptions.ServiceNotification);
        }

        /// <summary>
        /// Saves the orphan's project data into a timestamped file derived from
        /// <paramref name="recoveryPath"/>.
        /// </summary>
        private static bool SaveRecoveredProject(OrphanInstanceInfo info, string recoveryPath)
        {
            try
            {
                string backupPath = BuildTimestampedDatabaseBackupPath(recoveryPath);
                // Failure is either a null result or isSaved being false. Both return false, which
                // causes the caller to keep the orphan.
                if (MsgPackFileHandler.SaveActiveProject(backupPath, info.DataFileName, 30, out bool isSaved, out _) == null || !isSaved)
                {
                    Log.Error("Recovery snapshot failed for destination {Path}", backupPath);
                    return false;
                }

                Log.Information("Recovered data saved to {Recovery}.", backupPath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Recovery failed.");
                return false;
            }
        }

        /// <summary>
        /// Stops and deletes the orphaned LocalDB instance, then removes its data and log files.
        /// </summary>
        private static bool DeleteOrphanedInstance(OrphanInstanceInfo info)
        {
            bool success = true;

            try
            {
                using (SqlLocalDbApi api = new SqlLocalDbApi())
                {
                    // Stop the instance first (safety)
                    try
                    {
                        // The process is killed with a 10-second wait so that the files are
                        // released before deletion. A failed stop is only logged, and the deletion
                        // is still attempted.
                        api.StopInstance(
                            info.Name,
                            StopInstanceOptions.KillProcess,
                            TimeSpan.FromSeconds(10));

                        Log.Debug("LocalDB instance {Instance} stopped.", info.Name);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Failed to stop LocalDB instance {Instance}; continuing to delete.", info.Name);
                    }

                    try
                    {
                        // Only a failed instance deletion marks the outcome as failed. Failed file
                        // deletions are logged inside DeleteFileWithRetry but still return
                        // success.
                        api.DeleteInstance(info.Name, true);
                        Log.Debug("LocalDB instance {Instance} deleted.", info.Name);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Failed to delete LocalDB instance {Instance}.", info.Name);
                        success = false;
                    }
                }

                string dataFilePath = info.OrphanedDataPath;
                // The log file is assumed to sit in the same folder as the data file. For a root
                // path, where there is no parent directory, the working project data folder is
                // used.
                string logFilePath = Path.Combine(
                    Path.GetDirectoryName(dataFilePath) ?? AlriMex.Infrastructure.Database.PathHelper.WorkingProjectDataFolder,
                    info.LogFileName);
                DeleteFileWithRetry(dataFilePath, 3, 500);
                DeleteFileWithRetry(logFilePath, 3, 500);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "DeleteOrphanedInstance failed for {Instance}.", info.Name);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Deletes <paramref name="filePath"/> with bounded retry to handle file-lock races
        /// right after the instance was stopped.
        /// </summary>
        private static void DeleteFileWithRetry(string filePath, int maxRetries, int retryDelayMs)
        {
            if (!File.Exists(filePath))
                return;

            // Only IOException is retried, and never on the last attempt. The wait grows linearly:
            // with 3 tries and 500 ms, the delays are 500 ms and then 1000 ms. Any other
            // exception, or the final IOException, is logged once and ends the loop.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    File.Delete(filePath);
                    Log.Debug("Orphaned data file deleted: {FilePath}", filePath);
                }
                catch (IOException) when (attempt < maxRetries)
                {
                    Log.Debug("File lock on {FilePath} (attempt {Attempt}/{Max}); retrying.",
                        filePath, attempt, maxRetries);
                    Thread.Sleep(retryDelayMs * attempt);
                    continue;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to delete orphaned data file {FilePath}.", filePath);
                }

                // This is reached after a successful delete or a non-retried failure, and it ends
                // the retries.
                break;
            }
        }

        #endregion

        #endregion

        #region helper classes

        /// <summary>
        /// Captures the state of a single <c>(localdb)\jalnenex_{pid}</c> instance discovered during the
        /// startup orphan scan.
        /// </summary>
        private sealed class OrphanInstanceInfo
        {
            /// <summary>SQL Server LocalDB instance name, e.g. <c>"jalnenex_123456"</c>.</summary>
            public string Name { get; set; }

            /// <summary>Owning process ID (<c>jalnenex_{PID}</c> naming convention).</summary>
            public int ProcessId { get; set; }

            /// <summary>File name of the instance's data file.</summary>
            public string DataFileName { get; set; }

            /// <summary>Resolved full path of the instance's data file.</summary>
            public string OrphanedDataPath { get; set; }

            /// <summary>File name of the instance's log file.</summary>
            public string LogFileName { get; set; }
        }

        /// <summary>
        /// Callers count Saved, Discarded and Deferred. CleanupFailed is returned when deletion of
        /// the instance fails.
        /// </summary>
        private enum OrphanOutcome
        {
            /// <summary>Recovered data was saved.</summary>
            Saved,

            /// <summary>Instance and files were removed.</summary>
            Discarded,

            /// <summary>Instance and files were left in place (cancelled or recovery failed).</summary>
            Deferred,

            /// <summary>Removal of the instance did not complete.</summary>
            CleanupFailed
        }
        #endregion

        /// <summary>
        /// Creates a SqlClient-based SQL Server connection string
        /// with the given initial catalog.
        /// </summary>
        /// <returns>SqlClient made formatted sql connection string</returns>
        public static string CreateSqlClientConnectionStringInitialCatalog(string dbName)
        {
            // Encryption is off and integrated Windows authentication is used. Whether user
            // instances are enabled comes from PathHelper, so it must match the same setting
            // GetServerInstanceName reads.
            return new SqlConnectionStringBuilder
            {
                DataSource = AlriMex.Infrastructure.Database.PathHelper.LocalServerName,
                IntegratedSecurity = true,
                MultipleActiveResultSets = true,
                Encrypt = false,
                Pooling = true,
                ConnectTimeout = 30,
                UserInstance = AlriMex.Infrastructure.Database.PathHelper.UseUserInstances,
                InitialCatalog = dbName
            }.ConnectionString;
        }

        /// <summary>
        /// Returns the SQL Server instance name to connect to: the configured local server name,
        /// or, when user instances are in use, the value looked up in the master database for
        /// the current user.
        /// </summary>
        public static string GetServerInstanceName()
        {
            string serverInstance = null;

            try
            {
                serverInstance = AlriMex.Infrastructure.Database.PathHelper.LocalServerName;

                if (AlriMex.Infrastructure.Database.PathHelper.UseUserInstances)
                {
                    // Single quotes are doubled because the domain and user names are concatenated
                    // into the SQL text.
                    string domainName = Environment.UserDomainName.Replace("'", "''");
                    string userName = Environment.UserName.Replace("'", "''");
                    Server server = new Server(AlriMex.Infrastructure.Database.PathHelper.LocalServerName);
                    DataSet result = server.Databases["master"].ExecuteWithResults(
                        "SELECT TOP 1 program_name FROM sysprocesses " +
                        @"WHERE hostname = '" + domainName +
                        @"' AND program_name LIKE 'Microsoft SQL Server Management Studio%' " +
                        @"AND loginame = '" + userName + @"'");

                    if (result.Tables.Count > 0)
                    {
                        DataTable table = result.Tables[0];
                        if (table.Columns.Count > 0 && table.Rows.Count > 0)
                        {
                            // This overwrites the configured name only when a matching row exists.
                            // The value taken is the program_name column of that row.
                            serverInstance = table.Rows[0][0].ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return serverInstance;
        }

        /// <summary>
        /// Detaches any SQL Server database named after <paramref name="filePath"/> or its file name
        /// to release file locks held by orphaned SQL Server instances.
        /// </summary>
        /// <param name="filePath">Full filesystem path of the database file to detach.</param>
        internal static void DetachDatabasesAttachedToComputer(string filePath)
        {
            try
            {
                Server server = new Server(GetServerInstanceName());

                // Matching is tried both by the full path and by the bare file name. Sessions are
                // killed before each detach, because a database in use cannot be detached.
                if (server.Databases.Contains(filePath))
                {
                    server.KillAllProcesses(filePath);
                    server.DetachDatabase(filePath, false);
                }

                string fileName = Path.GetFileName(filePath);
                if (server.Databases.Contains(fileName))
                {
                    server.KillAllProcesses(fileName);
                    server.DetachDatabase(fileName, false);
                }
            }
            catch (Exception)
            {
            }
        }

        public class EntityKey
        {
            public Guid DrawingGuid { get; set; }
            public string EntityHandle { get; set; }
        }
    }

    /// <summary>
    /// Ordered list of entity table names to process during migration.
    /// <c>VersionTable</c> comes last.
    /// </summary>
    public class TableMigrationList : List<string>
    {
        public TableMigrationList()
        {
            // The order of this list is the processing order during migration. VersionTable is
            // added last, so it is processed after all the other tables.
            Add("ProjectTable");
            Add("FrameTable");
            Add("PhaseTable");
            Add("BuildingTable");
            Add("LevelSystemTable");
            Add("ConnectionDirectionEnumTable");
            Add("LabelTable");
            Add("LineDataTable");
            Add("SupportServiceTable");
            Add("TerminalStripTable");
            Add("RoomRiserLinkTable");
            Add("SupportRiserLinkTable");
            Add("CableTypeEnumTable");
            Add("CableTable");
            Add("BreakOutTable");
            Add("AutoCircuitRunTable");
            Add("BudgetMaterialTable");
            Add("BudgetBloodTotalsTable");
            Add("BudgetLabourTotalsTable");
            Add("RoomTable");
            Add("DeviceTable");
            Add("DeviceTagTable");
            Add("RoomCountTable");
            Add("TypicalCircuitTable");
            Add("ViewportTable");
            Add("DefaultLayerTable");
            Add("ProhibitedLayerTable");
            Add("RecommendedLayerTable");
            Add("RiserTable");
            Add("RoomConnectionTable");
            Add("CircuitPointerTable");
            Add("CircuitMergeModificationTable");
            Add("CircuitMergeModifierTable");
            Add("CircuitDeviceTable");
            Add("CircuitTable");
            Add("DeviceConnectionTable");
            Add("PanelTable");
            Add("PanelScheduleTable");
            Add("DistributionBoardTable");
            Add("DistributionCircuitTable");
            Add("RiserPanel2DistributionBoardLinkTable");
            Add("DistributionCircuitMergeModificationTable");
            Add("VersionTable");
        }
    }

}
