/*
 * Runs a set of SQL rules, loaded from an embedded JSON resource, against the open project's
 * database and returns a text report. Validate first checks the licence and the session. It then
 * keeps only the rules whose targets include "project" (when the session has drawings) or
 * "master", and narrows them by section, id and minimum severity. List mode only counts rules per
 * section. Otherwise each rule's optional prelude and its query run in order on one connection.
 * Each returned row counts as a finding, and SQL errors are collected per rule instead of aborting
 * the run.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Text.Json;
using AlriMex.Bridge.Project;
using Microsoft.Data.SqlClient;
using ModelContextProtocol.Server;

namespace AlriMex.Bridge.Tools;

/// <summary>
/// Runs the project-data checks against the open project's catalog: references, template
/// synchronisation, circuits, connection options, device fields and datasheets.
///
/// The checks are data, not code: checks.json is embedded in this assembly, so a new rule or a
/// changed one ships as a single file.
/// </summary>
[McpServerToolType]
public static class ValidateTools
{
    private sealed class CheckFile
    {
        public int Version { get; set; }
        public List<Check> Checks { get; set; } = new();
    }

    /// <summary>
    /// Any row that Sql returns is a finding. Prelude, when set, runs first as a non-query on the
    /// same connection.
    /// </summary>
    private sealed class Check
    {
        public string Id { get; set; } = "";
        public string Section { get; set; } = "";
        public string Title { get; set; } = "";
        public string Severity { get; set; } = "warning";
        public string[] Targets { get; set; } = Array.Empty<string>();
        public string Sql { get; set; } = "";
        public string? Why { get; set; }
        public string? Fix { get; set; }
        public string? Prelude { get; set; }
    }

    /// <summary>
    /// Cached after the first load, so later calls reuse the same parsed rules.
    /// </summary>
    private static CheckFile? _loaded;
    private static CheckFile Load()
    {
        if (_loaded is not null) return _loaded;
        var asm = Assembly.GetExecutingAssembly();
        // Manifest resource names carry a namespace prefix, so the file is matched by suffix and
        // the first match is used. A build without it throws.
        var resource = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("checks.json", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("checks.json is not embedded in this build");
        using var s = asm.GetManifestResourceStream(resource)!;
        _loaded = JsonSerializer.Deserialize<CheckFile>(s, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        return _loaded;
    }

    /// <summary>
    /// A lower rank means more severe. Matching is exact and case-sensitive, so "info", "Error" or
    /// any unknown text all rank 3.
    /// </summary>
    private static int Rank(string severity) => severity switch
    {
        "critical" => 0,
        "error" => 1,
        "warning" => 2,
        _ => 3
    };

    [McpServerTool(Name = "firecad_project_validate", ReadOnly = true),
     Description("Check this project's catalog against the same rules FireCAD Support uses: broken references, parts that cannot be placed or are missing from a palette template, circuit templates set up wrongly (an addressable loop reporting as voltage drop, a missing end-of-line value, watts above the card's rating), connection options with bad candela coverage or no circuit type, and template names past the 4000-character limit that breaks saving. Read-only. Use it after adding or editing parts, when a report looks wrong, or when a device will not place or connect. Filter with section, check_id or severity; 'list' shows every rule without running anything.")]
    public static string Validate(
        ProjectSession session, LicenseGate license,
        [Description("Only this section: references, template-sync, circuits, connection-options, device-fields, datasheets.")] string? section = null,
        [Description("Only these checks, e.g. 'C6' or 'C6,D1'.")] string? check_id = null,
        [Description("Lowest severity to report: critical, error, warning (default), info.")] string? severity = null,
        [Description("Offending rows to show per finding (default 3).")] int rows = 3,
        [Description("true = list the rules and what each looks for, run nothing.")] bool list = false)
    {
        if (license.Check() is string refusal) return refusal;
        if (!session.IsOpen) return "No project is open. Call firecad_project_open first (no argument for the project FireCAD has open).";

        var all = Load();
        var target = session.HasDrawings ? "project" : "master";
        var chosen = all.Checks.Where(c => c.Targets.Contains(target, StringComparer.OrdinalIgnoreCase)).ToList();

        if (!string.IsNullOrWhiteSpace(section))
            chosen = chosen.Where(c => c.Section.Equals(section.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (!string.IsNullOrWhiteSpace(check_id))
        {
            var ids = check_id.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                              .ToHashSet(StringComparer.OrdinalIgnoreCase);
            chosen = chosen.Where(c => ids.Contains(c.Id)).ToList();
        }
        // Example: severity "error" gives floor 1, which keeps critical and error rules. "info",
        // or an unrecognised word, gives 3 and keeps everything.
        var floor = Rank(string.IsNullOrWhiteSpace(severity) ? "warning" : severity.Trim().ToLowerInvariant());
        chosen = chosen.Where(c => Rank(c.Severity) <= floor).ToList();

        if (chosen.Count == 0)
        {
            // Sections are taken from every rule. Ids are listed only for rules whose targets
            // contain exactly "project", compared case-sensitively here.
            return $"No checks match. Sections: {string.Join(", ", all.Checks.Select(c => c.Section).Distinct().Order())}. "
                 + $"Checks: {string.Join(", ", all.Checks.Where(c => c.Targets.Contains("project")).Select(c => c.Id))}.";
        }

        var sb = new StringBuilder();

        // Returns before any connection is opened, so listing touches no database.
        if (list)
        {
            sb.AppendLine($"{chosen.Count} check(s) this tool can run against a project, by section:\n");
            foreach (var g in chosen.GroupBy(c => c.Section).OrderBy(g => g.Key))
                sb.AppendLine($"- {g.Key}: {g.Count()} check(s)");
            sb.AppendLine("\nRun it (optionally with section or severity) to see which checks find something in this project.");
            return sb.ToString();
        }

        // A single connection serves every rule, so whatever a prelude sets up on the connection
        // is visible to the query that follows it.
        using var con = session.Open();
        var findings = new List<(Check Check, List<string> Preview, int Count)>();
        var errors = new List<(string Id, string Error)>();
        int clean = 0;

        foreach (var c in chosen)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(c.Prelude))
                {
                    using var pre = con.CreateCommand();
                    pre.CommandText = c.Prelude;
                    pre.CommandTimeout = 120;
                    pre.ExecuteNonQuery();
                }

                using var cmd = con.CreateCommand();
                cmd.CommandText = c.Sql;
                cmd.CommandTimeout = 120;
                using var r = cmd.ExecuteReader();
                var cols = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
                var preview = new List<string>();
                int n = 0;
                // Every row is counted, even past the preview. The preview holds at least one row,
                // even when rows is zero or negative.
                while (r.Read())
                {
                    n++;
                    if (preview.Count < Math.Max(1, rows))
                        preview.Add(string.Join(", ", Enumerable.Range(0, r.FieldCount)
                            .Where(i => !r.IsDBNull(i)).Select(i => $"{cols[i]}={r.GetValue(i)}")));
                }
                if (n == 0) clean++;
                else findings.Add((c, preview, n));
            }
            catch (SqlException e)
            {
                // Keeps only the first line of a multi-line server message.
                errors.Add((c.Id, e.Message.Split('\n')[0].Trim()));
            }
        }

        sb.AppendLine($"Checked {session.Describe()} against {chosen.Count} rule(s), catalog-checks v{all.Version}.");
        sb.AppendLine($"{clean} clean, {findings.Count} flagged{(errors.Count > 0 ? $", {errors.Count} could not run" : "")}.\n");

        // Most severe findings come first. Ties are ordered by rule id.
        foreach (var (c, preview, n) in findings.OrderBy(f => Rank(f.Check.Severity)).ThenBy(f => f.Check.Id))
        {
            // Split() with no arguments turns each whitespace character, such as a newline, into a
            // single space, so the title stays on one line.
            sb.AppendLine($"{c.Severity.ToUpperInvariant()} {c.Id}: {string.Join(' ', c.Title.Split())}");
            sb.AppendLine($"  {n:N0} row(s)");
            foreach (var p in preview) sb.AppendLine($"    {(p.Length > 200 ? p[..200] + "..." : p)}");
            if (n > preview.Count) sb.AppendLine($"    ... and {n - preview.Count:N0} more");
            if (!string.IsNullOrWhiteSpace(c.Why)) sb.AppendLine($"  why: {Clip(c.Why!, 260)}");
            if (!string.IsNullOrWhiteSpace(c.Fix)) sb.AppendLine($"  fix: {Clip(c.Fix!, 220)}");
            sb.AppendLine();
        }

        foreach (var (id, err) in errors)
            sb.AppendLine($"  {id} could not run: {Clip(err, 140)}");

        if (findings.Count == 0 && errors.Count == 0)
            sb.AppendLine("Nothing flagged. Note these rules check the project's CATALOG - the parts, templates and circuit definitions it carries - not the drawing. For placed devices and connections use firecad_project_check.");

        return sb.ToString();
    }

    /// <summary>
    /// Keeps the first n characters and appends "...". For example, a 300-character text with n =
    /// 260 becomes 263 characters.
    /// </summary>
    private static string Clip(string s, int n) => s.Length <= n ? s : s[..n] + "...";
}
