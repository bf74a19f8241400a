/*
 * Exposes six MCP tools that each change one part of the open project database: device schedule
 * fields, a panel's PNL name, SLC address-quantity flags, the riser passthrough flag, and circuit
 * memberships added or removed. Each tool runs the same sequence: license check, session check,
 * input parsing, then a read of the current rows that becomes the text reply. A dry run returns at
 * that point. Otherwise the tool calls session.Backup on the rows it will touch, writes, and
 * appends session.AfterWriteAdvice. Exceptions from the database work come back as a 'Failed:'
 * string rather than being thrown. Only ConnectDevices groups its writes in a transaction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using AlriMex.Bridge.Project;
using Microsoft.Data.SqlClient;
using ModelContextProtocol.Server;

namespace AlriMex.Bridge.Tools;

/// <summary>
/// Single-dimension project edits. Every tool previews a dry run before writing, names what it changed,
/// and writes a backup of the rows it touches first.
/// </summary>
[McpServerToolType]
public static class ActionTools
{
    /// <summary>
    /// Returns null while the session reports an open project and the instruction text otherwise;
    /// callers test it with the `is { } guard` pattern, so any non-null string becomes the tool's
    /// whole reply.
    /// </summary>
    private static string? Guard(ProjectSession s) => s.IsOpen ? null
        : "No project is open. Call alrimex_project_open first.";

    /// <summary>
    /// Reads the matching DeviceTable rows with a count of live placements and reports their
    /// current four fields. On apply it backs up those rows and updates only the columns whose
    /// argument was non-null. An empty string is non-null, so passing "" clears that field rather
    /// than leaving it as it is.
    /// </summary>
    [McpServerTool(Name = "alrimex_set_device_fields"), Description(
        "Set the customer's standard Mounting / Box / Size / Trim on parts in this project (the project's "
        + "DeviceTable copy; these print on the device schedule and BOM). parts: '|'-separated exact part "
        + "numbers. Only the fields given are changed. dry_run=true shows the rows.")]
    public static string SetDeviceFields(
        ProjectSession session, LicenseGate license,
        [Description("Exact part numbers separated by '|', e.g. 'P2RL|P2WL'.")] string parts,
        [Description("Mounting text, e.g. 'C' or 'Ceiling'.")] string? mounting = null,
        [Description("Back box text.")] string? box = null,
        [Description("Size text.")] string? size = null,
        [Description("Trim text.")] string? trim = null,
        [Description("true = report only (default); false = apply.")] bool dry_run = true)
    {
        // A non-null string from the license gate or the session guard ends the call with that
        // text; the license is checked first, so its message wins when both checks fail.
        if (license.Check() is { } denied) return denied;
        if (Guard(session) is { } guard) return guard;
        // Splits on '|', trims each piece and drops empty ones, so 'P2RL| |P2WL|' yields two part
        // numbers; a null argument becomes an empty list and hits the check below.
        var list = (parts ?? "").Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (list.Length == 0) return "Give at least one part number.";
        // Each pair holds a fixed column name and the caller's value; the names come only from
        // these four literals, so they can be spliced into the UPDATE while the values travel as
        // parameters.
        var set = new List<(string Col, string Value)>();
        if (mounting != null) set.Add(("Mounting", mounting));
        if (box != null) set.Add(("Box", box));
        if (size != null) set.Add(("Size", size));
        if (trim != null) set.Add(("Trim", trim));
        if (set.Count == 0) return "Give at least one of mounting, box, size, trim.";
        try
        {
            using var cn = session.Open();
            // Builds one placeholder per part, so two parts give '@p0,@p1', with matching
            // SqlParameter objects; part numbers never enter the SQL text itself.
            var inList = string.Join(",", list.Select((_, i) => $"@p{i}"));
            var ps = list.Select((p, i) => new SqlParameter($"@p{i}", p)).ToArray();
            // Columns are read by position: 0 PartNo, 1 to 4 the current Mounting, Box, Size and
            // Trim, and 5 the number of non-erased entities placed from that DeviceTable row.
            var have = ProjectTools.Rows(cn, "select PartNo, Mounting, Box, Size, Trim, "
                + "(select count(*) from EntitiesTable e where e.DeviceId=d.DeviceId and isnull(e.IsErased,0)=0) "
                + $"from DeviceTable d where PartNo in ({inList})", ps);
            // When no row matches, nothing is backed up or written, even with dry_run=false.
            if (have.Count == 0) return "None of " + string.Join(", ", list)
                + " is in this project. Part numbers must match exactly (alrimex_project_query on DeviceTable to find them).";
            var sb = new StringBuilder(dry_run ? "DRY RUN. Would set " : "Set ")
                .Append(string.Join(", ", set.Select(s => $"{s.Col}='{s.Value}'"))).AppendLine(" on:");
            // Shows the values as they stand before the write, so the same lines serve as the
            // preview and as the record of what the apply replaced.
            foreach (var r in have) sb.AppendLine($"- {r[0]} (placed {r[5]}): now Mounting='{r[1]}' Box='{r[2]}' Size='{r[3]}' Trim='{r[4]}'");
            // Requested part numbers with no returned row are listed, compared without regard to
            // case; they don't stop the update of the part numbers that do exist.
            var missing = list.Where(p => !have.Any(r => string.Equals(r[0], p, StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Count > 0) sb.AppendLine($"Not in this project: {string.Join(", ", missing)}");
            // The dry run returns before any backup or write, so it leaves the database untouched.
            if (dry_run) { sb.AppendLine("\nCall again with dry_run=false to apply."); return sb.ToString(); }

            // The backup uses the same WHERE text and parameters as the update below, so it covers
            // exactly the rows about to change.
            var backup = session.Backup("set-device-fields", "DeviceTable", $"PartNo in ({inList})", ps);
            using var cmd = cn.CreateCommand();
            // Each changed column gets its own value parameter by position: with only mounting and
            // trim given, this becomes '[Mounting]=@v0, [Trim]=@v1'.
            cmd.CommandText = $"update DeviceTable set {string.Join(", ", set.Select((s, i) => $"[{s.Col}]=@v{i}"))} where PartNo in ({inList})";
            // Fresh SqlParameter copies are built because a SqlParameter can belong to only one
            // command's parameter collection, and ps was already handed to the read and the
            // backup.
            cmd.Parameters.AddRange(ps.Select(p => new SqlParameter(p.ParameterName, p.Value)).ToArray());
            for (var i = 0; i < set.Count; i++) cmd.Parameters.AddWithValue($"@v{i}", set[i].Value);
            // n is the number of rows the UPDATE affected, reported next to the backup location
            // and the session's advice for catalog changes.
            var n = cmd.ExecuteNonQuery();
            sb.AppendLine($"\nUpdated {n} part row(s). Backup: {backup}\n{session.AfterWriteAdvice("catalog")}");
            return sb.ToString();
        }
        catch (Exception e) { return "Failed: " + e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>
    /// Finds the single live entity with this handle that is linked to a DeviceTable row, then
    /// inserts or updates its PNL property on that entity's drawing. Handle and name are trimmed
    /// before every use, so the stored name never has outer spaces.
    /// </summary>
    [McpServerTool(Name = "alrimex_set_panel_name"), Description(
        "Name a placed panel: writes the PNL entity property that labels the panel and prefixes every "
        + "circuit it originates. Target by entity handle (from alrimex_project_status / "
        + "alrimex_inspect_panels). dry_run=true shows the current name.")]
    public static string SetPanelName(
        ProjectSession session, LicenseGate license,
        [Description("Entity handle of the panel.")] string handle,
        [Description("The name, e.g. 'FACP-1' or '#05'.")] string name,
        [Description("true = report only (default); false = apply.")] bool dry_run = true)
    {
        if (license.Check() is { } denied) return denied;
        if (Guard(session) is { } guard) return guard;
        // ProjectOnly is a further session check; any non-null text it returns becomes the reply,
        // as with the two checks above.
        if (session.ProjectOnly() is { } pv) return pv;
        if (string.IsNullOrWhiteSpace(handle) || string.IsNullOrWhiteSpace(name))
            return "handle and name are required.";
        try
        {
            using var cn = session.Open();
            // The inner join to DeviceTable means an entity without a device row counts as not
            // found; the columns are DrawingId, PartNo and PartTypeId.
            var ent = ProjectTools.Rows(cn, "select e.DrawingId, dt.PartNo, dt.PartTypeId from EntitiesTable e "
                + "join DeviceTable dt on dt.DeviceId=e.DeviceId where e.EntityHandle=@h and isnull(e.IsErased,0)=0",
                [new SqlParameter("@h", handle.Trim())]);
            if (ent.Count == 0) return $"No live entity with handle {handle}.";
            // More than one row means the handle is live on several drawings; the tool stops
            // rather than choose one, and points to a query that lists them.
            if (ent.Count > 1) return $"Handle {handle} exists on {ent.Count} drawings; this tool needs a unique handle (alrimex_project_query EntitiesTable to see them).";
            var drawing = Guid.Parse(ent[0][0]);
            // Reads the panel's PNL property rows by drawing and handle; whether any exist decides
            // between the insert and the update below.
            var existing = ProjectTools.Rows(cn, "select EntityPropertyValue, EntityPropertyId from EntityPropertiesTable "
                + "where DrawingId=@d and EntityHandle=@h and EntityPropertyName='PNL'",
                [new SqlParameter("@d", drawing), new SqlParameter("@h", handle.Trim())]);
            // Only the first existing PNL value is shown in the preview line.
            var sb = new StringBuilder($"{(dry_run ? "DRY RUN. " : "")}{ent[0][1]} (handle {handle}, part type {ent[0][2]}): "
                + $"current PNL = {(existing.Count == 0 ? "(none)" : "'" + existing[0][0] + "'")} -> '{name.Trim()}'\n");
            if (dry_run) { sb.AppendLine("Call again with dry_run=false to apply."); return sb.ToString(); }
            // The backup is taken with the same filter the update uses, and it is taken even when
            // no PNL row exists yet.
            var backup = session.Backup("set-panel-name", "EntityPropertiesTable",
                "DrawingId=@d and EntityHandle=@h and EntityPropertyName='PNL'",
                [new SqlParameter("@d", drawing), new SqlParameter("@h", handle.Trim())]);
            using var cmd = cn.CreateCommand();
            // With no PNL row, a new one is inserted with a fresh id, marked as an attribute and
            // with no label order; otherwise every PNL row of that entity on that drawing takes
            // the new value.
            cmd.CommandText = existing.Count == 0
                ? "insert into EntityPropertiesTable (EntityPropertyId, EntityPropertyName, EntityPropertyValue, IsAttribute, DrawingId, EntityHandle, LabelOrder) "
                  + "values (newid(), 'PNL', @v, 1, @d, @h, NULL)"
                : "update EntityPropertiesTable set EntityPropertyValue=@v where DrawingId=@d and EntityHandle=@h and EntityPropertyName='PNL'";
            cmd.Parameters.AddWithValue("@v", name.Trim());
            cmd.Parameters.AddWithValue("@d", drawing);
            cmd.Parameters.AddWithValue("@h", handle.Trim());
            // n counts the inserted or updated rows; the reply picks 'Inserted' or 'Updated' with
            // the same existing.Count test used for the command text.
            var n = cmd.ExecuteNonQuery();
            sb.AppendLine($"{(existing.Count == 0 ? "Inserted" : "Updated")} {n} row(s). Backup: {backup}\n{session.AfterWriteAdvice("properties")}");
            return sb.ToString();
        }
        catch (Exception e) { return "Failed: " + e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>
    /// Counts, previews and then sets UseSubPointAddressing on DeviceTypeTemplates and on placed
    /// DeviceTypes rows whose limit type name starts with 'SLC'. DeviceTypes rows without an entity
    /// handle are left alone. In the counts, NULL is read as false.
    /// </summary>
    [McpServerTool(Name = "alrimex_set_address_qty"), Description(
        "Turn 'Apply Device Address Qty' on (or off) for every SLC connection option in the project, both the project's "
        + "template rows and every placed device's own option row, so multi-address modules take their full address range. "
        + "dry_run=true reports counts.")]
    public static string SetAddressQty(
        ProjectSession session, LicenseGate license,
        [Description("true (default) to enable, false to disable.")] bool value = true,
        [Description("true = report only (default); false = apply.")] bool dry_run = true)
    {
        if (license.Check() is { } denied) return denied;
        if (Guard(session) is { } guard) return guard;
        try
        {
            using var cn = session.Open();
            // This subquery text is reused inside every statement below; LIKE 'SLC%' selects each
            // limit type whose name begins with SLC.
            const string slc = "select TypeId from LimitTypes where TypeName like 'SLC%'";
            // Scalar returns the count as text, and the null-forgiving operator relies on a count
            // query always yielding a row. toChange counts template rows whose flag, with NULL
            // read as 0, differs from the requested value.
            var templates = ProjectTools.Scalar(cn, $"select count(*) from DeviceTypeTemplates where TypeId in ({slc})")!;
            var toChange = ProjectTools.Scalar(cn, $"select count(*) from DeviceTypeTemplates where TypeId in ({slc}) and isnull(UseSubPointAddressing,0)<>@v",
                [new SqlParameter("@v", value)])!;
            // Placed option rows are the DeviceTypes rows tied to an entity handle; only those are
            // counted and later updated.
            var placedOpts = ProjectTools.Scalar(cn, $"select count(*) from DeviceTypes where TypeId in ({slc}) and EntityHandle is not null")!;
            var placedChange = ProjectTools.Scalar(cn, $"select count(*) from DeviceTypes where TypeId in ({slc}) and EntityHandle is not null and isnull(UseSubPointAddressing,0)<>@v",
                [new SqlParameter("@v", value)])!;
            // Lists each multi-address part (AddressQuantity above 1) with how many of its placed
            // option rows would change, largest count first; the columns are PartNo,
            // AddressQuantity and the count.
            var parts = ProjectTools.Rows(cn,
                "select dt.PartNo, dt.AddressQuantity, count(*) from DeviceTypes o join EntitiesTable e "
                + "on e.DrawingId=o.DrawingId and e.EntityHandle=o.EntityHandle join DeviceTable dt on dt.DeviceId=e.DeviceId\n"
                + $"where o.TypeId in ({slc}) and dt.AddressQuantity>1 and isnull(o.UseSubPointAddressing,0)<>@v group by dt.PartNo, dt.AddressQuantity order by count(*) desc",
                [new SqlParameter("@v", value)]);
            // The same counts appear in the apply reply, because they are measured before the
            // write and the update's own row count is never read.
            var sb = new StringBuilder($"{(dry_run ? "DRY RUN. " : "")}Apply Device Address Qty -> {value}: {toChange} of {templates} SLC template rows "
                + $"and {placedChange} of {placedOpts} placed SLC option rows would change.\n");
            if (parts.Count > 0)
            {
                sb.AppendLine("Multi-address parts affected:");
                foreach (var p in parts) sb.AppendLine($"- {p[2]} x {p[0]} (address quantity {p[1]})");
            }
            if (dry_run) { sb.AppendLine("\nCall again with dry_run=false to apply."); return sb.ToString(); }

            // Both tables are backed up with the filters the two updates use, before either update
            // runs; these filters carry no values, so no parameters are passed.
            var templatesBackup = session.Backup("set-address-qty", "DeviceTypeTemplates", $"TypeId in ({slc})");
            var deviceTypesBackup = session.Backup("set-address-qty", "DeviceTypes", $"TypeId in ({slc}) and EntityHandle is not null");
            using var cmd = cn.CreateCommand();
            // Both updates run as one command batch sharing the single @v parameter, so templates
            // and placed options end with the same flag.
            cmd.CommandText = $"update DeviceTypeTemplates set UseSubPointAddressing=@v where TypeId in ({slc}); "
                + $"update DeviceTypes set UseSubPointAddressing=@v where TypeId in ({slc}) and EntityHandle is not null;";
            cmd.Parameters.AddWithValue("@v", value);
            cmd.ExecuteNonQuery();
            sb.AppendLine($"\nApplied. Backups: {templatesBackup}, {deviceTypesBackup}\n{session.AfterWriteAdvice("connections")} Addresses recompute on Validate.");
            return sb.ToString();
        }
        catch (Exception e) { return "Failed: " + e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>
    /// Follows the read, preview, backup and update sequence of SetDeviceFields for the single
    /// pnl_AllowCrossTypePassthrough column, set to the bool value. Part numbers that match no row
    /// are not listed here; only the found rows appear.
    /// </summary>
    [McpServerTool(Name = "alrimex_set_riser_passthrough"), Description(
        "Turn 'Enable Riser Connection Features' (pnl_AllowCrossTypePassthrough) on or off for parts in this project, "
        + "so loads on circuits a module originates roll back onto the circuit feeding it. parts: '|'-separated exact part numbers.")]
    public static string SetRiserPassthrough(
        ProjectSession session, LicenseGate license,
        [Description("Exact part numbers separated by '|'.")] string parts,
        [Description("true (default) to enable.")] bool value = true,
        [Description("true = report only (default); false = apply.")] bool dry_run = true)
    {
        if (license.Check() is { } denied) return denied;
        if (Guard(session) is { } guard) return guard;
        var list = (parts ?? "").Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (list.Length == 0) return "Give at least one part number.";
        try
        {
            using var cn = session.Open();
            var inList = string.Join(",", list.Select((_, i) => $"@p{i}"));
            var ps = list.Select((p, i) => new SqlParameter($"@p{i}", p)).ToArray();
            // Columns: 0 PartNo, 1 the current flag (a NULL value is shown as 'NULL'), and 2 the
            // count of live placements.
            var have = ProjectTools.Rows(cn, "select PartNo, pnl_AllowCrossTypePassthrough, "
                + "(select count(*) from EntitiesTable e where e.DeviceId=d.DeviceId and isnull(e.IsErased,0)=0) "
                + $"from DeviceTable d where PartNo in ({inList})", ps);
            if (have.Count == 0) return "None of " + string.Join(", ", list) + " is in this project.";
            var sb = new StringBuilder($"{(dry_run ? "DRY RUN. " : "")}Enable Riser Connection Features -> {value}:\n");
            foreach (var r in have) sb.AppendLine($"- {r[0]} (placed {r[2]}): now {r[1] ?? "NULL"}");
            if (dry_run) { sb.AppendLine("\nCall again with dry_run=false to apply."); return sb.ToString(); }
            // The backup filter and parameters match the update, so it captures the rows being
            // changed.
            var backup = session.Backup("set-riser-passthrough", "DeviceTable", $"PartNo in ({inList})", ps);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"update DeviceTable set pnl_AllowCrossTypePassthrough=@v where PartNo in ({inList})";
            // Fresh parameter copies again, since each SqlParameter can sit in only one command's
            // collection.
            cmd.Parameters.AddRange(ps.Select(p => new SqlParameter(p.ParameterName, p.Value)).ToArray());
            cmd.Parameters.AddWithValue("@v", value);
            var n = cmd.ExecuteNonQuery();
            sb.AppendLine($"\nUpdated {n} row(s). Backup: {backup}\n{session.AfterWriteAdvice("catalog")} Then regenerate the report.");
            return sb.ToString();
        }
        catch (Exception e) { return "Failed: " + e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>
    /// Works in four stages. It resolves the circuit and the types it accepts, selects the device
    /// rows, puts them in wiring order, and builds a plan that gives each device an option row and
    /// a sequence number. Nothing is written until the plan is complete. After the two backups, all
    /// writes happen inside one transaction.
    /// </summary>
    [McpServerTool(Name = "alrimex_connect_devices"), Description(
        "Connect placed devices to a circuit, in a chosen WIRING ORDER. circuit is 'PANEL/CIRCUIT' "
        + "(e.g. 'FACP-1/N1', the PNL name and circuit name) or an exact CircuitId. Devices: by entity handles "
        + "('|'-separated; their order is the wiring order) or by part fragment + optional drawing fragment, "
        + "defaulting to UNCONNECTED devices of that part. order: 'given' (the handle order; default when handles "
        + "are passed), 'nearest' (greedy nearest-neighbour chain from where the circuit currently ends; default for "
        + "part_filter), 'x' or 'y' (by coordinate). order_like_circuit: 'PANEL/CIRCUIT' whose member order to mirror, "
        + "for the second side of speaker/strobes so the riser lines up. Each device must have a connection option of a "
        + "type the circuit accepts; a device whose option group offers the type is retyped to it (what Set Device "
        + "Circuits does); others are reported and skipped. Appends after the circuit's current last member. dry_run=true "
        + "shows the plan with the sequence numbers it would assign.")]
    public static string ConnectDevices(
        ProjectSession session, LicenseGate license,
        [Description("'PANEL/CIRCUIT' or a CircuitId GUID.")] string circuit,
        [Description("Entity handles separated by '|', in wiring order. Or omit and use part_filter.")] string? handles = null,
        [Description("Part-number fragment selecting unconnected devices to connect.")] string? part_filter = null,
        [Description("Drawing file-name fragment to restrict part_filter.")] string? drawing = null,
        [Description("Also connect devices already connected elsewhere (default false: only unconnected ones).")] bool include_connected = false,
        [Description("Wiring order: given | nearest | x | y. Default: given with handles, nearest with part_filter.")] string? order = null,
        [Description("Mirror the member order of this circuit ('PANEL/CIRCUIT' or CircuitId), "
            + "e.g. the strobe NAC when connecting the speaker side of the same devices.")] string? order_like_circuit = null,
        [Description("true = plan only (default); false = apply.")] bool dry_run = true)
    {
        if (license.Check() is { } denied) return denied;
        if (Guard(session) is { } guard) return guard;
        if (session.ProjectOnly() is { } pv) return pv;
        try
        {
            using var cn = session.Open();
            // circ is [CircuitId, CircuitName, panel name], so circ[2]/circ[1] prints as
            // PANEL/CIRCUIT in the messages below.
            var (circ, circErr) = Resolve(cn, circuit);
            if (circErr != null) return circErr;
            var circuitId = Guid.Parse(circ[0]);
            // Each CircuitLimits row names a type the circuit accepts, with its limit id and
            // quantity limit; accepted keeps the limit id, type id and type name in query order
            // for matching options.
            var limits = ProjectTools.Rows(cn, "select l.LimitId, l.TypeId, lt.TypeName, l.QuantityLimit from CircuitLimits l "
                + "join LimitTypes lt on lt.TypeId=l.TypeId where l.CircuitId=@c", [new SqlParameter("@c", circuitId)]);
            if (limits.Count == 0) return $"Circuit {circ[2]}/{circ[1]} accepts no types (no CircuitLimits rows); nothing can connect to it.";
            var accepted = limits.Select(l => (LimitId: Guid.Parse(l[0]), TypeId: Guid.Parse(l[1]), Name: l[2])).ToList();

            // resolve the device set
            List<string[]> devices = [];
            // Shared device query with columns by position: 0 DrawingId, 1 EntityHandle, 2
            // DeviceId, 3 PartNo, 4 drawing Path, 5 number of CircuitDevices rows for the entity,
            // 6 LocX and 7 LocY. Erased and missing entities are excluded.
            const string baseQ = "select e.DrawingId, e.EntityHandle, e.DeviceId, dt.PartNo, d.Path, "
                + "(select count(*) from CircuitDevices cd where cd.DrawingId=e.DrawingId and cd.EntityHandle=e.EntityHandle), "
                + "e.LocX, e.LocY from EntitiesTable e join DeviceTable dt on dt.DeviceId=e.DeviceId join Drawings d on d.DrawingId=e.DrawingId "
                + "where isnull(e.IsErased,0)=0 and isnull(e.IsMissing,0)=0 ";
            string[] handleArray = [];
            if (!string.IsNullOrWhiteSpace(handles))
            {
                // Handles become @h0, @h1 and so on; the query returns rows in database order, and
                // the wiring order is applied afterwards.
                handleArray = handles.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                var inList = string.Join(",", handleArray.Select((_, i) => $"@h{i}"));
                devices = ProjectTools.Rows(cn, baseQ + $"and e.EntityHandle in ({inList})",
                    handleArray.Select((h, i) => new SqlParameter($"@h{i}", h)).ToArray());
                // Handles that are not found stop the call only when none was found; otherwise the
                // found devices go on.
                var missing = handleArray.Where(h => !Found(devices, h)).ToList();
                if (missing.Count > 0 && devices.Count == 0)
                    return "None of the handles is a live device: " + string.Join(", ", missing);
            }
            else if (!string.IsNullOrWhiteSpace(part_filter))
            {
                // Part and drawing fragments are wrapped in % for a contains match. A blank
                // drawing passes NULL, so the '@dwg is null' branch turns that filter off. Rows
                // with PartTypeId 1 are left out.
                devices = ProjectTools.Rows(cn, baseQ + "and dt.PartNo like @p and (@dwg is null or d.Path like @dwg) and dt.PartTypeId<>1",
                    new SqlParameter("@p", "%" + part_filter + "%"),
                    new SqlParameter("@dwg", string.IsNullOrWhiteSpace(drawing) ? DBNull.Value : (object)("%" + drawing + "%")));
                // Column 5 is the membership count as text, so '0' keeps only devices on no
                // circuit at all; the handles path has no such filter.
                if (!include_connected) devices = devices.Where(d => d[5] == "0").ToList();
            }
            else return "Give handles or a part_filter.";
            if (devices.Count == 0) return "No matching live devices" + (include_connected ? "."
                : " that are unconnected (set include_connected=true to add devices already connected elsewhere).");

            // wiring order
            string orderNote;
            // When order_like_circuit is given, it takes precedence and the order argument is not
            // read.
            if (!string.IsNullOrWhiteSpace(order_like_circuit))
            {
                var (like, ourErr) = Resolve(cn, order_like_circuit);
                if (ourErr != null) return "order_like_circuit: " + ourErr;
                // devices on the reference circuit come in its member order; the rest follow in given order
                var seqOf = ProjectTools.Rows(cn, "select EntityHandle, MasterSequence from CircuitDevices where CircuitId=@c and IsOrigin=0",
                        new SqlParameter("@c", Guid.Parse(like[0])))
                    .Where(r => r[0] != null).GroupBy(r => r[0]!, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => int.Parse(g.First()[1] ?? "0"), StringComparer.OrdinalIgnoreCase);
                // seqOf maps each handle on the reference circuit's non-origin rows to its
                // MasterSequence, ignoring case, keeping the first row per handle and reading NULL
                // as 0. idx remembers each device row's current position for the tie-break.
                var idx = devices.Select((d, i) => (d, i)).ToDictionary(t => t.d, t => t.i);
                // Sorts by reference sequence, then by current position: if the reference holds A
                // at 3 and C at 1, devices [A, B, C] become [C, A, B], with B last at
                // int.MaxValue.
                devices = [.. devices.OrderBy(d => seqOf.TryGetValue(d[1] ?? "", out var s) ? s : int.MaxValue).ThenBy(d => idx[d])];
                // inSeq counts how many of the devices were found on the reference circuit, for
                // the order note in the reply.
                var inSeq = devices.Count(d => seqOf.ContainsKey(d[1] ?? ""));
                orderNote = $"order mirrors {like[2]}/{like[1]} ({inSeq} of {devices.Count} devices are on it; the rest follow in given order)";
            }
            else
            {
                // The default is 'given' when handles were passed and 'nearest' otherwise; the
                // value is trimmed and lower-cased, so ' X ' selects x.
                var how = (order ?? (handleArray.Length > 0 ? "given" : "nearest")).Trim().ToLowerInvariant();
                switch (how)
                {
                    case "given":
                        // the caller's handle order
                        if (handleArray.Length > 0)
                        {
                            // pos maps each handle to the index of its first appearance in the
                            // caller's list, ignoring case; devices whose handle is not in pos
                            // sort last. With part_filter, 'given' keeps the query order.
                            var pos = handleArray.Select((h, i) => (h, i)).GroupBy(t => t.h, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase);
                            devices = [.. devices.OrderBy(d => pos.TryGetValue(d[1] ?? "", out var p) ? p : int.MaxValue)];
                        }
                        orderNote = handleArray.Length > 0 ? "order as given" : "order as found (pass handles or order=nearest for a deliberate sequence)";
                        break;
                    // Ties on the main axis fall back to the other coordinate; coordinates that
                    // don't parse count as 0.
                    case "x": devices = [.. devices.OrderBy(d => Xv(d)).ThenBy(d => Yv(d))]; orderNote = "order by X, west to east"; break;
                    case "y": devices = [.. devices.OrderBy(d => Yv(d)).ThenBy(d => Xv(d))]; orderNote = "order by Y, south to north"; break;
                    case "nearest":
                        // The chain starts at the location of the circuit's non-origin member with
                        // the highest MasterSequence. When the circuit has none, it starts at the
                        // location of the circuit's own entity. When neither row exists, it starts
                        // at the first device's location.
                        var cur = ProjectTools.Rows(cn, "select top 1 e.LocX, e.LocY from CircuitDevices cd join EntitiesTable e "
                                + "on e.DrawingId=cd.DrawingId and e.EntityHandle=cd.EntityHandle where cd.CircuitId=@c and cd.IsOrigin=0 "
                                + "order by cd.MasterSequence desc", new SqlParameter("@c", circuitId)).FirstOrDefault()
                            ?? ProjectTools.Rows(cn, "select top 1 e.LocX, e.LocY from Circuits c join EntitiesTable e "
                                + "on e.DrawingId=c.DrawingId and e.EntityHandle=c.EntityHandle where c.CircuitId=@c",
                                new SqlParameter("@c", circuitId)).FirstOrDefault();
                        double cx = cur != null ? Num(cur[0]) : Xv(devices[0]);
                        double cy = cur != null ? Num(cur[1]) : Yv(devices[0]);
                        var remaining = devices.ToList();
                        var chained = new List<string[]>();
                        while (remaining.Count > 0)
                        {
                            // Each greedy step uses Manhattan distance |dx|+|dy|, and OrderBy is
                            // stable, so ties go to the earlier device. From (0,0) with (5,0),
                            // (1,1) and (6,1): (1,1) at 2 comes first. Then (5,0) and (6,1) tie at
                            // 5 and (5,0) wins, and (6,1) comes last.
                            var nextDev = remaining.OrderBy(d => Math.Abs(Xv(d) - cx) + Math.Abs(Yv(d) - cy)).First();
                            chained.Add(nextDev); remaining.Remove(nextDev); cx = Xv(nextDev); cy = Yv(nextDev);
                        }
                        devices = chained;
                        orderNote = cur != null ? "order: nearest-neighbour chain from the circuit's current end" : "order: nearest-neighbour chain from the first device";
                        break;
                    // An unknown order returns here, before any plan is built and before anything
                    // is written.
                    default: return "order must be given, nearest, x or y (got '" + order + "').";
                }
            }

            // Handles already on this circuit, origin row included, compared case-sensitively by
            // the default string comparer; matching devices are skipped in the plan.
            var members = ProjectTools.Rows(cn, "select EntityHandle from CircuitDevices where CircuitId=@c", new SqlParameter("@c", circuitId))
                .Select(r => r[0]).ToHashSet();
            // New members continue after the circuit's highest MasterSequence, or after 0 when it
            // has none. With a current maximum of 4, three planned devices get 5, 6 and 7.
            var nextSeq = int.Parse(ProjectTools.Scalar(cn, "select isnull(max(MasterSequence),0) from CircuitDevices where CircuitId=@c",
                new SqlParameter("@c", circuitId)) ?? "0");
            // firstSeq keeps the starting value for the messages. The groups map read next ties
            // each template that belongs to an option group to its row, first row per id, and
            // column 1 of that row is the group id used to find alternatives.
            var firstSeq = nextSeq;
            // templates that belong to an option group, by template id
            var groups = ProjectTools.Rows(cn, "select DeviceTypeTemplateId, DeviceTypeTemplateGroupId, TypeId, ReqdAlarmCurrent, "
                    + "ReqdStandbyCurrent, Description, MainCircuitTypeId from DeviceTypeTemplates where DeviceTypeTemplateGroupId is not null")
                .Where(r => r[0] != null).GroupBy(r => Guid.Parse(r[0]!))
                .ToDictionary(g => g.Key, g => g.First());

            var sb = new StringBuilder($"{(dry_run ? "DRY RUN. " : "")}Connect to {circ[2]}/{circ[1]} "
                + $"(accepts {string.Join(", ", accepted.Select(a => a.Name))}); wiring order continues from {firstSeq}; {orderNote}.\n");
            // Each entry carries the drawing, handle, DeviceId, part, the DeviceTypes option row
            // to use, the accepted limit and type, and Snap. Snap is null when the option already
            // has an accepted type; otherwise it is the template id to retype the option to.
            List<(Guid D, string H, Guid Dev, string Part, Guid Option, Guid LimitId, Guid TypeId, string LimName, string? Snap, int Seq)> plan = [];
            foreach (var d in devices)
            {
                var (drawingId, handle) = (Guid.Parse(d[0]), d[1]!);
                if (members.Contains(handle)) { sb.AppendLine($"- skip {d[3]} {handle}: already on this circuit"); continue; }
                // The entity's option rows, with columns 0 DeviceTypeId, 1 TypeId, 2
                // DeviceTypeTemplateId and 3 Description.
                var options = ProjectTools.Rows(cn, "select DeviceTypeId, TypeId, DeviceTypeTemplateId, Description from DeviceTypes "
                    + "where DrawingId=@d and EntityHandle=@h", new SqlParameter("@d", drawingId), new SqlParameter("@h", handle));
                // offered as is
                var direct = accepted.SelectMany(a => options, (a, o) => (a, o)).Where(t => t.o[1] != null && Guid.Parse(t.o[1]!) == t.a.TypeId).FirstOrDefault();
                // direct pairs accepted types with options, in CircuitLimits order and then option
                // order, and takes the first whose TypeId matches; with no match, the default
                // tuple has a null o. 'nextSeq += 1' both advances the counter and stores the new
                // value in the entry.
                if (direct.o != null)
                {
                    plan.Add((drawingId, handle, Guid.Parse(d[2]), d[3], Guid.Parse(direct.o[0]), direct.a.LimitId, direct.a.TypeId, direct.a.Name, null, nextSeq += 1));
                    sb.AppendLine($"- #{nextSeq} {d[3]} {handle} at ({Xv(d):F1},{Yv(d):F1}): option '{direct.o[3]}' [{direct.a.Name}]");
                    continue;
                }
                // else retype to an accepted alternative via the option's group
                (Guid LimitId, Guid TypeId, string TypeName, string[] O, string[] Snap)? pick = null;
                // Retype search: for each option whose template belongs to a group, load that
                // group's templates and take the first one whose TypeId is accepted. The first
                // option that yields a match ends the search.
                foreach (var o in options)
                {
                    if (o[2] == null || !groups.TryGetValue(Guid.Parse(o[2]!), out var here)) continue;
                    // Among alts, only column 0 (template id) and column 1 (TypeId) are used here;
                    // the other values are read again from the chosen template before the write.
                    var alts = ProjectTools.Rows(cn, "select DeviceTypeTemplateId, TypeId, ReqdAlarmCurrent, ReqdStandbyCurrent, Description, MainCircuitTypeId "
                        + "from DeviceTypeTemplates where DeviceTypeTemplateGroupId=@g", new SqlParameter("@g", Guid.Parse(here[1]!)));
                    // Accepted types are tried as AUX POWER, then NAC, then HORN, then the rest;
                    // the sort is stable, so the rest keep their CircuitLimits order.
                    foreach (var a in accepted.OrderBy(a => a.Name == "AUX POWER" ? 0 : a.Name == "NAC" ? 1 : a.Name == "HORN" ? 2 : 50))
                    {
                        var snap = alts.FirstOrDefault(s => s[1] != null && Guid.Parse(s[1]!) == a.TypeId);
                        if (snap != null) { pick = (a.LimitId, a.TypeId, a.Name, o, snap); break; }
                    }
                    if (pick != null) break;
                }
                // A device with neither a direct nor a group match gets no plan entry and no
                // sequence number, so the numbers of the planned devices stay consecutive.
                if (pick == null)
                {
                    sb.AppendLine($"- SKIP {d[3]} {handle}: no connection option of an accepted type (has: {string.Join(", ", options.Select(o => o[3]))})");
                    continue;
                }
                // The plan records only the target template id in Snap; the values copied onto the
                // option row come from the snapshot read just before the transaction.
                plan.Add((drawingId, handle, Guid.Parse(d[2]), d[3], Guid.Parse(pick.Value.O[0]), pick.Value.LimitId, pick.Value.TypeId, pick.Value.TypeName, pick.Value.Snap[0], nextSeq += 1));
                sb.AppendLine($"- #{nextSeq} {d[3]} {handle} at ({Xv(d):F1},{Yv(d):F1}): option '{pick.Value.O[3]}' RETYPED to [{pick.Value.TypeName}] (its group offers it)");
            }
            // The skipped count covers devices already on the circuit and devices with no
            // acceptable option: with firstSeq 4 and three entries, the range reads #5..#7.
            sb.AppendLine($"\n{plan.Count} device(s) to connect in the order above (#{firstSeq + 1}..#{nextSeq}), {devices.Count - plan.Count} skipped.");
            // When nothing is planned, the call returns without any backup or write, even with
            // dry_run=false; the hint to apply appears only when there is something to apply.
            if (dry_run || plan.Count == 0) { if (plan.Count > 0) sb.AppendLine("Call again with dry_run=false to apply."); return sb.ToString(); }

            // Backs up every CircuitDevices row of the circuit, not only the new ones, and the
            // option rows of all planned devices. The option ids are values from Guid.Parse,
            // written into the filter as quoted literals.
            var membershipsBackup = session.Backup("connect-devices", "CircuitDevices", "CircuitId=@c", [new SqlParameter("@c", circuitId)]);
            var optionsBackup = session.Backup("connect-devices", "DeviceTypes", "DeviceTypeId in (" + string.Join(",", plan.Select(p => $"'{p.Option}'")) + ")");
            // Retype snapshots are read before the transaction opens, since these reads are not enlisted in it.
            var snaps = plan.Where(p => p.Snap != null).Select(p => p.Snap!).Distinct().ToDictionary(s => s,
                s => ProjectTools.Rows(cn, "select ReqdAlarmCurrent, ReqdStandbyCurrent, Description, MainCircuitTypeId from DeviceTypeTemplates where DeviceTypeTemplateId=@s",
                    new SqlParameter("@s", Guid.Parse(s))));
            // The retype updates and the inserts commit together at the end. If any command
            // throws, disposal of the uncommitted transaction rolls it back and the catch returns
            // the error.
            using var tx = cn.BeginTransaction();
            foreach (var p in plan)
            {
                if (p.Snap != null)
                {
                    // retype the device's option to the accepted type's snapshot (Set Device Circuits' mechanism)
                    var snap = snaps[p.Snap];
                    using var u = cn.CreateCommand();
                    // SqlClient refuses to run a command on a connection with a pending local
                    // transaction unless its Transaction is set, so each command is enlisted here.
                    u.Transaction = tx;
                    // Points the option row at the accepted type and template, and copies the
                    // template's currents, description and main circuit type onto it. An empty
                    // template description passes NULL, which isnull turns into keeping the
                    // current Description.
                    u.CommandText = "update DeviceTypes set TypeId=@t, DeviceTypeTemplateId=@s, ReqdAlarmCurrent=@a, ReqdStandbyCurrent=@b, "
                        + "Description=isnull(@desc, Description), MainCircuitTypeId=@m where DeviceTypeId=@o";
                    u.Parameters.AddWithValue("@t", p.TypeId);
                    u.Parameters.AddWithValue("@s", Guid.Parse(p.Snap));
                    u.Parameters.AddWithValue("@o", p.Option);
                    // A missing snapshot row or a NULL column becomes DBNull; the currents are
                    // parsed as decimals with the invariant culture, so '0.5' reads the same on
                    // any machine locale.
                    u.Parameters.AddWithValue("@a", snap.Count > 0 && snap[0][0] != null ? decimal.Parse(snap[0][0]!, System.Globalization.CultureInfo.InvariantCulture) : DBNull.Value);
                    u.Parameters.AddWithValue("@b", snap.Count > 0 && snap[0][1] != null ? decimal.Parse(snap[0][1]!, System.Globalization.CultureInfo.InvariantCulture) : DBNull.Value);
                    u.Parameters.AddWithValue("@desc", (object?)(snap.Count > 0 && !string.IsNullOrEmpty(snap[0][2]) ? snap[0][2] : DBNull.Value));
                    u.Parameters.AddWithValue("@m", snap.Count > 0 && snap[0][3] != null ? Guid.Parse(snap[0][3]!) : DBNull.Value);
                    u.ExecuteNonQuery();
                }
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                // The new membership row gets a fresh id, Sequence 0, not origin, not end of line,
                // no length or address override, no address and no branch; MasterSequence carries
                // the planned wiring order.
                cmd.CommandText = "insert into CircuitDevices (DrawingId, EntityHandle, CircuitDeviceId, DeviceTypeId, Sequence, IsOrigin, IsEol, CircuitId, "
                    + "LimitId, TypeId, DeviceId, MasterSequence, OverrideLength, PrevLength, OverideAddress, Address, BranchNo, BranchCircuitDeviceId)\n"
                    + "values (@d, @h, newid(), @o, 0, 0, 0, @c, @l, @t, @dev, @seq, 0, 0, 0, NULL, NULL, NULL)";
                cmd.Parameters.AddWithValue("@d", p.D);
                cmd.Parameters.AddWithValue("@h", p.H);
                cmd.Parameters.AddWithValue("@o", p.Option);
                cmd.Parameters.AddWithValue("@c", circuitId);
                cmd.Parameters.AddWithValue("@l", p.LimitId);
                cmd.Parameters.AddWithValue("@t", p.TypeId);
                cmd.Parameters.AddWithValue("@dev", p.Dev);
                cmd.Parameters.AddWithValue("@seq", p.Seq);
                cmd.ExecuteNonQuery();
            }
            // Commits the retypes and memberships as one unit; the reply below is built only after
            // the commit succeeds.
            tx.Commit();
            sb.AppendLine($"Connected {plan.Count} device(s). Backups: {membershipsBackup}; {optionsBackup}\n{session.AfterWriteAdvice("connections")}");
            return sb.ToString();
        }
        catch (Exception e) { return "Failed: " + e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>
    /// Resolves the optional circuit, then builds one WHERE clause over CircuitDevices that always
    /// includes IsOrigin=0. The same clause serves the preview query, the backup and the delete, so
    /// all three see the same rows.
    /// </summary>
    [McpServerTool(Name = "alrimex_disconnect_devices"), Description(
        "Remove devices from a circuit (their non-origin CircuitDevices rows). Target by handles "
        + "('|'-separated) and optionally a circuit ('PANEL/CIRCUIT' or CircuitId) to limit which membership is "
        + "removed; without a circuit, every membership of those devices goes. Never removes a panel's own origin row. "
        + "dry_run=true lists them.")]
    public static string DisconnectDevices(
        ProjectSession session, LicenseGate license,
        [Description("Entity handles separated by '|'.")] string handles,
        [Description("Optional 'PANEL/CIRCUIT' or CircuitId.")] string? circuit = null,
        [Description("true = report only (default); false = apply.")] bool dry_run = true)
    {
        if (license.Check() is { } denied) return denied;
        if (Guard(session) is { } guard) return guard;
        if (session.ProjectOnly() is { } pv) return pv;
        // Handles are split, trimmed and emptied of blanks as in the other tools; a null argument
        // yields an empty list and the message below.
        var list = (handles ?? "").Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (list.Length == 0) return "Give at least one handle.";
        try
        {
            using var cn = session.Open();
            Guid? circuitId = null;
            if (!string.IsNullOrWhiteSpace(circuit))
            {
                // A GUID is used as given; if it names no circuit, the query below finds no rows
                // and the reply is 'No non-origin memberships match.' A name is matched exactly on
                // PNL value and CircuitName.
                if (Guid.TryParse(circuit, out var g)) circuitId = g;
                else
                {
                    // Splits at the first slash only, so 'FACP-1/N1/A' gives panel 'FACP-1' and
                    // circuit 'N1/A'; a spec without '/' runs no lookup and returns 'Circuit not
                    // found.'
                    var parts = circuit.Split('/', 2, StringSplitOptions.TrimEntries);
                    var hit = parts.Length == 2 ? ProjectTools.Rows(cn, "select c.CircuitId from Circuits c join EntityPropertiesTable p "
                            + "on p.DrawingId=c.DrawingId and p.EntityHandle=c.EntityHandle and p.EntityPropertyName='PNL' "
                            + "where p.EntityPropertyValue=@pnl and c.CircuitName=@n", new SqlParameter("@pnl", parts[0]), new SqlParameter("@n", parts[1]))
                            : [];
                    if (hit.Count != 1) return hit.Count == 0 ? "Circuit not found." : "Ambiguous circuit name; pass the CircuitId.";
                    circuitId = Guid.Parse(hit[0][0]);
                }
            }
            var inList = string.Join(",", list.Select((_, i) => $"@h{i}"));
            var ps = list.Select((h, i) => new SqlParameter($"@h{i}", h)).ToList();
            // Two handles with a circuit give 'EntityHandle in (@h0,@h1) and IsOrigin=0 and
            // CircuitId=@c'; without a circuit, each non-origin membership of those handles
            // matches.
            var where = $"EntityHandle in ({inList}) and IsOrigin=0" + (circuitId != null ? " and CircuitId=@c" : "");
            if (circuitId != null) ps.Add(new SqlParameter("@c", circuitId.Value));
            // The preview joins Circuits, which also has EntityHandle and CircuitId columns, so
            // the Replace calls qualify the bare names in the shared clause with cd. for this
            // query only.
            var rows = ProjectTools.Rows(cn, "select cd.EntityHandle, c.CircuitName, dt.PartNo from CircuitDevices cd "
                + "join Circuits c on c.CircuitId=cd.CircuitId join DeviceTable dt on dt.DeviceId=cd.DeviceId where "
                + where.Replace("EntityHandle", "cd.EntityHandle").Replace("IsOrigin", "cd.IsOrigin").Replace(" CircuitId", " cd.CircuitId"), [.. ps]);
            // When nothing matches, the call ends here with no backup and no delete.
            if (rows.Count == 0) return "No non-origin memberships match.";
            var sb = new StringBuilder($"{(dry_run ? "DRY RUN. Would remove" : "Removed")} {rows.Count} membership(s):\n");
            foreach (var r in rows) sb.AppendLine($"- {r[2]} {r[0]} from {r[1]}");
            if (dry_run) { sb.AppendLine("\nCall again with dry_run=false to apply."); return sb.ToString(); }
            // The backup and the delete each get fresh copies of the parameters built from ps, so
            // both use the same values as the preview.
            var backup = session.Backup("disconnect-devices", "CircuitDevices", where, ps.Select(p => new SqlParameter(p.ParameterName, p.Value)));
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"delete from CircuitDevices where {where}";
            cmd.Parameters.AddRange([.. ps.Select(p => new SqlParameter(p.ParameterName, p.Value))]);
            // The delete's row count is not read; the count in the reply's first line is the one
            // the preview measured just before.
            cmd.ExecuteNonQuery();
            sb.AppendLine($"\nBackup: {backup}\n{session.AfterWriteAdvice("connections")}");
            return sb.ToString();
        }
        catch (Exception e) { return "Failed: " + e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>
    /// Maps a circuit spec to [CircuitId, CircuitName, panel name], or to an error message with an
    /// empty row; callers check Err first. A GUID is looked up directly, and the panel name is '?'
    /// when the circuit's entity has no PNL property.
    /// </summary>
    private static (string[] Row, string? Err) Resolve(SqlConnection cn, string spec)
    {
        if (Guid.TryParse(spec, out var id))
        {
            var r = ProjectTools.Rows(cn, "select c.CircuitId, c.CircuitName, isnull(p.EntityPropertyValue,'?') from Circuits c "
                    + "left join EntityPropertiesTable p on p.DrawingId=c.DrawingId and p.EntityHandle=c.EntityHandle "
                    + "and p.EntityPropertyName='PNL' where c.CircuitId=@id", new SqlParameter("@id", id)).FirstOrDefault();
            return r != null ? (r, null) : ([], $"No circuit with id {spec}.");
        }
        // A name spec splits at the first slash into panel and circuit, both trimmed, and both
        // must match exactly.
        var parts = spec.Split('/', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2) return ([], $"'{spec}' must be 'PANEL/CIRCUIT' (e.g. 'FACP-1/N1') or a CircuitId.");
        var rows = ProjectTools.Rows(cn, "select c.CircuitId, c.CircuitName, p.EntityPropertyValue from Circuits c "
                + "join EntityPropertiesTable p on p.DrawingId=c.DrawingId and p.EntityHandle=c.EntityHandle and p.EntityPropertyName='PNL'\n"
                + "where p.EntityPropertyValue=@pnl and c.CircuitName=@name",
                new SqlParameter("@pnl", parts[0]), new SqlParameter("@name", parts[1]));
        if (rows.Count == 0) return ([], $"No circuit '{parts[1]}' on a panel named '{parts[0]}'. "
                + "alrimex_project_status lists panel names; alrimex_project_query Circuits for circuit names.");
        // Several circuits can share a panel and circuit name, so the call refuses and lists their
        // ids for the caller to pass one.
        if (rows.Count > 1) return ([], $"{rows.Count} circuits named '{parts[1]}' on panel '{parts[0]}' (several loop cards name theirs the same). "
                + "Use the CircuitId: " + string.Join(", ", rows.Select(r => r[0])));
        return (rows[0], null);
    }

    /// <summary>
    /// Matches a handle against column 1 of the shared device query, ignoring case.
    /// </summary>
    private static bool Found(List<string[]> devices, string handle) => devices.Any(d => string.Equals(d[1], handle, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Xv and Yv read columns 6 and 7 of the shared device query, and Num reads a single value.
    /// Text that is null or does not parse as a number in the invariant culture becomes 0, so such
    /// devices sort and chain as if they sat at the origin.
    /// </summary>
    private static double Xv(string[] d) => double.TryParse(d[6], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    private static double Yv(string[] d) => double.TryParse(d[7], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    private static double Num(string s) => double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
}
