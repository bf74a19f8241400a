using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using AlriMex.Bridge.Schema;
using jalnenex.MessagePack.Data;
using Microsoft.Data.SqlClient;
using MessagePack;

namespace AlriMex.Bridge.Project;

/// <summary>
/// The project an assistant is working on, holding one of three sources behind the same
/// reader. See docs/BRIDGE.md section 3.
/// </summary>
public sealed class ProjectSession : IDisposable
{
    /// <summary>
    /// The instance scratch files are loaded into.
    /// </summary>
    public const string ScratchInstance = "firecad_mcp";

    private string? _scratchDb;

    private readonly string _sessionTag = ScratchDatabase.NewSessionTag();
    private readonly object _scratchLock = new();
    private readonly List<string> _undropped = new();

    /// <summary>
    /// Drops a scratch database by name; true when it is gone.
    /// </summary>
    internal Func<string, bool> DropDatabase { get; set; } = TryDrop;

    public SourceMode Mode { get; private set; } = SourceMode.None;

    /// <summary>
    /// A SqlClient connection string for whatever is open.
    /// </summary>
    public string? ConnectionString { get; private set; }
    public string? InstanceName { get; private set; }
    public string? DatabaseName { get; private set; }
    public int? FireCadPid { get; private set; }
    public string? AtpxPath { get; private set; }
    public DateTime? OpenedAt { get; private set; }

    /// <summary>
    /// Set when the bridge is running inside FireCAD itself - its connection string. In-process
    /// the bridge reads LIVE through FireCAD's own connection. Null in the standalone bridge.
    /// </summary>
    public string? HostConnectionString { get; private set; }

    /// <summary>
    /// Remembers a scratch database this session created, so it is dropped with the session.
    /// </summary>
    internal void TrackScratch(string db)
    {
        // Only one scratch name is held; a previous one is replaced without being dropped.
        lock (_scratchLock) _scratchDb = db;
    }

    /// <summary>
    /// Scratch databases whose drop failed, kept for the next attempt.
    /// </summary>
    internal IReadOnlyList<string> UndroppedScratch
    {
        get { lock (_scratchLock) return _undropped.ToArray(); }
    }

    /// <summary>
    /// The LocalDB instance holding the device database. FireCAD connects to projects as
    /// (localdb)\jalnenex13_{pid}. Override with FIRECAD_DEVICE_DATABASE_INSTANCE.
    /// </summary>
    public static string DeviceDatabaseInstance =>
        Environment.GetEnvironmentVariable("FIRECAD_DEVICE_DATABASE_INSTANCE")
            is { Length: > 0 } configured ? configured : "firecad";

    /// <summary>
    /// The device database named by FIRECAD_DEVICE_DATABASE_NAME, or null when it is not set.
    /// </summary>
    public static string? DeviceDatabaseName
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable("FIRECAD_DEVICE_DATABASE_NAME");
            return configured is { Length: > 0 } ? configured : null;
        }
    }

    /// <summary>
    /// Before every bridge write a copy of the rows it is about to change is saved here. Kept
    /// across sessions, outside the scratch directory, so a mistake can always be undone.
    /// </summary>
    public static string BackupRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "FireCAD MCP", "backups");

    /// <summary>
    /// True when a project or an .atpx is open - i.e. there are drawings to work on.
    /// </summary>
    public bool HasDrawings => Mode is SourceMode.Live or SourceMode.File;

    /// <summary>
    /// Both are needed: Mode may be set while ConnectionString was cleared by a failed reload.
    /// </summary>
    public bool IsOpen => Mode != SourceMode.None && ConnectionString is not null;

    /// <summary>
    /// The answer to give when a drawing operation is asked of a device database.
    /// </summary>
    public string? ProjectOnly()
    {
        // Null means the caller may go ahead.
        if (HasDrawings) return null;
        return $"That works on placed devices, and this is a device database ((localdb)\\{InstanceName}.{DatabaseName}) - " +
               $"a catalog, with no drawings and nothing placed. Open a project first (firecad_project_open with no argument for the one " +
               $"FireCAD has open, or the path of an .atpx). What does work here: querying and validating the catalog, and adding or " +
               $"creating parts in it.";
    }

    /// <summary>
    /// Opens a connection to whatever is open. The caller owns the connection.
    /// </summary>
    public SqlConnection Open()
    {
        // Each call opens a new connection; the caller disposes it.
        if (!IsOpen) throw new InvalidOperationException(
            "No project is open. Call firecad_project_open first (no argument for the project FireCAD has open, or the path to an .atpx).");
        var cn = new SqlConnection(ConnectionString);
        cn.Open();
        return cn;
    }

    /// <summary>
    /// One FireCAD process holding a project database under LocalDB.
    /// </summary>
    /// <param name="Running">SqlLocalDB.exe reports the instance as running.</param>
    public sealed record LiveInstance(string Name, int Pid, bool Running, string? ProcessName,
        string DatabaseFile, string? WindowTitle = null);

    /// <summary>
    /// Lists the jalnenex13_{pid} LocalDB instances FireCAD creates, one per process, with the
    /// process and its project database file.
    /// </summary>
    public static List<LiveInstance> DiscoverLive()
    {
        var found = new List<LiveInstance>();
        string? localDb = FindSqlLocalDb();
        if (localDb is null) return found;

        var names = Run(localDb, "info").Split('\n')
            .Select(s => s.Trim())
            .Where(s => s.StartsWith("jalnenex13_", StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (string name in names)
        {
            // Names with a non-numeric suffix after jalnenex13_ are skipped.
            if (!int.TryParse(name.Substring("jalnenex13_".Length), out int pid)) continue;
            string info = Run(localDb, $"info \"{name}\"");
            // Running only when a State: line itself says Running; any other output, including
            // errors, reads as not running.
            bool running = info.Contains("State:") &&
                           info.Split('\n').Any(l => l.Trim().StartsWith("State:") && l.Contains("Running"));
            string? processName = null;
            string? windowTitle = null;
            using (Process? process = ProcessProbe.TryGet(pid))
            {
                if (process != null)
                {
                    try
                    {
                        processName = process.ProcessName;
                        windowTitle = process.MainWindowTitle;
                    }
                    catch { /* the process went away meanwhile */ }
                }
            }
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxtaTo", "Data");
            // The database file path is derived from the pid alone, not read from the instance.
            found.Add(new LiveInstance(name, pid, running, processName, Path.Combine(dataDir, $"ProjectData_{pid}.mdf"), windowTitle));
        }
        return found;
    }

    /// <summary>
    /// For one discovered project: its project id and name, the file it was loaded from, and
    /// whether it has any drawings. All empty when the instance does not answer.
    /// </summary>
    public static (Guid? projectId, string? name, string? filePath, bool haveInfo) LiveProjectInfo(LiveInstance inst)
    {
        try
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = @"(localdb)\" + inst.Name,
                InitialCatalog = $"ProjectData_{inst.Pid}.mdf",
                IntegratedSecurity = true,
                TrustServerCertificate = true,
                ConnectTimeout = 10,
            };
            using var cn = new SqlConnection(csb.ConnectionString);
            cn.Open();
            Guid? projectId = null;
            string? name = null;
            string? filePath;
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "select top 1 ProjectId, ProjectName from ProjectInfo";
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    projectId = r.IsDBNull(0) ? null : r.GetGuid(0);
                    name = r.IsDBNull(1) ? null : r.GetString(1);
                }
            }
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "select top 1 LastCatalogOpened from Version";
                filePath = cmd.ExecuteScalar() as string;
            }
            bool haveInfo = false;
            if (projectId.HasValue)
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "select count(*) from Drawings where isnull(IsRemoved,0)=0";
                // haveInfo is only true when ProjectInfo held a project id and at least one
                // drawing is not marked removed; a null IsRemoved counts as not removed.
                haveInfo = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
            }
            // A blank LastCatalogOpened is reported as no path, so SamePath never matches it.
            return (projectId, name, string.IsNullOrWhiteSpace(filePath) ? null : filePath, haveInfo);
        }
        catch (SqlException)
        {
            // Only SqlException is turned into the empty result; other exceptions reach the
            // caller.
            return (null, null, null, false);
        }
    }

    private static bool SamePath(string? a, string? b)
    {
        // Blank paths never match, so two unknown paths are not taken for the same file.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        // A path GetFullPath rejects counts as no match rather than an error.
        try { return string.Equals(Path.GetFullPath(a.Trim()), Path.GetFullPath(b.Trim()), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Attaches to a project that FireCAD has open itself, instead of copying its .mdf.
    ///
    /// Inside FireCAD only this window's own project can be attached, through the host's
    /// connection string. Writes through this connection land in the user's own project rather
    /// than a scratch copy and persist once the user saves in FireCAD - so don't write while
    /// FireCAD has unsaved changes unless that is what's asked.
    /// </summary>
    public string OpenLive(LiveInstance inst)
    {
        if (HostConnectionString is { } hosted)
        {
            // In-process, only this process's own instance can be attached, and then through the
            // host's own connection string, not a built one.
            if (inst.Pid == Environment.ProcessId) return OpenConnectionString(hosted);
            throw new InvalidOperationException(
                $"That project is open in another FireCAD window (process {inst.Pid}). Inside FireCAD the assistant works on " +
                $"the project this window has open; to work on that one, use the assistant in that window.");
        }

        // The `ProjectData_{pid}.mdf` name names the process's project database.
        string db = $"ProjectData_{inst.Pid}.mdf";
        var csb = new SqlConnectionStringBuilder
        {
            DataSource = @"(localdb)\" + inst.Name,
            InitialCatalog = db,
            IntegratedSecurity = true,
            TrustServerCertificate = true,
            ConnectTimeout = 20,
            ApplicationName = "FireCAD MCP Bridge",
        };
        string conn = csb.ConnectionString;

        // Opening once up front makes an unreachable instance throw before the session drops its
        // scratch or changes mode.
        using (var cn = new SqlConnection(conn)) cn.Open();

        DropScratch();
        Mode = SourceMode.Live;
        ConnectionString = conn;
        InstanceName = inst.Name;
        DatabaseName = db;
        FireCadPid = inst.Pid;
        AtpxPath = null;
        OpenedAt = DateTime.Now;
        return $@"Connected to the LIVE FireCAD project: instance (localdb)\{inst.Name}, database {db}, FireCAD process {inst.Pid} ({inst.ProcessName ?? "process not found"}).";
    }

    /// <summary>
    /// In-process: attach to FireCAD's OWN SQL connection (its connection string, no file copy).
    /// The session keeps it as the host connection. Writes are ordinary UPDATEs on the user's
    /// live project.
    /// </summary>
    public string OpenConnectionString(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("A connection string is required.", nameof(connectionString));
        var csb = new SqlConnectionStringBuilder(connectionString);
        // Name the connection when the host left ADO.NET's default.
        if (string.IsNullOrEmpty(csb.ApplicationName) || csb.ApplicationName == ".Net SqlClient Data Provider")
            csb.ApplicationName = "FireCAD Assistant";
        string conn = csb.ConnectionString;
        // Checked before DropScratch so a bad connection string leaves the current session as it
        // was.
        using (var cn = new SqlConnection(conn)) cn.Open();

        DropScratch();
        string? instance = csb.DataSource.StartsWith(@"(localdb)\", StringComparison.OrdinalIgnoreCase)
            ? csb.DataSource.Substring(@"(localdb)\".Length) : csb.DataSource;
        Mode = SourceMode.Live;
        ConnectionString = conn;
        InstanceName = instance;
        DatabaseName = csb.InitialCatalog;
        FireCadPid = Environment.ProcessId;
        AtpxPath = null;
        OpenedAt = DateTime.Now;
        // Setting this keeps later OpenLive calls in-process and makes AfterWriteAdvice record
        // writes and raise WriteRecorded.
        HostConnectionString = connectionString; // the session stays in-process
        return $"Attached to the LIVE FireCAD project in-process: {csb.DataSource}, database {csb.InitialCatalog}.";
    }

    /// <summary>
    /// Opens an .atpx into a scratch database. The original file is never written.
    ///
    /// If FireCAD already has this project open, the bridge attaches to the LIVE project instead
    /// (<see cref="OpenLive"/>): writes to a scratch copy of an open project would be overwritten
    /// by FireCAD's own Save.
    /// </summary>
    public string OpenFile(string atpxPath)
    {
        if (!File.Exists(atpxPath)) throw new FileNotFoundException("No such .atpx", atpxPath);
        var bytes = File.ReadAllBytes(atpxPath);
        ProjectFile pf = MessagePackSerializer.Deserialize<ProjectFile>(bytes);
        // fid is null when the file has no ProjectInfo rows; Guid.Empty is treated as no id below.
        Guid? fid = pf.ProjectInfo?.FirstOrDefault()?.ProjectId;

        // Every running instance whose project has drawings, with its project id and the file
        // it was loaded from - matched by path first, then by project id.
        var running = DiscoverLive().Where(l => l.Running && l.ProcessName != null)
            .Select(l => (Inst: l, Info: LiveProjectInfo(l)))
            .Where(x => x.Info.haveInfo)
            .ToList();
        var byPath = running.Where(x => SamePath(x.Info.filePath, atpxPath)).ToList();
        var byId = fid is { } f && f != Guid.Empty
            ? running.Where(x => x.Info.projectId == f).ToList()
            : new List<(LiveInstance Inst, (Guid? projectId, string? name, string? filePath, bool haveInfo) Info)>();

        // One path match wins outright. The project id is used only when no path matched and
        // exactly one instance carries that id; any other combination leaves live as default,
        // whose Inst is null.
        var live = byPath.Count == 1 ? byPath[0]
            : byPath.Count == 0 && byId.Count == 1 ? byId[0]
            : default;
        if (live.Inst != null)
            return $"That file is OPEN in FireCAD right now ('{live.Info.name}', process {live.Inst.Pid}, loaded from {live.Info.filePath}), " +
                   $"so the bridge attached to the LIVE project instead of the file: edits land in FireCAD's working database and persist " +
                   $"when the user saves in FireCAD. {OpenLive(live.Inst)}";
        // Several windows share the project id but none loaded this path: picking one would be a
        // guess, and a scratch copy would be lost on their next Save, so the open is refused.
        if (byPath.Count == 0 && byId.Count > 1)
            throw new InvalidOperationException(
                $"This project is open in {byId.Count} FireCAD windows ({string.Join("; ", byId.Select(x => $"process {x.Inst.Pid} loaded {x.Info.filePath ?? "(path unknown)"}"))}) " +
                $"but none of them loaded this exact file. Pass the path of the file one of those windows has open (or call firecad_project_open " +
                $"with instance = its process id) to work live; a file copy of an open project would be overwritten by FireCAD's next Save.");
        return OpenScratch(atpxPath, pf, bytes.Length);
    }

    internal string OpenScratch(string atpxPath, ProjectFile pf, long fileBytes)
    {
        string localDb = FindSqlLocalDb()
            ?? throw new InvalidOperationException("SqlLocalDB.exe not found. SQL Server LocalDB (installed with FireCAD) is required to open an .atpx here.");

        string instanceInfo = Run(localDb, $"info \"{ScratchInstance}\"");
        // Any output mentioning an error is treated as a missing instance, so create is attempted;
        // start is run either way.
        if (instanceInfo.Contains("doesn't exist", StringComparison.OrdinalIgnoreCase) ||
            instanceInfo.Contains("does not exist", StringComparison.OrdinalIgnoreCase) ||
            instanceInfo.Contains("Error", StringComparison.OrdinalIgnoreCase))
            Run(localDb, $"create \"{ScratchInstance}\"");
        Run(localDb, $"start \"{ScratchInstance}\"");

        string dbName = ScratchDatabase.Name(atpxPath, Environment.ProcessId, _sessionTag);
        string dir = ScratchDirectory;
        Directory.CreateDirectory(dir);
        string mdf = Path.Combine(dir, dbName + ".mdf");
        string ldf = Path.Combine(dir, dbName + "_log.ldf");

        string masterConn = MasterConnectionString();

        // Leftover scratch databases of earlier runs are dropped before anything else is done
        // on the instance.
        DropLeftovers(masterConn);

        string? priorDb;
        bool reopened = false;
        lock (_scratchLock)
        {
            priorDb = _scratchDb;
            // Reloading the same .atpx reuses its scratch name. Dropping first lets the new
            // CREATE DATABASE claim the same paths; otherwise the old file still has the database
            // open and the fresh load fails with "already in use".
            if (string.Equals(priorDb, dbName, StringComparison.OrdinalIgnoreCase))
            {
                // The old and new database share a name, so it is dropped by the create path below
                // rather than as the prior database afterwards; priorDb is cleared so the same
                // name is not dropped again after the new one exists.
                _scratchDb = null;
                priorDb = null;
                reopened = true;
            }
        }

        // The session no longer points at a database that is about to be dropped.
        if (Mode == SourceMode.File && string.Equals(DatabaseName, dbName, StringComparison.OrdinalIgnoreCase))
        {
            Mode = SourceMode.None;
            ConnectionString = null;
            AtpxPath = null;
        }

        // Drop any previous scratch database with the same name left over from a crashed session.
        bool created = false;
        string conn;
        int tables;
        int rows;
        try
        {
            using (var cn = new SqlConnection(masterConn))
            {
                cn.Open();

                // Pooled application connections keep the scratch database busy after its .mdf /
                // .ldf are already in the process of being replaced. Clear that connection's
                // pool first, then drop and recreate the file under the name SQL Server exposes.
                using (var clear = new SqlConnection(ScratchConnectionString(dbName))) SqlConnection.ClearPool(clear);

                using (var drop = cn.CreateCommand())
                {
                    drop.CommandTimeout = 120;
                    drop.CommandText = DropSql(dbName);
                    drop.ExecuteNonQuery();
                }

                // A failed drop can remove the database while leaving one of the scratch files
                // behind; both files must be gone before CREATE DATABASE can reuse the same name.
                foreach (var f in new[] { mdf, ldf }) if (File.Exists(f)) File.Delete(f);

                // From here on a failure may leave a database with this name behind, so
                // AfterFailedOpen must try to drop it.
                created = true;
                using (var create = cn.CreateCommand())
                {
                    create.CommandTimeout = 120;
                    // Quotes are doubled for the file path literals; dbName goes in unescaped.
                    create.CommandText = $"create database [{dbName}] on " +
                        $"(name = N'{dbName}', filename = N'{mdf.Replace("'", "''")}') " +
                        $"log on (name = N'{dbName}_log', filename = N'{ldf.Replace("'", "''")}');";
                    create.ExecuteNonQuery();
                }
            }

            conn = ScratchConnectionString(dbName);
            using (var cn = new SqlConnection(conn))
            {
                cn.Open();
                string schema = ReadResource("ProjectSchema.sql");

                // Only the CREATE TABLE statements of the schema script are run, one at a time.
                foreach (var chunk in schema.Split(");", StringSplitOptions.RemoveEmptyEntries))
                {
                    string sql = chunk.Trim();
                    if (!sql.Contains("CREATE TABLE", StringComparison.OrdinalIgnoreCase)) continue;
                    using var cmd = cn.CreateCommand();
                    cmd.CommandText = sql + ")";
                    cmd.ExecuteNonQuery();
                }

                (tables, rows) = ProjectMapper.Import(cn, pf);
            }
        }
        catch
        {
            // A drop failure here would otherwise be silent: we just forgot its name.
            AfterFailedOpen(dbName, reopened, created);
            throw;
        }

        // The new name is recorded only after the schema and import succeeded, so a half-built
        // database is never the session's scratch.
        lock (_scratchLock) _scratchDb = dbName;

        // Old scratch: no longer in use by this session, so drop it now and, if anything still
        // holds it, keep it on the list for the next attempt.
        if (priorDb is not null && !DropDatabase(priorDb)) lock (_scratchLock) _undropped.Add(priorDb);

        Mode = SourceMode.File;
        ConnectionString = conn;
        InstanceName = ScratchInstance;
        DatabaseName = dbName;
        FireCadPid = null;
        AtpxPath = Path.GetFullPath(atpxPath);
        OpenedAt = DateTime.Now;

        return $"Loaded {Path.GetFileName(atpxPath)} ({fileBytes:N0} bytes) into scratch database (localdb)\\{ScratchInstance}.{dbName}: {tables} tables, {rows:N0} rows. The original file is not touched; firecad_project_save writes a new _edited.atpx.";
    }

    /// <summary>
    /// After a failed <see cref="OpenScratch"/>, keeps the session from forgetting a scratch
    /// database it could not remove.
    /// </summary>
    internal void AfterFailedOpen(string dbName, bool reopened, bool created)
    {
        // Only a dropped database is forgotten. A drop that failed must stay recoverable, and
        // so must the pre-drop path of a same-name re-open: that branch set `_scratchDb` to null
        // expecting the drop to succeed, and if it did not, nothing else will ever clean it up.
        bool dropped = !created || DropDatabase(dbName);
        // A same-name re-open cleared _scratchDb before dropping; if the new database was never
        // created, or was created but would not drop, the name goes back into _scratchDb so
        // DropScratch or Dispose still reaches it. Only set when nothing else has claimed the slot
        // meanwhile.
        if (reopened && (!created || !dropped))
        {
            lock (_scratchLock) { if (_scratchDb is null) _scratchDb = dbName; }
        }
        else if (!reopened && created && !dropped)
        {
            // A fresh name that was created but would not drop has no other owner, so it goes on
            // the undropped list for the next DropScratch.
            lock (_scratchLock) _undropped.Add(dbName);
        }
    }

    /// <summary>
    /// C:\Users\{user}\AppData\Local\FireCAD MCP\scratch
    ///
    /// Holds the .mdf/.ldf of the scratch databases, one per .atpx, named from the .atpx path
    /// and this process.
    /// </summary>
    internal static string ScratchDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FireCAD MCP", "scratch");

    private static string ScratchConnectionString(string dbName) =>
        new SqlConnectionStringBuilder
        {
            DataSource = @"(localdb)\" + ScratchInstance,
            InitialCatalog = dbName,
            IntegratedSecurity = true,
            TrustServerCertificate = true,
            ConnectTimeout = 60,
            ApplicationName = "FireCAD MCP Bridge",
        }.ConnectionString;

    /// <param name="timeoutSeconds">
    /// Connect timeout; the default leaves a cold LocalDB instance time to start.
    /// </param>
    private static string MasterConnectionString(int timeoutSeconds = 60) =>
        new SqlConnectionStringBuilder
        {
            DataSource = @"(localdb)\" + ScratchInstance,
            InitialCatalog = "master",
            IntegratedSecurity = true,
            TrustServerCertificate = true,
            ConnectTimeout = timeoutSeconds,
        }.ConnectionString;

    private static string DropSql(string dbName)
    {
        var literal = dbName.Replace("'", "''");
        var bracketed = dbName.Replace("]", "]]");
        // rollback immediate ends open connections - a half-finished write must not block the session.
        return $"if db_id(N'{literal}') is not null begin alter database [{bracketed}] set single_user with rollback immediate; drop database [{bracketed}]; end;";
    }

    /// <summary>
    /// The scratch database this session holds open, if any.
    /// </summary>
    internal string? ScratchDatabaseName { get { lock (_scratchLock) return _scratchDb; } }

    private void DropScratch()
    {
        // Try anything that failed before, then the current scratch database, at most once per
        // name: whatever is still held stays on the list for the next attempt.
        string? current; string[] again;
        lock (_scratchLock) { current = _scratchDb; again = _undropped.ToArray(); }
        // Each undropped name is tried once per call; a name that still fails stays listed.
        foreach (var db in again) if (DropDatabase(db)) lock (_scratchLock) _undropped.Remove(db);
        // _scratchDb is cleared only if it still names the database just dropped, since another
        // open may have replaced it meanwhile.
        if (current is not null && DropDatabase(current))
            lock (_scratchLock)
            {
                // Compared case-insensitively, as SQL Server database names are here.
                if (string.Equals(_scratchDb, current, StringComparison.OrdinalIgnoreCase)) _scratchDb = null;
            }
    }

    private static bool TryDrop(string db)
    {
        try
        {
            // Pooled connections to the database must be closed before SQL Server will let it
            // be dropped.
            using (var cn = new SqlConnection(ScratchConnectionString(db))) SqlConnection.ClearPool(cn);
            using var master = new SqlConnection(MasterConnectionString(timeoutSeconds: 15));
            master.Open();
            using var cmd = master.CreateCommand();
            cmd.CommandTimeout = 60;
            cmd.CommandText = DropSql(db);
            cmd.ExecuteNonQuery();
            return true;
        }
        catch { return false; }  // may still be held; retried next time
    }

    /// <summary>
    /// Drops the scratch databases of earlier runs that <see cref="ScratchDatabase.Decide"/>
    /// says are no longer in use, with one query on `master`. Returns how many were dropped.
    /// </summary>
    internal static int DropLeftovers(string master)
    {
        int dropped = 0;
        try
        {
            var found = new List<(string Name, DateTime Created)>();
            using var cn = new SqlConnection(master);
            cn.Open();
            using (var cmd = cn.CreateCommand())
            {
                // In LIKE, [_] matches a literal underscore; a bare _ would match any single
                // character.
                cmd.CommandText = "select name, create_date from sys.databases where name like 'mcp[_]%'";
                using var r = cmd.ExecuteReader();
                while (r.Read()) found.Add((r.GetString(0), r.GetDateTime(1)));
            }
            foreach (var (name, createdAt) in found)
            {
                // ScratchDatabase.Decide is given this process's id and a process-state probe;
                // only a Drop verdict is acted on, so names it keeps are left alone.
                if (ScratchDatabase.Decide(name, createdAt, Environment.ProcessId, ProcessProbe.State) != ScratchDatabase.Verdict.Drop) continue;
                try
                {
                    using var drop = cn.CreateCommand();
                    drop.CommandTimeout = 60;
                    drop.CommandText = DropSql(name);
                    drop.ExecuteNonQuery();
                    dropped++;
                }
                catch (SqlException) { /* still held; left for the next sweep */ }
            }
        }
        catch (SqlException) { /* instance unreachable: nothing to sweep */ }
        return dropped;
    }

    internal static int DropLeftovers() => DropLeftovers(MasterConnectionString());

    private static string? FindSqlLocalDb()
    {
        // A blank PATH gives one empty entry, which simply finds nothing.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            var candidate = Path.Combine(dir.Trim(), "SqlLocalDB.exe");
            if (File.Exists(candidate)) return candidate;
        }
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (Directory.Exists(Path.Combine(pf, "Microsoft SQL Server")))
        {
            // Version directories are tried in descending string order, so the first with the tool
            // wins.
            return Directory.GetDirectories(Path.Combine(pf, "Microsoft SQL Server"))
                .OrderByDescending(d => d)
                .Select(d => Path.Combine(d, "Tools", "Binn", "SqlLocalDB.exe"))
                .Where(File.Exists)
                .FirstOrDefault();
        }
        return null;
    }

    private static string Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi)!;
        // Reading stdout fully before stderr can stall if the tool writes much to stderr; the wait
        // is capped at 60 seconds and output is returned regardless.
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(60000);
        return output;
    }

    public static string ReadResource(string name)
    {
        var asm = Assembly.GetExecutingAssembly();
        // First throws when no resource name ends with the given name.
        string resource = asm.GetManifestResourceNames().First(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase));
        using var s = asm.GetManifestResourceStream(resource)!;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>
    /// Saves the current project model to a new .atpx - by default {name}_edited.atpx beside
    /// the original. The original remains unchanged.
    /// </summary>
    public string SaveFile(string? outPath = null)
    {
        // Live and device-database sessions get advice text instead of a file.
        if (Mode != SourceMode.File || AtpxPath is null)
            return "The live FireCAD project is open, not a file: save from FireCAD itself (File > Save) to persist changes into the .atpx.";

        using var cn = Open();
        ProjectFile model = ProjectMapper.Load(cn);
        byte[] bytes = MessagePackSerializer.Serialize(model);
        // With no outPath, an existing {name}_edited.atpx beside the original is overwritten.
        string target = outPath ?? Path.Combine(Path.GetDirectoryName(AtpxPath)!, Path.GetFileNameWithoutExtension(AtpxPath) + "_edited.atpx");
        File.WriteAllBytes(target, bytes);
        return $"Wrote {target} ({bytes.Length:N0} bytes). Open it in FireCAD and run Validate on each drawing before trusting it; the original {Path.GetFileName(AtpxPath)} is unchanged.";
    }

    /// <summary>
    /// Loads the current project model for the caller, without touching the source.
    /// </summary>
    public ProjectFile? LoadModel()
    {
        using var cn = Open();
        return ProjectMapper.Load(cn);
    }

    /// <summary>
    /// Backup of affected rows before assistant updates; returns the backup file path.
    /// </summary>
    public string Backup(string action, string table, string whereSql, IEnumerable<SqlParameter>? parameters = null)
    {
        Directory.CreateDirectory(BackupRoot);
        var rows = new List<Dictionary<string, object?>>();
        using (var cn = Open())
        using (var cmd = cn.CreateCommand())
        {
            // The table name is bracketed with ] doubled; whereSql goes in as given and parameters
            // bind its values.
            cmd.CommandText = $"select * from [{table.Replace("]", "]]")}] where {whereSql}";
            // Parameters are copied because a SqlParameter can belong to only one command.
            if (parameters is not null) foreach (var p in parameters) cmd.Parameters.Add(new SqlParameter(p.ParameterName, p.Value));
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var row = new Dictionary<string, object?>();
                // Binary columns are recorded as their length only, e.g. a 2048-byte value becomes
                // "<2048 bytes>".
                for (int i = 0; i < rdr.FieldCount; i++) row[rdr.GetName(i)] = rdr.IsDBNull(i) ? null : rdr.GetValue(i) is byte[] b ? $"<{b.Length} bytes>" : rdr.GetValue(i);
                rows.Add(row);
            }
        }
        // The name has one-second resolution, so two backups of the same action and table in one
        // second share a path and the later overwrites the earlier.
        string path = Path.Combine(BackupRoot, $"{DateTime.Now:yyyyMMdd-HHmmss}-{action}-{table}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { source = Describe(), table, where = whereSql, rows }, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    public string Describe() => Mode switch
    {
        SourceMode.Live     => $"LIVE FireCAD project ((localdb)\\{InstanceName}, {DatabaseName}, FireCAD pid {FireCadPid})",
        SourceMode.File     => $"FILE {AtpxPath} (scratch (localdb)\\{InstanceName}.{DatabaseName})",
        SourceMode.Database => $"DATABASE (localdb)\\{InstanceName}.{DatabaseName} - the catalog itself, not a project",
        _                   => "no project open",
    };

    /// <summary>
    /// Opens a device database as the thing to read and write.
    ///
    /// This is the path that does not need a project at all: every project made from the
    /// catalog carries the same <c>DeviceTable</c> rows. Writes follow docs/BRIDGE.md section
    /// 3.1: close the Master Template Editor, and tell the user an existing project needs
    /// <c>Update Project</c> before it sees the change.
    /// </summary>
    public string OpenDatabase(string instance, string? database)
    {
        string name = instance.Trim();
        // Accepts both "(localdb)\name" and "name".
        if (name.StartsWith(@"(localdb)\", StringComparison.OrdinalIgnoreCase)) name = name[@"(localdb)\".Length..];
        // The connection string adds the backslash before the name itself; a doubled one
        // refuses to resolve.
        name = name.Trim().TrimStart('\\');
        var probe = new SqlConnectionStringBuilder
        {
            DataSource = @"(localdb)\" + name,
            InitialCatalog = "master",
            IntegratedSecurity = true,
            TrustServerCertificate = true,
            ConnectTimeout = 20,
            ApplicationName = "FireCAD MCP Bridge",
        }.ConnectionString;

        string? target = database?.Trim();
        using (var cn = new SqlConnection(probe))
        {
            cn.Open();
            var dbs = new List<string>();
            using (var cmd = cn.CreateCommand())
            {
                // database_id above 4 leaves out the system databases.
                cmd.CommandText = "select name from sys.databases where database_id > 4 order by name";
                using var r = cmd.ExecuteReader();
                while (r.Read()) dbs.Add(r.GetString(0));
            }
            if (dbs.Count == 0)
                return $@"(localdb)\{name} is running but holds no database. Check the instance name: SqlLocalDB.exe info.";
            if (string.IsNullOrWhiteSpace(target))
            {
                if (dbs.Count > 1)
                    return $@"(localdb)\{name} holds {dbs.Count} databases: {string.Join(", ", dbs)}. Call again with database = the one you want.";
                // With exactly one user database and none asked for, that one is used.
                target = dbs[0];
            }
            else if (!dbs.Contains(target, StringComparer.OrdinalIgnoreCase))
                return $@"No database named '{target}' on (localdb)\{name}. It holds: {string.Join(", ", dbs)}.";
            else target = dbs.First(n => n.Equals(target, StringComparison.OrdinalIgnoreCase));
        }

        var csb = new SqlConnectionStringBuilder
        {
            DataSource = @"(localdb)\" + name,
            InitialCatalog = target,
            IntegratedSecurity = true,
            TrustServerCertificate = true,
            ConnectTimeout = 30,
            ApplicationName = "FireCAD MCP Bridge",
        };
        string conn = csb.ConnectionString;

        // Proves it IS a device database (on a project file `DeviceTable` does not exist) and
        // gives the part count to say back.
        int parts;
        using (var cn = new SqlConnection(conn))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "select count(*) from DeviceTable";
            // A missing DeviceTable throws SqlException, which is answered as a non-device
            // database; the session is left unchanged.
            try { parts = Convert.ToInt32(cmd.ExecuteScalar() ?? 0); }
            catch (SqlException) { return $"(localdb)\\{name}.{target} does not look like a FireCAD device database - it has no DeviceTable."; }
        }

        DropScratch();
        Mode = SourceMode.Database;
        ConnectionString = conn;
        InstanceName = name;
        DatabaseName = target;
        FireCadPid = null;
        AtpxPath = null;
        OpenedAt = DateTime.Now;

        return $@"Connected to the DEVICE DATABASE (localdb)\{name}.{target}: {parts:N0} parts. " +
               $"This is the catalog itself, not a project - parts added here are available to every project made from it. " +
               $"Close the Master Template Editor before writing, and note FireCAD reads this at project-create time, so existing " +
               $"projects keep their own copy until Update Project.";
    }

    // The kinds of in-process live writes recorded since the host last took them.
    private readonly object _writesLock = new();
    private readonly HashSet<string> _writes = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns and clears the kinds of writes recorded since the last call.
    /// </summary>
    public IReadOnlyList<string> TakeWrites()
    {
        lock (_writesLock) { var all = _writes.ToList(); _writes.Clear(); return all; }
    }

    /// <summary>
    /// Raised after an in-process live write, with its kind, so the host can let FireCAD
    /// refresh on its own instead of waiting for File &gt; Save.
    /// </summary>
    public event Action<string>? WriteRecorded;

    public string AfterWriteAdvice(string kind)
    {
        if (HostConnectionString != null && Mode == SourceMode.Live)
        {
            // Writes are recorded and announced only in-process and live; every other mode gets
            // advice text only.
            lock (_writesLock) _writes.Add(kind);
            RaiseWriteRecorded(kind);
            return LiveAdvice(kind);
        }
        return StandaloneAdvice(kind);
    }

    private void RaiseWriteRecorded(string kind)
    {
        // Each handler is called on its own so one failing subscriber does not stop the rest.
        var subscribers = WriteRecorded?.GetInvocationList();
        if (subscribers is null) return;
        foreach (var subscriber in subscribers)
        {
            try { ((Action<string>)subscriber)(kind); }
            catch { /* A notification failure must not fail a committed bridge write. */ }
        }
    }

    /// <summary>
    /// What to say after an in-process live write: the host refreshes FireCAD itself.
    /// </summary>
    internal static string LiveAdvice(string kind) => kind switch
    {
        "parts" =>
            "FireCAD reloads the project data when this answer is finished and the Device Palette lists the new part; no drawing changes. " +
            "File > Save keeps the change in the project file.",
        "catalog" or "properties" =>
            "FireCAD refreshes the labels on the open drawing as soon as this answer is finished, and on each other drawing of the project the " +
            "first time it is opened, so there is nothing for the user to run. File > Save keeps the change in the project file.",
        _ =>
            "FireCAD refreshes the labels and runs Validate on the open drawing as soon as this answer is finished, and on each other drawing of " +
            "the project the first time it is opened, so there is nothing for the user to run. File > Save keeps the change in the project file.",
    };

    private string StandaloneAdvice(string kind)
    {
        if (Mode == SourceMode.Database)
            return "This is the device database, not a project. New projects built from it carry the change; an EXISTING project keeps its own copy of the catalog until you run Update Project in it. Close and reopen the Master Template Editor to see the change there.";
        if (Mode == SourceMode.File)
            return kind == "parts"
                ? "Call firecad_project_save to write a new _edited.atpx, then open that file in FireCAD; the part is in the Device Palette under its manufacturer template."
                : "Call firecad_project_save to write a new _edited.atpx, then open that file in FireCAD and run Validate.";
        // Live from outside FireCAD: what the user does there to see and keep the change.
        return kind switch
        {
            "connections" => "In FireCAD: run Validate on the drawing (or Update All Wire Labels / Refresh Labels) to see the connections and labels; File > Save persists them to the .atpx.",
            "properties"  => "In FireCAD: run Refresh Labels on the drawing to see the label; File > Save persists it.",
            "catalog"     => "In FireCAD: the Device Palette shows the change now; reports read a cache, so save, close and reopen the project before regenerating reports.",
            "parts"       => "In FireCAD: the Device Palette repopulates on its own after the next circuit operation (connect or disconnect anything), after Update Project, or when the project is reopened; if the new part is not listed yet, pick another manufacturer template in the palette and switch back. File > Save persists it into the .atpx. Do NOT run Update Project expecting it to add the part; it upserts from the standard catalog and leaves the project's own rows alone. Reports read a cache: save, close and reopen before generating them.",
            _             => "In FireCAD: run Validate on the affected drawing and then File > Save to persist.",
        };
    }

    public void Dispose()
    {
        // Any scratch database this session created: drop it now, and if something still holds
        // it open leave it on the undropped list rather than as a silent leak.
        string? ownScratch;
        // Read before DropScratch clears it, so the session still knows which database it owned.
        lock (_scratchLock) ownScratch = _scratchDb;
        DropScratch();
        // Mode is reset only when the open file session was backed by that scratch; live and
        // device-database sessions keep their state.
        if (ownScratch is not null && Mode == SourceMode.File && string.Equals(DatabaseName, ownScratch, StringComparison.OrdinalIgnoreCase))
        {
            Mode = SourceMode.None;
            ConnectionString = null;
            AtpxPath = null;
        }
    }
}
