/*
 * Plans and writes spur (branch) assignments for devices already on one circuit, identified as
 * 'PNL/CKT'. BranchDevices checks the license, the open session and write access, resolves the
 * circuit to a single CircuitId, and loads its members in wiring order. It then builds one plan in
 * one of three modes: clearing the branch fields, one shared branch off a tap device, or 1:1 pairs
 * with hosts of a part. A dry run only returns the report. Otherwise it backs up the circuit's
 * CircuitDevices rows and applies every update in one transaction.
 */
using System.ComponentModel;
using AlriMex.Bridge.Project;
using Microsoft.Data.SqlClient;
using ModelContextProtocol.Server;

namespace AlriMex.Bridge.Tools;

/// Writing branches (spur circuits). A branch is a spur off an existing device on a circuit:
/// CircuitDevices.BranchCircuitDeviceId names the device the spur taps off, and BranchNo holds the branch number.
///
/// A new branch number is one past the highest BranchNo among the circuit's members.
[McpServerToolType]
public static class BranchTools
{
    /// <summary>
    /// Every early problem comes back as a plain message string rather than an exception, and the
    /// outer catch turns failures into a "Failed:" message.
    /// </summary>
    [McpServerTool(Name = "firecad_branch_devices"),
     Description("Make devices already on a circuit into a branch (spur) off another device on that same circuit, the rows ATBRANCH writes. "
               + "Connect them first (firecad_connect_devices), then branch. Two shapes: branch_from = the handle of the device or panel "
               + "the spur taps off, and every named device becomes one branch off it (what ATBRANCH does with a selection); or pair_with = "
               + "a part number, and each device is paired 1:1 with its nearest device of that part, each pair its own branch (an accessory "
               + "tapping its own host, e.g. a remote test switch at its duct detector). branch_from='none' clears the branch fields. dry_run=true shows the plan with distances.")]
    public static string BranchDevices(ProjectSession session, LicenseGate license,
        [Description("The circuit as 'PNL/CKT', e.g. 'SDDC1/L1'.")] string circuit,
        [Description("Entity handles of the devices to branch, separated by '|'. Either this or part_filter.")] string? handles = null,
        [Description("Exact part number: every member of the circuit with that part (minus the branch origin).")] string? part_filter = null,
        [Description("Handle of the device or panel on this circuit the spur taps off; all named devices share one branch number. Or 'none' to clear the branch fields.")] string? branch_from = null,
        [Description("Part number to pair each device with 1:1 by nearest location; each pair becomes its own branch.")] string? pair_with = null,
        [Description("true = report only (default); false = apply.")] bool dry_run = true)
    {
        // The license, open-project and write-access checks run in this order, and each stops the
        // call with its own message before the database is opened.
        var ready = license.Check(); if (ready != null) return ready;
        if (!session.IsOpen) return "No project is open. Call firecad_project_open first.";
        var write = session.ProjectOnly(); if (write != null) return write;

        // 'none' in any case and with surrounding spaces selects clearing; it still counts as
        // branch_from for the both-given check below.
        var clearing = string.Equals(branch_from?.Trim(), "none", StringComparison.OrdinalIgnoreCase);
        if (!clearing && string.IsNullOrWhiteSpace(branch_from) && string.IsNullOrWhiteSpace(pair_with))
            return "Give branch_from (the handle the spur taps off, all devices on one branch) or "
                + "pair_with (a part number, each device paired to its nearest one).";
        if (!string.IsNullOrWhiteSpace(branch_from) && !string.IsNullOrWhiteSpace(pair_with))
            return "Give branch_from or pair_with, not both.";

        try
        {
            using var c = session.Open();
            // Splits only at the first '/', so 'A/B/C' yields panel 'A' and circuit 'B/C'.
            var cc = (circuit ?? "").Split('/', 2, StringSplitOptions.TrimEntries);
            if (cc.Length != 2) return "circuit must be 'PNL/CKT', e.g. 'SDDC1/L1'.";
            // Asks for at most two rows, which is enough to tell a unique match from an ambiguous
            // one.
            var circuits = ProjectTools.Rows(c,
                "select top 2 c.CircuitId, c.CircuitName from Circuits c join EntityPropertiesTable p "
              + "on p.DrawingId=c.DrawingId and p.EntityHandle=c.EntityHandle and p.EntityPropertyName='PNL'\r\n"
              + "where p.EntityPropertyValue=@p and c.CircuitName=@c",
                new SqlParameter("@p", cc[0]), new SqlParameter("@c", cc[1]));
            if (circuits.Count == 0) return $"No circuit {circuit} (firecad_inspect_circuits lists them).";
            if (circuits.Count > 1) return $"{circuit} matches more than one circuit; this tool needs a unique one.";
            var circuitId = Guid.Parse(circuits[0][0]);

            // Column order is fixed and used by index below: 0 id, 1 handle, 2 part, 3 wiring
            // order, 4 BranchNo, 5 branch base, 6 IsOrigin, 7 LocX, 8 LocY.
            var members = ProjectTools.Rows(c,
                "select cd.CircuitDeviceId, cd.EntityHandle, dt.PartNo, cd.MasterSequence, cd.BranchNo, cd.BranchCircuitDeviceId, cd.IsOrigin, e.LocX, e.LocY\r\n"
              + "from CircuitDevices cd join EntitiesTable e on e.DrawingId=cd.DrawingId and e.EntityHandle=cd.EntityHandle\r\n"
              + "join DeviceTable dt on dt.DeviceId=e.DeviceId where cd.CircuitId=@c order by cd.MasterSequence",
                new SqlParameter("@c", circuitId));
            if (members.Count == 0) return $"{circuit} has no members.";

            // When no devices are named, the reply lists the non-origin parts with their counts,
            // e.g. "SD (4), RTS (2)", so the caller can pick a part_filter.
            if (string.IsNullOrWhiteSpace(handles) && string.IsNullOrWhiteSpace(part_filter))
                return $"Give handles or part_filter: the devices to branch. On {circuit}: {string.Join(", ", members.Where(m => m[6] != "True").GroupBy(m => m[2]?.Trim()).OrderBy(g => g.Key).Select(g => $"{g.Key} ({g.Count()})"))}.";

            // The devices whose handle the user named, in circuit order; or every device with the part.
            List<string[]> want = [];
            if (!string.IsNullOrWhiteSpace(handles))
            {
                // Handles match case-insensitively, and duplicates in the input collapse into one
                // entry.
                var set = handles.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                 .ToHashSet(StringComparer.OrdinalIgnoreCase);
                want = members.Where(m => set.Contains(m[1])).ToList();
                // Any named handle missing from the circuit fails the whole call, so nothing is
                // written for a partly valid list.
                var absent = set.Where(h => !members.Any(m => string.Equals(m[1], h, StringComparison.OrdinalIgnoreCase))).ToList();
                if (absent.Count > 0)
                    return $"Not on {circuit}: {string.Join(", ", absent)}. Connect them first with firecad_connect_devices, then branch.";
            }
            else
                want = members.Where(m => string.Equals(m[2]?.Trim(), part_filter!.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

            // The circuit origin is the panel; it never takes a branch of its own.
            want = want.Where(m => m[6] != "True").ToList();
            if (want.Count == 0) return $"No member of {circuit} matches{(part_filter != null ? " part " + part_filter : "")}.";
            var sb = new System.Text.StringBuilder(dry_run ? "DRY RUN. " : "");

            // The maximum is taken over all members, origin included, so a circuit holding
            // branches 1 and 3 gets new branch 4; a null BranchNo counts as 0.
            var maxBranch = members.Select(m => m[4] == null ? 0 : int.Parse(m[4])).DefaultIfEmpty(0).Max();
            var newBranch = maxBranch + 1; // highest existing number + 1

            // Each plan row: update CircuitDeviceId, the two new values, plus what it changes from (for the report).
            var plan = new List<(Guid Id, string Handle, string Part, Guid? NewBase, string BaseDesc, int? Branch, double Dist)>();

            if (clearing)
            {
                // Only members with either field set are planned, and both fields are written as
                // null.
                var had = want.Where(m => m[5] != null || m[4] != null).ToList();
                sb.AppendLine($"Clear the branch fields on {had.Count} member(s) of {circuit}, putting them back in line on the main run:");
                foreach (var m in had)
                {
                    sb.AppendLine($"- {m[2]} {m[1]} (was branch {m[4]})");
                    plan.Add((Guid.Parse(m[0]), m[1], m[2], null, "", null, 0));
                }
                if (had.Count == 0) return "None of those members carries branch fields on " + circuit + "; nothing to clear.";
            }
            else if (!string.IsNullOrWhiteSpace(branch_from))
            {
                // The tap is looked up among all members, including the circuit origin, so a spur
                // can start at the panel.
                var origin = members.FirstOrDefault(m => string.Equals(m[1], branch_from.Trim(), StringComparison.OrdinalIgnoreCase));
                if (origin == null) return $"Handle {branch_from} is not on {circuit}. The spur must tap off a device (or the panel) that is already on this circuit; firecad_inspect_circuits lists its members.";
                var baseId = Guid.Parse(origin[0]);
                want = want.Where(m => !string.Equals(m[1], origin[1], StringComparison.OrdinalIgnoreCase)).ToList(); // branching off itself is meaningless
                if (want.Count == 0) return "The only device named is the branch origin itself.";
                sb.AppendLine($"Branch {want.Count} device(s) off {origin[2]} {origin[1]}{(origin[6] == "True" ? " (the circuit origin)" : " (wiring order " + origin[3] + ")")} on {circuit}, all as branch {newBranch}:");
                // Devices are listed in numeric wiring order, and all of them receive the same
                // newBranch.
                foreach (var m in want.OrderBy(m => Num(m[3])))
                {
                    var d = Dist(m, origin);
                    plan.Add((Guid.Parse(m[0]), m[1], m[2], baseId, origin[2] + " " + origin[1], newBranch, d));
                    sb.AppendLine($"- {m[2]} {m[1]} (wiring order {m[3]}, {d:F0} units from the tap){(m[5] != null ? "  [was branch " + m[4] + "]" : "")}");
                }
            }
            else
            {
                // Pair each chosen device with the nearest not-yet-taken device of the pair_with part (excluding
                // origins and devices themselves). Then check every pair against every other: if swapping two
                // hosts shortens the total, do it.
                var hosts = members.Where(m => m[6] != "True" && string.Equals(m[2]?.Trim(), pair_with!.Trim(), StringComparison.OrdinalIgnoreCase)
                                               && !want.Any(w => w[0] == m[0])).ToList();
                if (hosts.Count == 0) return $"No {pair_with} on {circuit} to pair with.";
                // Every device is crossed with every host, and the combinations are sorted by
                // distance for the greedy pass.
                var pairs = want.SelectMany(c => hosts.Select(h => (Dev: c, Host: h, Dist: Dist(c, h))))
                                .OrderBy(t => t.Dist).ToList();
                var usedStart = new HashSet<string>();
                var usedEnd = new HashSet<string>();
                var matched = new List<(string[] Dev, string[] Host, double Dist)>();
                foreach (var p in pairs)
                    if (usedStart.Add(p.Dev[0])) { if (!usedEnd.Add(p.Host[0])) usedStart.Remove(p.Dev[0]); else matched.Add((p.Dev, p.Host, p.Dist)); }
                bool improved = true; int swaps = 0;
                // This pass swaps hosts between two pairs. Example: A(0,0), B(3,0), H1(2,0),
                // H2(6,0). The greedy pass takes B-H1 (1) and then A-H2 (6), a total of 7.
                // Crossing gives A-H1 (2) plus B-H2 (3), a total of 5, so the hosts are swapped.
                // Each swap strictly lowers the total, so the loop ends.
                while (improved)
                {
                    improved = false;
                    for (int x = 0; x < matched.Count; x++)
                        for (int y = x + 1; y < matched.Count; y++)
                        {
                            var cross = Dist(matched[x].Dev, matched[y].Host) + Dist(matched[y].Dev, matched[x].Host);
                            // The 1e-9 margin keeps equal-length crossings from being swapped back
                            // and forth.
                            if (cross < matched[x].Dist + matched[y].Dist - 1e-9)
                            {
                                var dx = (matched[x].Dev, matched[y].Host, 0.0d); var dy = (matched[y].Dev, matched[x].Host, 0.0d);
                                matched[x] = (dx.Dev, dx.Host, Dist(dx.Dev, dx.Host));
                                matched[y] = (dy.Dev, dy.Host, Dist(dy.Dev, dy.Host));
                                improved = true; swaps++;
                            }
                        }
                }
                sb.AppendLine($"Pair {matched.Count} device(s) 1:1 with their nearest {pair_with} on {circuit}, each its own branch{(swaps > 0 ? $" ({swaps} swap(s) shortened the total to {matched.Sum(m => m.Dist):F0} units)" : "")}:");
                // Each pair gets its own number counting up from maxBranch+1, assigned in host
                // wiring order and then by device handle.
                var newNo = maxBranch + 1;
                foreach (var (dev, host, d) in matched.OrderBy(m => Num(m.Host[3])).ThenBy(m => m.Dev[1]))
                {
                    plan.Add((Guid.Parse(dev[0]), dev[1], dev[2], Guid.Parse(host[0]), host[2] + " " + host[1], newNo, d));
                    sb.AppendLine($"- branch {newNo}: {dev[2]} {dev[1]} -> {host[2]} {host[1]} (wiring order {host[3]}, {d:F0} units away)");
                    newNo++;
                }
                // With more devices than hosts, the unmatched devices are only reported and get no
                // plan row.
                foreach (var w in want.Where(w => !matched.Any(m => m.Dev[0] == w[0])))
                    sb.AppendLine($"- SKIP {w[2]} {w[1]}: no {pair_with} left to pair with (more devices than hosts)");
            }
            sb.AppendLine($"\n{plan.Count} member(s) to change.");
            if (plan.Count == 0) return sb.ToString();
            // A dry run returns here, so the backup and the writes below happen only when dry_run
            // is false.
            if (dry_run) { sb.AppendLine("Call again with dry_run=false to apply."); return sb.ToString(); }

            // The backup covers every CircuitDevices row of this circuit and is taken before any
            // update. Its result is echoed in the report.
            var backup = session.Backup("branch-devices", "CircuitDevices", "CircuitId=@c", new[] { new SqlParameter("@c", circuitId) });
            // All updates share one transaction. If any update throws, Commit is never reached,
            // and disposing the uncommitted SqlTransaction rolls the updates back.
            var tx = c.BeginTransaction();
            try
            {
                foreach (var p in plan)
                {
                    using var u = c.CreateCommand();
                    u.Transaction = tx;
                    u.CommandText = "update CircuitDevices set BranchCircuitDeviceId=@p, BranchNo=@b where CircuitDeviceId=@c";
                    // A null base or branch number is sent as DBNull, which is how clearing
                    // empties both columns.
                    u.Parameters.AddWithValue("@p", (object?)p.NewBase ?? DBNull.Value);
                    u.Parameters.AddWithValue("@b", (object?)p.Branch ?? DBNull.Value);
                    u.Parameters.AddWithValue("@c", p.Id);
                    u.ExecuteNonQuery();
                }
                tx.Commit();
                sb.AppendLine($"Updated {plan.Count} member(s). Backup: {backup}");
                sb.AppendLine(session.AfterWriteAdvice("connections"));
                return sb.ToString();
            }
            finally { tx.Dispose(); }
        }
        catch (Exception ex) { return "Failed: " + ex.GetType().Name + ": " + ex.Message; }
    }

    /// <summary>
    /// Parses with the invariant culture; null or unparseable text becomes 0. A device with no
    /// location therefore sits at the drawing origin for distances.
    /// </summary>
    private static double Num(string? s) => double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    /// <summary>
    /// Straight-line distance between the LocX/LocY columns of two member rows. For example, (0,0)
    /// to (3,4) gives 5.
    /// </summary>
    private static double Dist(string[] a, string[] b)
    {
        var dx = Num(a[7]) - Num(b[7]); var dy = Num(a[8]) - Num(b[8]);
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
