/*
 * Exposes tool methods to a Model Context Protocol client that pick a project database, summarize
 * it, describe its schema, run read-only SQL against it, check it for common problems and write it
 * back out. Every tool first asks the license gate and returns its refusal text as the answer. All
 * tools except Open and the schema overview need the session to have a project open already. Open
 * decides which database the shared ProjectSession points at, and the other tools take a fresh
 * connection from that session on each call. Results are plain text built by the helpers Rows,
 * Scalar, Fmt and Section, and most tools return errors as messages instead of throwing them.
 */
using System.ComponentModel;
using System.Text;
using AlriMex.Bridge.Project;
using Microsoft.Data.SqlClient;
using ModelContextProtocol.Server;

namespace AlriMex.Bridge.Tools;

/// Inspect and work on the STATE of one .atpx project (the cloned database, or the live project in
/// FireCAD). These describe the project's data, not FireCAD's environment.
[McpServerToolType]
public static class ProjectTools {
    /// <summary>
    /// Resolves the target in a fixed order: an explicit .atpx path wins, then the host's own
    /// connection when running inside the host window, then discovery of running working databases.
    /// On success the reply is the session's open message followed by the Status summary, so the
    /// caller sees the project's shape at once. Any exception becomes a one-line "Could not open"
    /// message.
    /// </summary>
    [McpServerTool(Name = "firecad_project_open"),
     Description("Point the bridge at a project. No argument: the project FireCAD currently has open (found through its LocalDB working database); " +
                 "when several FireCAD windows have projects open, the result lists them by name and you pass `instance` (project name or process id). " +
                 "Or the full path of an .atpx: loaded into a scratch database, original untouched; if that same project is open in FireCAD the bridge attaches to the live project instead. " +
                 "Call this first. The device database (the catalog every project is built from) is not opened: it is FireCAD's configuration, out of scope.")]
    public static string Open(ProjectSession session, LicenseGate license,
        [Description("Optional path to an .atpx file. Omit for the project open in FireCAD.")] string? atpx_path = null,
        [Description("When more than one FireCAD has a project open: the project name, part of the file path (e.g. '_edited'), or the FireCAD process id to attach to.")] string? instance = null) {
        // The gate returns null when use is allowed; any other value is the refusal text, passed
        // straight back as the tool's answer.
        var denied = license.Check();
        if (denied != null) return denied;
        try {
            // Surrounding whitespace and quote marks are stripped, so a pasted quoted path still
            // opens.
            if (!string.IsNullOrWhiteSpace(atpx_path))
                return session.OpenFile(atpx_path.Trim().Trim('"'));

            // Inside FireCAD the answer is already decided: this window's own database is the only project
            // there can be.
            var host = session.HostConnectionString;
            // A non-null host connection string means the bridge runs inside a host window. There
            // instance is ignored, and if one was given, a note saying so comes ahead of the
            // result.
            if (host != null)
                return (string.IsNullOrWhiteSpace(instance) ? "" : "Inside FireCAD the assistant only works on the project this window has open. ")
                    + session.OpenConnectionString(host) + "\n" + Status(session, license);

            // DiscoverLive can return working databases left behind by closed sessions. Only
            // entries whose process is running and named are offered, each paired with the project
            // id, name, path and open flag read from it.
            var all = ProjectSession.DiscoverLive();
            var offered = all.Where(l => l.Running && l.ProcessName != null)
                             .Select(l => (l, Info: ((Guid? ProjectId, string? Name, string? Path, bool Open))ProjectSession.LiveProjectInfo(l))).ToList();
            // Even with nothing offered, the message names the leftover instances, so a closed
            // session can be told apart from no session at all.
            if (offered.Count == 0) {
                var none = new StringBuilder("No FireCAD project is open right now (no running jalnenex13_<pid> LocalDB instance owned by a live process). ");
                if (all.Count > 0)
                    none.Append($"Leftover instances from closed sessions: {string.Join(", ", all.Select(l => l.Name))}. ");
                none.Append("Open a project in FireCAD and call again, or pass the path of an .atpx file.");
                return none.ToString();
            }
            // Offered entries split into windows with a project loaded and idle ones. extra
            // collects notes about idle entries and is appended to most replies below.
            var loaded = offered.Where(r => r.Info.Open).ToList();
            var idle = offered.Where(r => !r.Info.Open).ToList();
            var skipped = idle.Where(r => r.l.ProcessName == null).ToList();
            var empty = idle.Where(r => r.l.ProcessName != null).ToList();
            var extra = idle.Count == 0 ? "" : (empty.Count == 0 ? "" : $"\nNot offered: {DescribeEmpty(empty)}.")
                + (skipped.Count == 0 ? "" : $"\nNot offered ({skipped.Count} working database(s) whose FireCAD process is gone - a forced shutdown left them behind): {Describe(skipped)}.");

            // An entry matches when the instance text equals its process id exactly, or appears
            // anywhere in the project name or file path, ignoring case. For example, "_edited"
            // matches a window loaded from Job_edited.atpx, while "4120" matches pid 4120 and any
            // name or path containing that text.
            if (!string.IsNullOrWhiteSpace(instance)) {
                var want = instance.Trim();
                bool Matches(ProjectSession.LiveInstance l, string? name, string? path) =>
                    l.Pid.ToString() == want || (name ?? "").Contains(want, StringComparison.OrdinalIgnoreCase) || (path ?? "").Contains(want, StringComparison.OrdinalIgnoreCase);
                var hit = loaded.Where(r => Matches(r.l, r.Info.Name, r.Info.Path)).ToList();
                // Idle entries are searched only when no loaded window matches, so text that fits
                // both resolves to the loaded window.
                if (hit.Count == 0) hit = idle.Where(r => Matches(r.l, r.Info.Name, r.Info.Path)).ToList();
                // Exactly one hit attaches. Zero or several hits return the list of loaded windows
                // instead of picking one.
                if (hit.Count == 1) return session.OpenLive(hit[0].l) + "\n" + Status(session, license);
                return (hit.Count == 0 ? $"No FireCAD project matches '{want}'. " : $"'{want}' matches {hit.Count} of them. ")
                     + $"Open: {Describe(loaded)}{extra}";
            }
            // Without instance, a single loaded window is attached automatically; several loaded
            // windows make the caller choose.
            if (loaded.Count == 1) return session.OpenLive(loaded[0].l) + "\n" + Status(session, license) + extra;
            if (loaded.Count > 1)
                return $"More than one FireCAD window has a project open: {Describe(loaded)}. Call again with instance = the project name, part of its file path, or its process id." + extra;
            // Reached only when running windows exist but none of them has a project loaded.
            return "No FireCAD window has a project open right now."
                 + (empty.Count > 0 ? $" {DescribeEmpty(empty)}." : "")
                 + (skipped.Count > 0 ? $" {skipped.Count} working database(s) have no FireCAD process at all, which means a forced shutdown left them behind: {Describe(skipped)}." : "")
                 + " Open the project in FireCAD and call again, or pass the path of its .atpx."
                 + (skipped.Count > 0 ? " To work on what a forced shutdown left behind, name it with instance." : "");
        } catch (Exception ex) {
            return "Could not open: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Lists running windows without a loaded project by process id and by the bracketed part of
    /// their window title.
    /// </summary>
    static string DescribeEmpty(List<(ProjectSession.LiveInstance l, (Guid? Id, string? Name, string? Path, bool Open) Info)> running) =>
        $"{running.Count} FireCAD window(s) running with no project loaded ({string.Join("; ", running.Select(r => $"process {r.l.Pid}, showing {Showing(r.l.WindowTitle)}"))})";

    /// <summary>
    /// Builds one entry per window, joined with "; ". Unreadable names and unrecorded paths get
    /// placeholders, and idle windows also show what their title currently displays.
    /// </summary>
    static string Describe(List<(ProjectSession.LiveInstance l, (Guid? Id, string? Name, string? Path, bool Open) Info)> running) =>
        string.Join("; ", running.Select(r => $"'{r.Info.Name ?? "(project not readable yet)"}' loaded from {r.Info.Path ?? "(path not recorded)"} (FireCAD process {r.l.Pid}{(r.Info.Open ? "" : ", now showing " + Showing(r.l.WindowTitle))})"));

    /// <summary>
    /// Returns the text inside the last [...] of a window title, otherwise the trimmed title. For
    /// example, "Editor - [Plan A.dwg]" gives "Plan A.dwg" and "Editor" gives "Editor". A title
    /// whose last ']' comes before its last '[' also falls back to the whole title.
    /// </summary>
    static string Showing(string? title) {
        if (string.IsNullOrWhiteSpace(title)) return "no window";
        var i = title!.LastIndexOf('[');
        var j = title.LastIndexOf(']');
        return j > i && i >= 0 ? title[(i + 1)..j] : title.Trim();
    }

    /// <summary>
    /// Without drawings the database is reported as a device catalog with part and manufacturer
    /// counts; otherwise the report covers project name, drawings, placed devices, panels and
    /// circuits. Open appends this text to its own reply.
    /// </summary>
    [McpServerTool(Name = "firecad_project_status", ReadOnly = true),
     Description("What is open and its shape: project name, drawings, placed devices, panels and their cards, circuits with member counts, unconnected devices.")]
    public static string Status(ProjectSession session, LicenseGate license) {
        var denied = license.Check();
        if (denied != null) return denied;
        if (!session.IsOpen) return "No project is open. Call firecad_project_open first.";
        try {
            // Each call opens its own connection from the session and disposes of it on return.
            using var cn = session.Open();
            var sb = new StringBuilder();
            sb.AppendLine($"Source: {session.Describe()}");

            // A catalog returns early here, so none of the project queries below run against it.
            if (!session.HasDrawings) {
                // PartTypeId 1 counts as an assembly and 0 as a module; the project queries below
                // use the same value 1 to find panels.
                sb.AppendLine($"Parts: {Scalar(cn, "select count(*) from DeviceTable")} ({Scalar(cn, "select count(*) from DeviceTable where PartTypeId=1")} assemblies, {Scalar(cn, "select count(*) from DeviceTable where PartTypeId=0")} modules)");
                sb.AppendLine($"Manufacturers: {Scalar(cn, "select count(*) from Manufacturers")}   Palette templates: {Scalar(cn, "select count(*) from Templates")}   Circuit types: {Scalar(cn, "select count(*) from LimitTypes")}");
                sb.AppendLine($"Connection option groups: {Scalar(cn, "select count(*) from DeviceTypeTemplateGroups")}   Circuit template groups: {Scalar(cn, "select count(*) from CircuitTemplateGroups")}");
                sb.AppendLine("\nLargest manufacturers:");
                foreach (var r in Rows(cn, @"select top 8 m.ManufacturerName, count(*) from DeviceTable d
                        join Manufacturers m on m.ManufacturerGuid = d.ManufacturerGuid
                        group by m.ManufacturerName order by count(*) desc"))
                    sb.AppendLine($"- {r[0]}: {r[1]} parts");
                sb.AppendLine("\nThis is a catalog, not a project: no drawings and nothing placed. Check it with firecad_project_validate; add parts with firecad_project_add_part or firecad_project_create_part.");
                return sb.ToString();
            }

            // Shows ProjectName with ProjectNumber in parentheses when the number is non-empty;
            // name "Tower" with number "17" gives "Tower (17)".
            sb.AppendLine($"Project: {Scalar(cn, "select top 1 isnull(ProjectName,'') + case when ProjectNumber is null or ProjectNumber='' then '' else ' (' + ProjectNumber + ')' end from ProjectInfo")}");
            sb.AppendLine("Drawings:");
            // "Live" means IsErased and IsMissing are both false, with NULL treated as false
            // through isnull. r[2] and r[3] are compared with "True" because Fmt renders bit
            // columns with bool.ToString.
            foreach (var r in Rows(cn, "select d.Path, (select count(*) from EntitiesTable e where e.DrawingId=d.DrawingId and isnull(e.IsErased,0)=0 and isnull(e.IsMissing,0)=0) as devices, d.IsMissing, d.IsRemoved from Drawings d order by d.Path"))
                sb.AppendLine($"- {Path.GetFileName(r[0] ?? "?")}: {r[1]} placed devices{(r[2] == "True" ? ", DRAWING MISSING" : "")}{(r[3] == "True" ? ", removed" : "")}");
            sb.AppendLine($"Placed devices (live): {Scalar(cn, "select count(*) from EntitiesTable where isnull(IsErased,0)=0 and isnull(IsMissing,0)=0")}; distinct parts: {Scalar(cn, "select count(distinct DeviceId) from EntitiesTable where isnull(IsErased,0)=0 and isnull(IsMissing,0)=0")}");

            sb.AppendLine("Panels (placed assemblies):");
            // Returns one row per live placed assembly: its PNL property or a placeholder, its
            // configured card count, the circuits it originates, and the non-origin members across
            // those circuits. A zero card count is flagged in the output line.
            var panels = Rows(cn, @"
select dt.PartNo, e.EntityHandle, isnull(p.EntityPropertyValue,'(no PNL name)') as pnl,
       (select count(*) from AssemblyConfiguration a where a.DrawingId=e.DrawingId and a.EntityHandle=e.EntityHandle) as cards,
       (select count(*) from Circuits c where c.DrawingId=e.DrawingId and c.EntityHandle=e.EntityHandle) as circuits,
       (select count(*) from Circuits c join CircuitDevices cd on cd.CircuitId=c.CircuitId and cd.IsOrigin=0 where c.DrawingId=e.DrawingId and c.EntityHandle=e.EntityHandle) as members
from EntitiesTable e join DeviceTable dt on dt.DeviceId=e.DeviceId
left join EntityPropertiesTable p on p.DrawingId=e.DrawingId and p.EntityHandle=e.EntityHandle and p.EntityPropertyName='PNL'
where dt.PartTypeId=1 and isnull(e.IsErased,0)=0 and isnull(e.IsMissing,0)=0 order by pnl, dt.PartNo");
            if (panels.Count == 0) sb.AppendLine("- none");
            foreach (var p in panels)
                sb.AppendLine($"- {p[2]} {p[0]} (handle {p[1]}): {p[3]} cards, {p[4]} circuits, {p[5]} connected devices{(p[3] == "0" ? "  <-- no cards configured, originates nothing" : "")}");

            // A circuit counts as having members only if some CircuitDevices row for it is not the
            // origin.
            sb.AppendLine($"Circuits: {Scalar(cn, "select count(*) from Circuits")} total, {Scalar(cn, "select count(*) from Circuits c where exists (select 1 from CircuitDevices cd where cd.CircuitId=c.CircuitId and cd.IsOrigin=0)")} with members");
            // A live device is unconnected when no CircuitDevices row refers to its drawing and
            // handle, origin rows included. Assemblies are counted here too, unlike in Check.
            sb.AppendLine($"Unconnected live devices: {Scalar(cn, "select count(*) from EntitiesTable e where isnull(e.IsErased,0)=0 and isnull(e.IsMissing,0)=0 and not exists (select 1 from CircuitDevices cd where cd.DrawingId=e.DrawingId and cd.EntityHandle=e.EntityHandle)")} (firecad_project_check lists them by part)");
            return sb.ToString();
        } catch (Exception ex) {
            return "Status failed: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Without a table argument, returns the bundled notes resource, which needs no open project.
    /// With one, reads the live columns from INFORMATION_SCHEMA, passing the name as a SQL
    /// parameter.
    /// </summary>
    [McpServerTool(Name = "firecad_project_schema", ReadOnly = true),
     Description("The project database schema for writing queries: with no argument, the project tables, the connection model and the misleading columns; with a table name, its live columns. Read before the first firecad_project_query.")]
    public static string Schema(ProjectSession session, LicenseGate license,
        [Description("Optional table name for its columns.")] string? table = null) {
        var denied = license.Check();
        if (denied != null) return denied;
        if (string.IsNullOrWhiteSpace(table)) return ProjectSession.ReadResource("ProjectSchemaNotes.md");
        if (!session.IsOpen) return "No project is open; the overview (no argument) is still available.";
        using var cn = session.Open();
        var cols = Rows(cn, "select COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME=@t order by ORDINAL_POSITION",
            new SqlParameter("@t", table!.Trim()));
        // An unknown name returns the list of base tables instead, so the caller can retry with a
        // correct one.
        if (cols.Count == 0) return $"No table \"{table}\". Tables: {string.Join(", ", Rows(cn, "select TABLE_NAME from INFORMATION_SCHEMA.TABLES where TABLE_TYPE='BASE TABLE' order by 1").Select(r => r[0]))}";
        return $"Columns of {table} ({cols.Count}):\n" + string.Join("\n", cols.Select(c =>
            $"- {c[0]}: {c[1]}{(c[2] != null && c[2] != "-1" ? $"({c[2]})" : c[2] == "-1" ? "(max)" : "")}{(c[3] == "NO" ? " not null" : "")}"));
    }

    /// <summary>
    /// Runs one statement after SqlGuard accepts it, with max_rows clamped to 1..500, so 0 becomes
    /// 1 and 1000 becomes 500. Statements that read catalog tables but no project tables draw on a
    /// row budget held by CatalogGuard.
    /// </summary>
    [McpServerTool(Name = "firecad_project_query", ReadOnly = true),
     Description("Run one read-only SQL SELECT against the open project and get the rows. No writes; use the action tools for changes. Read firecad_project_schema first.")]
    public static string Query(ProjectSession session, LicenseGate license, CatalogGuard catalog,
        [Description("The SELECT statement.")] string sql,
        [Description("Row cap 1-500, default 100. A query that reads only catalog tables (DeviceTable, templates, lookups) without joining the project's placed devices or circuits returns a few rows at most.")] int max_rows = 100) {
        var denied = license.Check();
        if (denied != null) return denied;
        if (!session.IsOpen) return "No project is open. Call firecad_project_open first.";
        // Validate returns either a statement or a problem text; a null statement means refusal
        // with that text.
        var (stmt, problem) = SqlGuard.Validate(sql);
        if (stmt == null) return "Refused: " + problem;
        max_rows = Math.Clamp(max_rows, 1, 500);

        // Classify reports which kinds of table the statement touches. Only a read with catalog
        // tables and no project tables is budgeted.
        var (readsCatalog, readsProject) = catalog.Classify(stmt);
        var catalogOnly = readsCatalog && !readsProject;
        if (catalogOnly) {
            // The cap shrinks to what the budget still allows. When nothing is left, the query is
            // refused before it runs.
            max_rows = catalog.CatalogRowsAvailable(max_rows);
            if (max_rows == 0)
                return "Refused: that would export FireCAD's device catalog or configuration in bulk, which is Cyveno's intellectual property and out of scope for this assistant. Ask about specific parts, or about what is placed and wired in the project.";
        }
        try {
            using var cn = session.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = stmt;
            // A 30-second limit per statement, shorter than the 60 seconds Rows allows for the
            // built-in queries.
            cmd.CommandTimeout = 30;
            using var rd = cmd.ExecuteReader();
            var cols = Enumerable.Range(0, rd.FieldCount).Select(rd.GetName).ToList();
            var rows = new List<string[]>();
            var truncated = false;
            // The loop reads one row past the cap before stopping, so truncated is set only when
            // more rows really existed. A result of exactly max_rows rows leaves it false.
            while (rd.Read()) {
                if (rows.Count >= max_rows) { truncated = true; break; }
                rows.Add(Enumerable.Range(0, rd.FieldCount)
                    .Select(i => Fmt(rd.IsDBNull(i) ? null : rd.GetValue(i))).ToArray());
            }
            // Only rows actually returned are charged to the catalog budget, not the cap that was
            // allowed.
            if (catalogOnly) catalog.SpendCatalogRows(rows.Count);
            if (rows.Count == 0) return "The query ran and returned no rows.";
            // The output is a Markdown table: a count line, a header, a separator, then one line
            // per row with every cell passed through Cell.
            var sb = new StringBuilder($"{rows.Count} row(s){(truncated ? $" (capped at {max_rows}{(catalogOnly ? ", the limit for a catalog-only read; ask about specific parts or join the project's placed devices" : "")})" : "")}.\n\n");
            sb.AppendLine("| " + string.Join(" | ", cols.Select(Cell)) + " |");
            sb.AppendLine("|" + string.Concat(cols.Select(_ => "---|")));
            foreach (var r in rows) sb.AppendLine("| " + string.Join(" | ", r.Select(Cell)) + " |");
            return sb.ToString();
        } catch (SqlException ex) {
            // Only the first line of the server's message is kept.
            return "SQL Server rejected the query: " + ex.Message.Split('\n')[0] + " Check names with firecad_project_schema('<table>').";
        } catch (Exception ex) {
            return "Query failed: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Runs a fixed list of diagnostic queries, each written under its own heading by Section, with
    /// "none" for an empty result. Unlike Status, the unconnected list here leaves out assemblies.
    /// </summary>
    [McpServerTool(Name = "firecad_project_check", ReadOnly = true),
     Description("Health check of the open project, the things a reviewer trips over: panels with no cards, unconnected devices by part and drawing, circuits over their current / watt / count limits, orphaned circuit limits, duplicate property names, missing or erased entities, multi-address modules collapsed to one address.")]
    public static string Check(ProjectSession session, LicenseGate license) {
        var denied = license.Check();
        if (denied != null) return denied;
        if (!session.IsOpen) return "No project is open. Call firecad_project_open first.";
        try {
            using var cn = session.Open();
            var sb = new StringBuilder("Project check: " + session.Describe() + "\n\n");
            // This local function hides System.IO.Path within the method, so Path(...) below
            // yields just the file name, or empty for null.
            static string Path(string? p) => System.IO.Path.GetFileName(p ?? "");

            Section(sb, "Panels with NO configured cards (originate nothing)", Rows(cn, @"
select isnull(p.EntityPropertyValue,'(no PNL)') , dt.PartNo, e.EntityHandle, d.Path from EntitiesTable e join DeviceTable dt on dt.DeviceId=e.DeviceId join Drawings d on d.DrawingId=e.DrawingId
left join EntityPropertiesTable p on p.DrawingId=e.DrawingId and p.EntityHandle=e.EntityHandle and p.EntityPropertyName='PNL'
where dt.PartTypeId=1 and isnull(e.IsErased,0)=0 and isnull(e.IsMissing,0)=0 and not exists (select 1 from AssemblyConfiguration a where a.DrawingId=e.DrawingId and a.EntityHandle=e.EntityHandle)"),
                r => $"{r[0]} {r[1]} handle {r[2]} on {Path(r[3])}");

            Section(sb, "Unconnected live devices, by part and drawing", Rows(cn, @"
select dt.PartNo, d.Path, count(*) from EntitiesTable e join DeviceTable dt on dt.DeviceId=e.DeviceId join Drawings d on d.DrawingId=e.DrawingId
where isnull(e.IsErased,0)=0 and isnull(e.IsMissing,0)=0 and dt.PartTypeId<>1 and not exists (select 1 from CircuitDevices cd where cd.DrawingId=e.DrawingId and cd.EntityHandle=e.EntityHandle)
group by dt.PartNo, d.Path order by count(*) desc"),
                r => $"{r[2]} x {r[0]} on {Path(r[1])}");

            // A limit of zero or less turns that test off. Totals come from each circuit's
            // non-origin members. A member without a DeviceTypes row still counts toward the
            // device total but adds nothing to the sums, because SUM skips NULL.
            Section(sb, "Circuits over a limit (alarm current, watts or device count)", Rows(cn, @"
select isnull(p.EntityPropertyValue,'?') + ' / ' + isnull(c.CircuitName,'?'), sum(dt.ReqdAlarmCurrent), c.CurrentLimit, sum(dt.ReqWatts), c.Watts, count(*), c.CircuitLimit
from Circuits c join CircuitDevices cd on cd.CircuitId=c.CircuitId and cd.IsOrigin=0 left join DeviceTypes dt on dt.DeviceTypeId=cd.DeviceTypeId
left join EntityPropertiesTable p on p.DrawingId=c.DrawingId and p.EntityHandle=c.EntityHandle and p.EntityPropertyName='PNL'
group by c.CircuitId, p.EntityPropertyValue, c.CircuitName, c.CurrentLimit, c.Watts, c.CircuitLimit
having (c.CurrentLimit>0 and sum(dt.ReqdAlarmCurrent)>c.CurrentLimit) or (c.Watts>0 and sum(dt.ReqWatts)>c.Watts) or (c.CircuitLimit>0 and count(*)>c.CircuitLimit)"),
                r => $"{r[0]}: {r[1]} A of {r[2]} A, {r[3]} W of {r[4]} W, {r[5]} devices of {r[6]}");

            // Covers the band above 80% up to and including the limit, so no circuit already
            // reported as over its current appears again. With a 0.5 A limit, a circuit drawing
            // 0.45 A is listed; at 0.55 A it appears only in the section above.
            Section(sb, "Circuits above 80% of alarm current (approaching limit)", Rows(cn, @"
select isnull(p.EntityPropertyValue,'?') + ' / ' + isnull(c.CircuitName,'?'), sum(dt.ReqdAlarmCurrent), c.CurrentLimit
from Circuits c join CircuitDevices cd on cd.CircuitId=c.CircuitId and cd.IsOrigin=0 left join DeviceTypes dt on dt.DeviceTypeId=cd.DeviceTypeId
left join EntityPropertiesTable p on p.DrawingId=c.DrawingId and p.EntityHandle=c.EntityHandle and p.EntityPropertyName='PNL'
group by c.CircuitId, p.EntityPropertyValue, c.CircuitName, c.CurrentLimit having c.CurrentLimit>0 and sum(dt.ReqdAlarmCurrent)>0.8*c.CurrentLimit and sum(dt.ReqdAlarmCurrent)<=c.CurrentLimit"),
                r => $"{r[0]}: {r[1]} A of {r[2]} A");

            // The count query always returns one row, so zeroText "0" makes a zero count print as
            // "none".
            Section(sb, "Orphaned CircuitLimits (circuit no longer exists; harmless until a re-insert collides)", Rows(cn,
                "select count(*) from CircuitLimits l where not exists (select 1 from Circuits c where c.CircuitId=l.CircuitId)"),
                r => r[0] + " rows", zeroText: "0");

            // Duplicates are counted per part, handle and property name over all entities, erased
            // or missing ones included.
            Section(sb, "Devices with duplicate property NAMES (only one shows on labels and reports)", Rows(cn, @"
select dt.PartNo, e.EntityHandle, p.EntityPropertyName, count(*) from EntityPropertiesTable p join EntitiesTable e on e.DrawingId=p.DrawingId and e.EntityHandle=p.EntityHandle join DeviceTable dt on dt.DeviceId=e.DeviceId
group by dt.PartNo, e.EntityHandle, p.EntityPropertyName having count(*)>1"),
                r => $"{r[0]} handle {r[1]}: '{r[2]}' x{r[3]}");

            Section(sb, "Entities flagged missing or erased (the next Validate purges their connections)", Rows(cn, @"
select dt.PartNo, sum(case when e.IsMissing=1 then 1 else 0 end), sum(case when e.IsErased=1 then 1 else 0 end) from EntitiesTable e join DeviceTable dt on dt.DeviceId=e.DeviceId
where isnull(e.IsMissing,0)=1 or isnull(e.IsErased,0)=1 group by dt.PartNo"),
                r => $"{r[0]}: {r[1]} missing, {r[2]} erased");

            // Joins placed SLC-type options to their part's AddressQuantity. Parts with more than
            // one address whose option has UseSubPointAddressing off or NULL are counted per part.
            Section(sb, "Multi-address parts whose placed SLC option has Apply Device Address Qty OFF (show one address)", Rows(cn, @"
select dt.PartNo, dt.AddressQuantity, count(*) from DeviceTypes o join EntitiesTable e on e.DrawingId=o.DrawingId and e.EntityHandle=o.EntityHandle join DeviceTable dt on dt.DeviceId=e.DeviceId join LimitTypes lt on lt.TypeId=o.TypeId
where lt.TypeName like 'SLC%' and dt.AddressQuantity>1 and isnull(o.UseSubPointAddressing,0)=0 group by dt.PartNo, dt.AddressQuantity"),
                r => $"{r[2]} x {r[0]} (address quantity {r[1]}); fix with firecad_set_address_qty");

            // Positions are rounded to one decimal before grouping, so coordinates that round to
            // the same tenth count as one point; 10.04 and 9.96 both become 10.0. Assemblies are
            // left out.
            Section(sb, "Devices stacked at the same point (usually an accidental duplicate placement)", Rows(cn, @"
select d.Path, round(e.LocX,1), round(e.LocY,1), count(*), string_agg(dt.PartNo + ' ' + e.EntityHandle, ', ')
from EntitiesTable e join DeviceTable dt on dt.DeviceId=e.DeviceId join Drawings d on d.DrawingId=e.DrawingId
where isnull(e.IsErased,0)=0 and isnull(e.IsMissing,0)=0 and dt.PartTypeId<>1
group by d.Path, round(e.LocX,1), round(e.LocY,1) having count(*)>1 order by count(*) desc"),
                r => $"{r[3]} at ({r[1]},{r[2]}) on {Path(r[0])}: {r[4]}");

            // Counts circuits with members that have no AssemblyConfigurationId and whose
            // originating entity is not an assembly, grouped by that entity's part.
            Section(sb, "Circuits originated by a device (not a panel card): fine, but panel-scoped reports may omit them", Rows(cn, @"
select dt.PartNo, count(*) from Circuits c join EntitiesTable e on e.DrawingId=c.DrawingId and e.EntityHandle=c.EntityHandle join DeviceTable dt on dt.DeviceId=e.DeviceId
where c.AssemblyConfigurationId is null and dt.PartTypeId<>1 and exists (select 1 from CircuitDevices cd where cd.CircuitId=c.CircuitId and cd.IsOrigin=0) group by dt.PartNo"),
                r => r[1] + " circuits from " + r[0]);
            return sb.ToString();
        } catch (Exception ex) {
            return "Check failed: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Refuses before touching any file when nothing is open or the database has no drawings. A
    /// blank out_path is passed as null, so SaveFile applies its own default location.
    /// </summary>
    [McpServerTool(Name = "firecad_project_save"),
     Description("FILE mode only: write the (possibly edited) project out as a new _edited.atpx next to the original, or to out_path. For the live FireCAD project, saving is done in FireCAD.")]
    public static string Save(ProjectSession session, LicenseGate license,
        [Description("Optional output path; default <name>_edited.atpx beside the original.")] string? out_path = null) {
        var denied = license.Check();
        if (denied != null) return denied;
        if (!session.IsOpen) return "No project is open.";
        if (!session.HasDrawings) return "Nothing to save: this is a device database, which is written directly - there is no .atpx to write out.";
        try { return session.SaveFile(string.IsNullOrWhiteSpace(out_path) ? null : out_path); }
        catch (Exception ex) { return "Save failed: " + ex.GetType().Name + ": " + ex.Message; }
    }

    // -- helpers ------------------------------------------------------------
    internal static void Section(StringBuilder sb, string title, List<string[]> rows, Func<string[], string> fmt, string? zeroText = null) {
        // Writes a heading, then at most 60 formatted rows and a count of the rest, then a blank
        // line. For example, 75 rows give 60 lines plus "- ... 15 more".
        sb.AppendLine($"## {title}");
        // zeroText lets a one-row count query report "none" when its first cell equals that text.
        if (rows.Count == 0 || (zeroText != null && rows.Count == 1 && rows[0][0] == zeroText)) sb.AppendLine("none");
        else {
            foreach (var r in rows.Take(60)) sb.AppendLine("- " + fmt(r));
            if (rows.Count > 60) sb.AppendLine($"- ... {rows.Count - 60} more");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Returns the first column of the first row through Fmt, so NULL or an empty result prints
    /// "NULL". It keeps the command's default timeout, while Rows sets 60 seconds.
    /// </summary>
    internal static string Scalar(SqlConnection cn, string sql, params SqlParameter[] ps) {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddRange(ps);
        return Fmt(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Reads every row into memory as strings before returning.
    /// </summary>
    internal static List<string[]> Rows(SqlConnection cn, string sql, params SqlParameter[] ps) {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = 60;
        cmd.Parameters.AddRange(ps);
        using var rd = cmd.ExecuteReader();
        var list = new List<string[]>();
        while (rd.Read())
            list.Add(Enumerable.Range(0, rd.FieldCount).Select(i => rd.IsDBNull(i) ? null! : Fmt(rd.GetValue(i))!).ToArray());
        return list;
    }

    /// Invariant-culture text for values coming out of SQL.
    internal static string Fmt(object? v) => v switch {
        null or DBNull => "NULL",
        decimal d => d.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture),
        double d => d.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture),
        DateTime t => t.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        byte[] b => $"<{b.Length} bytes>",
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// Keeps a table cell on one line and inside its column. Line breaks become spaces, pipes are
    /// escaped, and text over 160 characters is cut to 160 followed by "...".
    /// </summary>
    static string Cell(string s) {
        s = s.Replace("\r", " ").Replace("\n", " ").Replace("|", "\\|");
        return s.Length > 160 ? s[..160] + "..." : s;
    }
}
