/*
 * Moves placed devices in the project database from one connection option to another template of
 * the same option group. It checks the license and the open session, resolves an optional drawing
 * and an optional 'PNL/CKT' circuit, then queries live entities that match handles, part number,
 * circuit and drawing. For each device it reads its option rows (DeviceTypes) and the templates of
 * each row's group. With no new value it lists them; otherwise it keeps the templates that meet
 * every given criterion, and drops rows that are locked, ambiguous or whose circuit would refuse a
 * type change. A dry run reports the plan. A real run backs up the affected rows, then in one
 * transaction copies the template's shared columns onto each row and retypes its circuit
 * connections, editing the report lines when rows turn out locked at write time.
 */
using System.ComponentModel;
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using ModelContextProtocol.Server;
using AlriMex.Bridge.Project;

namespace AlriMex.Bridge.Tools;

// Main-DB changes to devices the user has already laid out and wired: move a
// placed device up or down within its option group (speaker tap, strobe
// candela, or the type and text an option carries). Same group only.
[McpServerToolType]
public static class OptionTools
{
    /// <summary>
    /// Gives the session's ProjectOnly result when a project is open, otherwise a message; callers
    /// stop on any non-null result, so null means go on.
    /// </summary>
    static string Guard(ProjectSession s) => s.IsOpen ? s.ProjectOnly() : "No project is open. Call firecad_project_open first.";

    /// <summary>
    /// Every early exit returns report text rather than throwing, and the catch at the end turns
    /// any exception into a "Failed:" line, so the caller always gets a string.
    /// </summary>
    [McpServerTool(Name = "firecad_set_device_option"),
     Description("Pick the connection option a placed device uses: speaker tap by watts (e.g. 1), strobe candela (e.g. 30), a type such as 'AUDIO 70.7v' when the group offers several, or text from the option description ('24 FWR'). Target devices by handles ('|'-separated), part_filter (exact part number) or circuit ('PNL/CKT', every device on it), several to narrow; optionally one drawing (a copied drawing repeats handles). With no criteria it lists each device's current option and the alternatives. Same-group changes only, as in Set Device Circuits; a change of circuit type is applied only if the circuit the device is on accepts it. dry_run=true shows the plan. It works on the project database, so it reaches every drawing; inside FireCAD, a change to the open drawing alone goes to firecad_drawing_set_circuit_options.")]
    public static string SetDeviceOption(ProjectSession session, LicenseGate license,
        [Description("Entity handles separated by '|'.")] string? handles = null,
        [Description("Exact part number; every live placement of it (or those on 'circuit').")] string? part_filter = null,
        [Description("'PNL/CKT' (panel name / circuit name): the devices connected on that circuit (all of them alone, or those matching handles/part_filter), and the option group that feeds it.")] string? circuit = null,
        [Description("Optional drawing file name or path, e.g. 'fa drawing 2.dwg' (a fragment if only one drawing has it): only devices on that drawing. Give it with handles whenever the project has a copied drawing, which carries the same handles.")] string? drawing = null,
        [Description("Speaker tap in watts, e.g. 1 or 0.5.")] double? watts = null,
        [Description("Strobe candela, e.g. 15, 30, 75, 110.")] double? candela = null,
        [Description("Circuit type name the option must carry, e.g. 'AUDIO 70.7v', 'NAC'.")] string? type = null,
        [Description("Text the option description must contain, e.g. '24 FWR' or 'TEMPORAL HIGH'.")] string? description = null,
        [Description("true = report only (default); false = apply.")] bool dry_run = true)
    {
        string? stop;
        // The license is checked before the session, so an unlicensed call never touches the
        // project.
        if ((stop = license.Check()) != null) return stop;
        if ((stop = Guard(session)) != null) return stop;
        // noCriteria means no device target was given; noNew means no new value was given, which
        // turns the call into a listing marked DRY RUN whatever dry_run says.
        var noCriteria = string.IsNullOrWhiteSpace(handles) && string.IsNullOrWhiteSpace(part_filter) && string.IsNullOrWhiteSpace(circuit);
        var noNew = watts is null && candela is null && string.IsNullOrWhiteSpace(type) && string.IsNullOrWhiteSpace(description);
        try
        {
            using var cn = session.Open();
            // Row values arrive as strings, so IsRemoved counts as true only when it reads "True"
            // or "1"; isnull turns a null into 0, which means not removed.
            var drawings = ProjectTools.Rows(cn, "select DrawingId, Path, isnull(IsRemoved,0) from Drawings")
                .Select(r => new DrawingScope.Drawing(Guid.Parse(r[0]), r[1], r[2] is "True" or "1")).ToList();
            // Maps DrawingId to drawing name so each report line can say which drawing a device is
            // on.
            var names = drawings.ToDictionary(d => d.DrawingId, d => d.Name);
            DrawingScope.Drawing? only = null;
            if (!string.IsNullOrWhiteSpace(drawing))
            {
                // Resolve gives either one drawing or error text; the error is returned as it
                // stands.
                var (drw, err) = DrawingScope.Resolve(drawings, drawing);
                if (err != null) return err;
                only = drw;
            }
            // This runs after the drawing is resolved, so a bad drawing argument is reported
            // first, and the list of parts offering a choice is narrowed to that drawing.
            if (noCriteria) return "Give handles, part_filter or circuit. Parts with a choice of option" + (only != null ? " on " + only.Name : "") + ": " + PartsWithAChoice(cn, only?.DrawingId, null) + ".";
            Guid? circuitId = null;
            string? circuitWhere = null;
            var newOptIds = new Dictionary<Guid, Guid>();
            if (!string.IsNullOrWhiteSpace(circuit))
            {
                // Splits at the first '/' only, so 'P1/A1/X' gives panel 'P1' and circuit 'A1/X';
                // text with no '/' yields one part and is refused.
                var parts = circuit.Split('/', 2, StringSplitOptions.TrimEntries);
                if (parts.Length != 2) return "circuit must be 'PNL/CKT', e.g. 'P1/A1-70'.";
                // The panel is matched through the entity's PNL property. With a drawing, a
                // circuit qualifies if it lives on that drawing or has a non-origin device on it.
                // Asking for top 2 is enough to tell one match from several.
                var c = ProjectTools.Rows(cn, @"select top 2 c.CircuitId from Circuits c join EntityPropertiesTable p on p.DrawingId=c.DrawingId and p.EntityHandle=c.EntityHandle and p.EntityPropertyName='PNL'
where p.EntityPropertyValue=@p and c.CircuitName=@c and (@dw is null or c.DrawingId=@dw or exists (select 1 from CircuitDevices cd where cd.CircuitId=c.CircuitId and cd.DrawingId=@dw and cd.IsOrigin=0))",
                    new SqlParameter("@p", parts[0]), new SqlParameter("@c", parts[1]), new SqlParameter("@dw", SqlDbType.UniqueIdentifier) { Value = (object?)only?.DrawingId ?? DBNull.Value });
                if (c.Count == 0) return $"No circuit {circuit}{(only != null ? " on " + only.Name : "")} (firecad_inspect_circuits lists them).";
                if (c.Count > 1) return $"{circuit} matches more than one circuit{(only == null ? "; add drawing to pick one" : "")}, or use firecad_project_query to pick the CircuitId.";
                // From here on the circuit counts only when exactly one row matched.
                circuitId = Guid.Parse(c[0][0]);
                circuitWhere = circuit;
                foreach (var l in ProjectTools.Rows(cn, "select TypeId, LimitId from CircuitLimits where CircuitId=@c and TypeId is not null",
                    new SqlParameter("@c", circuitId)))
                    newOptIds[Guid.Parse(l[0])] = Guid.Parse(l[1]);
            }

            // Every query starts by excluding erased and missing entities; a null flag counts as 0
            // through isnull.
            var where = new StringBuilder("isnull(e.IsErased,0)=0 and isnull(e.IsMissing,0)=0");
            var ps = new List<SqlParameter>();
            if (!string.IsNullOrWhiteSpace(handles))
            {
                // Each handle becomes its own parameter, so 'A1| B2' yields @h0='A1' and @h1='B2';
                // empty pieces are dropped.
                var hs = handles.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                where.Append(" and e.EntityHandle in (" + string.Join(",", hs.Select((_, i) => $"@h{i}")) + ")");
                ps.AddRange(hs.Select((h, i) => new SqlParameter($"@h{i}", h)));
            }
            // Part numbers are trimmed on both sides before the exact compare, so stored padding
            // does not block a match.
            if (!string.IsNullOrWhiteSpace(part_filter)) { where.Append(" and ltrim(rtrim(dt.PartNo))=@pf"); ps.Add(new SqlParameter("@pf", part_filter.Trim())); }
            // Only non-origin rows in CircuitDevices count as being connected on the circuit.
            if (circuitId is not null) { where.Append(" and exists (select 1 from CircuitDevices cd where cd.DrawingId=e.DrawingId and cd.EntityHandle=e.EntityHandle and cd.CircuitId=@ck and cd.IsOrigin=0)"); ps.Add(new SqlParameter("@ck", circuitId)); }
            if (only != null) { where.Append(" and e.DrawingId=@dwg"); ps.Add(new SqlParameter("@dwg", only.DrawingId)); }
            // The order by part, then handle, then drawing keeps the report grouped by part
            // number.
            var match = ProjectTools.Rows(cn, $"select e.DrawingId, e.EntityHandle, dt.PartNo from EntitiesTable e join DeviceTable dt on dt.DeviceId=e.DeviceId where {where} order by dt.PartNo, e.EntityHandle, e.DrawingId", ps.ToArray());
            // When a circuit was named, the empty result lists every part connected on it
            // (anyOption=true), or says the circuit has nothing on it at all.
            if (match.Count == 0 && circuitId is not null)
            {
                var parts = PartsWithAChoice(cn, only?.DrawingId, circuitId, true);
                return parts == "none"
                    ? $"Nothing is connected on {circuitWhere}{(only != null ? " on " + only.Name : "")}."
                    : $"No live placed device matches on {circuitWhere}{(only != null ? " on " + only.Name : "")}. Parts on it: {parts}.";
            }
            if (match.Count == 0) return $"No live placed device matches{(only != null ? " on " + only.Name : "")}.";
            // The call refuses more than 400 matches before any per-device query runs.
            if (match.Count > 400) return $"{match.Count} devices match; narrow it with a circuit or handles (400 max per call).";

            Guid? typeWanted = null;
            if (!string.IsNullOrWhiteSpace(type))
            {
                // The type name must match exactly after trimming; if several rows carry the name,
                // the first one returned is used.
                var t = ProjectTools.Rows(cn, "select TypeId from LimitTypes where TypeName=@t", new SqlParameter("@t", type.Trim()));
                if (t.Count == 0) return $"No circuit type named '{type}' in this project (firecad_project_query: select TypeName from LimitTypes).";
                typeWanted = Guid.Parse(t[0][0]);
            }
            // The swap copies every column the option row shares with its template,
            // bar the row's own identity, placement and lock columns.
            var cols = ProjectTools.Rows(cn, @"select c1.COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS c1 join INFORMATION_SCHEMA.COLUMNS c2 on c2.TABLE_NAME='DeviceTypeTemplates' and c2.COLUMN_NAME=c1.COLUMN_NAME
where c1.TABLE_NAME='DeviceTypes' and c1.COLUMN_NAME not in ('DeviceTypeId','DeviceId','EntityHandle','DrawingId','AssemblyConfigurationId','IsHidden','IsLocked')")
                .Select(r => r[0]).ToList();

            // Listing mode (noNew) and dry runs share the DRY RUN prefix.
            var rep = new StringBuilder(dry_run || noNew ? "DRY RUN. " : "");
            var scope = DrawingScope.Scope(match.Select(e => Guid.Parse(e[0])), names);
            rep.AppendLine(noNew
                ? $"Connection options of {match.Count} device(s){(circuitWhere != null ? " on " + circuitWhere : "")} {scope}:"
                : $"Set option{(watts is null ? "" : $" {watts:0.##} W")}{(candela is null ? "" : $" {candela:0.#} cd")}{(type is null ? "" : $" [{type}]")}{(description is null ? "" : $" '{description}'")} on {match.Count} device(s){(circuitWhere != null ? " on " + circuitWhere : "")} {scope}:");
            // A handle on more than one drawing (a copied drawing repeats them) acts on each of them.
            if (only is null && !string.IsNullOrWhiteSpace(handles))
            {
                // Groups the matched (drawing, handle) pairs and returns the handles that occur on
                // more than one drawing; this is only checked when handles were given with no
                // drawing.
                var dup = DrawingScope.RepeatedHandles(match.Select(e => (Guid.Parse(e[0]), e[1])));
                if (dup is { Count: > 0 })
                    rep.AppendLine($"NOTE: handle(s) {string.Join(", ", dup)} are on more than one drawing (a copied drawing keeps its handles); this call covers each of them. Add drawing to change one drawing only.");
            }

            // Each planned change keeps both option and type ids, plus the exact report line and
            // its "from" text, so the line can be swapped for a SKIP line if the write finds the
            // row locked.
            var changes = new List<(Guid oldO, Guid newO, Guid oldT, Guid newT, string handle, string part, Guid drw, (string Report, string From) Text)>(); // oldO's type T1 -> newO's type T2
            // latest holds listing keys already printed; locked collects locked rows for the
            // closing note in listing mode.
            var unchangedCount = 0; var skippedCount = 0; var lockedCount = 0; var latest = new HashSet<string>(); var locked = new List<string>();
            foreach (var e in match)
            {
                var drw = Guid.Parse(e[0]); var h = e[1]; var part = e[2]; var sc = DrawingScope.On(drw, names);
                // Columns: 0 option id, 1 template id, 2 TypeId, 3 description, 4 watts, 5
                // candela, 6 template group, 7 selection group, 8 non-origin circuit, 9 IsLocked.
                // A device can have several option rows, one per group.
                var cur = ProjectTools.Rows(cn, @"select o.DeviceTypeId, o.DeviceTypeTemplateId, o.TypeId, o.Description, o.ReqWatts, o.Candelas, tt.DeviceTypeTemplateGroupId, g.SelectionGroup,
 (select top 1 cd.CircuitId from CircuitDevices cd where cd.DeviceTypeId=o.DeviceTypeId and cd.IsOrigin=0) as OnCircuit, o.IsLocked
from DeviceTypes o left join DeviceTypeTemplates tt on tt.DeviceTypeTemplateId=o.DeviceTypeTemplateId left join DeviceTypeTemplateGroups g on g.DeviceTypeTemplateGroupId=tt.DeviceTypeTemplateGroupId
where o.DrawingId=@d and o.EntityHandle=@h", new SqlParameter("@d", drw), new SqlParameter("@h", h));
                // With a circuit named, only option rows whose connection is on that circuit are
                // kept; a row with no circuit drops out.
                if (circuitId is not null) cur = cur.Where(r => r[8] != null && Guid.Parse(r[8]) == circuitId).ToList();
                // A device with no usable option row is counted as skipped and reported, and
                // processing moves to the next device.
                if (cur.Count == 0) { rep.AppendLine($"- {part} {h} {sc}: no option row{(circuitWhere != null ? $" feeding {circuitWhere}" : "")}"); skippedCount++; continue; }
                var cand = new List<(string[] O, string[] T)>();
                foreach (var c in cur)
                {
                    // The left joins leave the group null when the row has no template, so such a
                    // row offers nothing to switch to.
                    if (c[6] == null) continue;
                    // Template columns: 0 template id, 1 TypeId, 2 description, 3 watts, 4
                    // candela, 5 type name; ordered so a group's options read from lowest to
                    // highest.
                    var bs = ProjectTools.Rows(cn, "select DeviceTypeTemplateId, TypeId, Description, ReqWatts, Candelas, (select TypeName from LimitTypes lt where lt.TypeId=t.TypeId) from DeviceTypeTemplates t where DeviceTypeTemplateGroupId=@g order by ReqWatts, Candelas, Description",
                        new SqlParameter("@g", Guid.Parse(c[6])));
                    // In listing mode each group is printed; otherwise a template is a candidate
                    // only if it meets every given value: watts within 0.0005, candela within
                    // 0.05, the same TypeId, and a case-blind description substring. A template
                    // with null watts never matches a given watts.
                    if (noNew)
                    {
                        if (IsLocked(c[9])) locked.Add($"{part} {h} {sc} '{c[3]}'");
                        // The key leaves out the handle, so devices of one part on one drawing
                        // sitting on the same template with the same lock state print a single
                        // listing line.
                        var key = $"{part}|{c[7]}|{drw}|{c[1]}|{IsLocked(c[9])}";
                        if (latest.Add(key))
                        {
                            rep.AppendLine($"- {part} [{c[7]}] {sc} currently '{c[3]}'{Fmt(c[4], " W")}{Fmt(c[5], " cd")}{(IsLocked(c[9]) ? " (locked)" : "")}; group offers:");
                            foreach (var b in bs) rep.AppendLine($"    - '{b[2]}' [{b[5]}]{Fmt(b[3], " W")}{Fmt(b[4], " cd")}{(b[0] == c[1] ? "  <- current" : "")}");
                        }
                    }
                    else
                        foreach (var b in bs)
                            if ((watts is null || b[3] != null && Math.Abs(Dec(b[3]) - (decimal)watts) <= 0.0005m)
                             && (candela is null || b[4] != null && Math.Abs(Dec(b[4]) - (decimal)candela) <= 0.05m)
                             && (typeWanted is null || (b[1] != null && Guid.Parse(b[1]) == typeWanted))
                             && (description is null || (b[2] ?? "").Contains(description.Trim(), StringComparison.OrdinalIgnoreCase)))
                                cand.Add((c, b));
                }
                // Listing mode has nothing to plan, so it goes on to the next device.
                if (noNew) continue;
                // No template matched, so the line lists what the device's groups do offer, with
                // duplicates removed, and the device is skipped.
                if (cand.Count == 0) { rep.AppendLine($"- SKIP {part} {h} {sc}: no option matches. Offered: " + string.Join("; ", cur.Where(c => c[6] != null).SelectMany(c => ProjectTools.Rows(cn, "select Description, ReqWatts, Candelas, (select TypeName from LimitTypes lt where lt.TypeId=t.TypeId) from DeviceTypeTemplates t where DeviceTypeTemplateGroupId=@g", new SqlParameter("@g", Guid.Parse(c[6])))).Select(s => $"'{s[0]}' [{s[3]}]{Fmt(s[1], " W")}{Fmt(s[2], " cd")}").Distinct())); skippedCount++; continue; }
                // A locked row is reported only when none of its candidates is its current
                // template; a locked row already on the wanted option is left out here and not
                // counted as locked.
                var lockedOpts = cand.Where(c => IsLocked(c.O[9])).GroupBy(c => c.O[0]).Where(g => !g.Any(c => c.O[1] == c.T[0])).Select(g => g.First().O).ToList();
                foreach (var s in lockedOpts)
                {
                    rep.AppendLine($"- SKIP {part} {h} {sc}: option '{s[3]}'{Fmt(s[4], " W")}{Fmt(s[5], " cd")} is locked; left as it is");
                    skippedCount++; lockedCount++;
                }
                var movable = cand.Where(c => !IsLocked(c.O[9])).ToList();
                // When every candidate row is locked, the device counts as unchanged only if no
                // locked skip was reported above, which is the already-there case.
                if (movable.Count == 0) { if (lockedOpts.Count == 0) unchangedCount++; continue; }
                cand = movable;
                // Two or more candidates can come from one row matching several templates or from
                // several rows each matching; either way nothing is changed and the user must
                // narrow it with type or description.
                if (cand.Count > 1) { rep.AppendLine($"- SKIP {part} {h} {sc}: {cand.Count} options match ({string.Join("; ", cand.Select(c => $"'{c.T[2]}' [{c.T[5]}]{Fmt(c.T[3], " W")}{Fmt(c.T[4], " cd")}"))}); add type or description to pick one"); skippedCount++; continue; }
                var (O, T) = cand[0];
                // The row already uses the chosen template, so it counts as already there.
                if (O[1] == T[0]) { unchangedCount++; continue; }
                // A null TypeId becomes Guid.Empty so that a move from no type to a type, or the
                // reverse, still counts as a type change.
                var oldType = O[2] == null ? Guid.Empty : Guid.Parse(O[2]); var newType = T[1] == null ? Guid.Empty : Guid.Parse(T[1]);
                // A type change on a connected row needs a CircuitLimits entry for the new type on
                // that circuit; a row with no circuit skips this check.
                if (oldType != newType && O[8] != null && ProjectTools.Rows(cn, "select LimitId from CircuitLimits where CircuitId=@c and TypeId=@t", new SqlParameter("@c", Guid.Parse(O[8])), new SqlParameter("@t", newType)).Count == 0)
                { rep.AppendLine($"- SKIP {part} {h} {sc}: '{T[2]}' is type [{T[5]}], which the circuit this option feeds does not accept; disconnect first (firecad_disconnect_devices) or pick an option of the current type"); skippedCount++; continue; }
                var from = $"'{O[3]}'{Fmt(O[4], " W")}{Fmt(O[5], " cd")}"; var to = $"'{T[2]}' [{T[5]}]{Fmt(T[3], " W")}{Fmt(T[4], " cd")}";
                // The report line is kept in the change so the write loop can find it and replace
                // it.
                var report = $"- {part} {h} {sc}: {from} -> {to}{(oldType != newType ? " (type changes; connection retyped)" : "")}";
                changes.Add((Guid.Parse(O[0]), Guid.Parse(T[0]), oldType, newType, h, part, drw, (report, from)));
                rep.AppendLine(report);
            }
            if (noNew)
            {
                if (locked.Count > 0) rep.AppendLine("Locked (a change leaves them as they are): " + string.Join("; ", locked));
                return rep.ToString();
            }
            // Scope covers only the drawings that have planned changes; it is null when nothing is
            // planned.
            var scopeTouched = changes.Count > 0 ? DrawingScope.Scope(changes.Select(p => p.drw), names) : null;
            if (changes.Count == 0 || dry_run)
            {
                // Dry runs and calls with nothing to change stop here, before any backup or write.
                rep.AppendLine("\n" + Totals(changes.Count, unchangedCount, skippedCount, lockedCount, scopeTouched));
                if (changes.Count > 0) rep.AppendLine("Call again with dry_run=false to apply.");
                return rep.ToString();
            }
            var ids = string.Join(",", changes.Select(p => $"'{p.oldO}'"));
            // Backups are taken before the transaction opens and cover only the option rows that
            // will change and their connections.
            var deviceTypesBackup = session.Backup("set-device-option", "DeviceTypes", $"DeviceTypeId in ({ids})"); var connectionsBackup = session.Backup("set-device-option", "CircuitDevices", $"DeviceTypeId in ({ids})");
            using var tx = cn.BeginTransaction();
            // Builds one assignment per shared column, e.g. o.[Description]=t.[Description], using
            // the column list read above.
            var setFrag = string.Join(", ", cols.Select(c => $"o.[{c}]=t.[{c}]"));
            int rows = 0, lateSkips = 0;
            foreach (var p in changes)
            {
                // The IsLocked guard in the update means a lock set after the read still blocks
                // the write; the join pulls the single target template by its id.
                using (var up = cn.CreateCommand()) { up.Transaction = tx; up.CommandText = $"update o set {setFrag} from DeviceTypes o join DeviceTypeTemplates t on t.DeviceTypeTemplateId=@s where o.DeviceTypeId=@o and isnull(o.IsLocked,0)=0";
                    up.Parameters.AddWithValue("@s", p.newO); up.Parameters.AddWithValue("@o", p.oldO); var u = up.ExecuteNonQuery(); rows += u;
                    // An update that touched no row means the row was locked or removed since it
                    // was read.
                    if (u == 0) // locked or removed since it was read
                    {
                        using var chk = cn.CreateCommand(); chk.Transaction = tx; chk.CommandText = "select IsLocked from DeviceTypes where DeviceTypeId=@o"; chk.Parameters.AddWithValue("@o", p.oldO);
                        // ExecuteScalar gives null for a removed row, which does not read as
                        // locked, so that case gets the "changed or removed" line.
                        var isLocked = chk.ExecuteScalar() is bool b && b;
                        // The planned line is replaced in place, so the final report shows the
                        // SKIP where the change line stood.
                        rep.Replace(p.Text.Report, isLocked ? $"- SKIP {p.part} {p.handle} {DrawingScope.On(p.drw, names)}: option {p.Text.From} is locked; left as it is" : $"- SKIP {p.part} {p.handle} {DrawingScope.On(p.drw, names)}: option {p.Text.From} changed or removed since it was read; left as it is");
                        lateSkips++; skippedCount++; if (isLocked) lockedCount++;
                    }
                    // Only rows whose update went through and whose type changed are retyped: each
                    // non-origin connection takes the new TypeId and the first limit its own
                    // circuit holds for it.
                    if (u > 0 && p.oldT != p.newT) { using var ct = cn.CreateCommand(); ct.Transaction = tx; ct.CommandText = "update cd set cd.TypeId=@t, cd.LimitId=(select top 1 LimitId from CircuitLimits l where l.CircuitId=cd.CircuitId and l.TypeId=@t) from CircuitDevices cd where cd.DeviceTypeId=@o and cd.IsOrigin=0";
                        ct.Parameters.AddWithValue("@t", p.newT); ct.Parameters.AddWithValue("@o", p.oldO); ct.ExecuteNonQuery(); }
                }
            }
            // An exception before this point leaves the transaction uncommitted; disposing it
            // rolls back every update made in this call.
            tx.Commit();
            // Rows skipped at write time come off the change count and were already added to the
            // skipped and locked counts.
            rep.AppendLine("\n" + Totals(changes.Count - lateSkips, unchangedCount, skippedCount, lockedCount, scopeTouched));
            rep.AppendLine($"Updated {rows} option row(s) {scopeTouched}. Backups: {deviceTypesBackup}; {connectionsBackup}");
            rep.AppendLine(session.AfterWriteAdvice("connections"));
            return rep.ToString();
        }
        catch (Exception ex) { return $"Failed: {ex.GetType().Name}: {ex.Message}"; }
    }

    /// <summary>
    /// Totals(3, 1, 2, 1, "on 2 drawings") gives "3 to change (on 2 drawings), 1 already there, 2
    /// skipped (skipped: 1 locked).".
    /// </summary>
    internal static string Totals(int toChange, int unchanged, int skipped, int locked, string? scope = null)
        => $"{toChange} to change{(scope != null ? " (" + scope + ")" : "")}, {unchanged} already there, {skipped} skipped{(locked > 0 ? $" (skipped: {locked} locked)" : "")}.";

    /// Parts with more than one option in their group, with how many placed (live) devices
    /// carry them (count of drawing+handle pairs), for the report when a call matched nothing.
    /// anyOption=true counts every placed device of those parts, not only those with a choice
    /// (used when a circuit is named).
    static string PartsWithAChoice(Microsoft.Data.SqlClient.SqlConnection cn, Guid? drawingId, Guid? circuitId, bool anyOption = false)
    {
        // Counts distinct drawing+handle pairs per trimmed part number. With @any=0 a device
        // counts only when one of its option rows sits in a group of more than one template; @dw
        // and @ck narrow the count when given.
        var a = ProjectTools.Rows(cn, @"select ltrim(rtrim(dt.PartNo)), count(distinct cast(e.DrawingId as nvarchar(36)) + e.EntityHandle)
from EntitiesTable e join DeviceTable dt on dt.DeviceId=e.DeviceId
where isnull(e.IsErased,0)=0 and isnull(e.IsMissing,0)=0 and (@dw is null or e.DrawingId=@dw)
 and (@ck is null or exists (select 1 from CircuitDevices cd where cd.DrawingId=e.DrawingId and cd.EntityHandle=e.EntityHandle and cd.CircuitId=@ck and cd.IsOrigin=0))
 and (@any=1 or exists (select 1 from DeviceTypes o join DeviceTypeTemplates tt on tt.DeviceTypeTemplateId=o.DeviceTypeTemplateId
   where o.DrawingId=e.DrawingId and o.EntityHandle=e.EntityHandle
   and (select count(*) from DeviceTypeTemplates t2 where t2.DeviceTypeTemplateGroupId=tt.DeviceTypeTemplateGroupId) > 1))
group by ltrim(rtrim(dt.PartNo)) order by 1",
            new SqlParameter("@dw", SqlDbType.UniqueIdentifier) { Value = (object?)drawingId ?? DBNull.Value },
            new SqlParameter("@ck", SqlDbType.UniqueIdentifier) { Value = (object?)circuitId ?? DBNull.Value },
            new SqlParameter("@any", anyOption ? 1 : 0));
        // The caller compares against "none" to choose between the empty-circuit message and the
        // part list.
        if (a.Count == 0) return "none";
        // Names at most 30 parts; with 35 the text ends "and 5 more".
        var s = string.Join(", ", a.Take(30).Select(r => r[0] + " (" + r[1] + ")"));
        return a.Count <= 30 ? s : $"{s} and {a.Count - 30} more";
    }
    /// <summary>
    /// A lock flag counts only as "1" or "True" in any case; null or anything else means unlocked.
    /// </summary>
    internal static bool IsLocked(string? value) => value is not null && (value == "1" || value.Equals("True", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Parses with the invariant culture, so a stored "0.5" reads the same on any machine locale.
    /// </summary>
    static decimal Dec(string s) => decimal.Parse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Null and zero values print nothing; "0.5000" with " W" prints " 0.5 W".
    /// </summary>
    static string Fmt(string? s, string unit) => s is null || Dec(s) == 0 ? "" : $" {Dec(s):0.##}{unit}";
}
