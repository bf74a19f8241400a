using System.ComponentModel;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlriMex.Bridge.Project;
using ModelContextProtocol.Server;

namespace AlriMex.Bridge.Tools;

/// <summary>
/// Runs one INSERT/UPDATE/DELETE against the open project or device database, for a change
/// no dedicated tool covers. It protects against acting without looking: a dry run (run
/// the statement, count what it would change, roll back); a backup of the affected rows
/// written to an undo file; and a hard refusal of anything that changes the shape of the
/// database rather than its data.
/// </summary>
[McpServerToolType]
public static class ExecuteTools
{
    // DDL and other shape changes. A write that can be expressed as plain INSERT/UPDATE/
    // DELETE always can be, so these are refused unconditionally rather than only without
    // a backup - there is no row backup that would undo a dropped table.
    static readonly Regex Forbidden = new(
        @"\b(drop|alter|truncate|create|exec|execute|merge|grant|revoke|backup|restore|shutdown|sp_\w+|xp_\w+)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Anchored at the start, so a statement must begin with the verb once comments are gone; a
    /// leading comment cannot disguise it.
    /// </summary>
    static readonly Regex Allowed = new(@"^\s*(insert|update|delete)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Strips comments so a keyword hidden in one cannot smuggle a statement past.</summary>
    static string StripComments(string sql)
    {
        // One left-to-right pass over string literals and comments, so "--" or "/*" inside a literal
        // stays text and "--" inside a block comment cannot hide the rest of its line; Singleline
        // lets a block span lines.
        sql = Regex.Replace(sql, @"'(?:[^']|'')*'|/\*.*?\*/|--[^\n]*",
            m => m.Value.StartsWith('\'') ? m.Value : " ", RegexOptions.Singleline);
        return sql;
    }

    [McpServerTool(Name = "firecad_project_execute", Destructive = true), Description(
        "Run one INSERT, UPDATE or DELETE against the open project or device database, for a change "
        + "no other tool covers. Dry run by default: it runs the statement inside a transaction, "
        + "reports how many rows it would change, and rolls back. Supply backup_select - a SELECT "
        + "returning the rows the statement will change - and those rows are saved to a JSON file "
        + "before anything is written, which is the only way to undo it. Statements that change the "
        + "shape of the database (DROP, ALTER, TRUNCATE, CREATE, EXEC) are refused. Prefer a specific "
        + "tool where one exists: they know what a correct row looks like and this does not. Run "
        + "firecad_project_validate afterwards.")]
    public static string Execute(
        ProjectSession session,
        LicenseGate license,
        CatalogGuard catalog,
        [Description("One INSERT, UPDATE or DELETE statement.")] string sql,
        [Description("A SELECT returning the rows this statement will change, saved as the"
            + " undo record before writing. Strongly recommended for UPDATE and DELETE.")]
        string? backup_select = null,
        [Description("Why - recorded in the undo file so the change can be recognised later.")]
        string? reason = null,
        [Description("false actually writes. Default true: report and roll back.")]
        bool dry_run = true)
    {
        var refusal = license.Check();
        if (refusal != null) return refusal;

        if (!session.IsOpen)
            return "Nothing is open. Call firecad_project_open first.";
        if (string.IsNullOrWhiteSpace(sql))
            return "sql is required.";

        // One trailing semicolon set is dropped here so the single-statement check below does not
        // refuse "UPDATE ...;".
        string trimmed = sql.Trim().TrimEnd(';').Trim();
        string bare = StripComments(trimmed);

        // Checked on the comment-free text, while the text with comments is what actually runs.
        if (!Allowed.IsMatch(bare))
            return "Only INSERT, UPDATE and DELETE are accepted here. To read, use firecad_project_query.";

        // A whole-word match, so a column like "created" passes but any identifier equal to a
        // listed word is refused too.
        var hit = Forbidden.Match(bare);
        if (hit.Success)
            return $"Refused: '{hit.Value}' changes the shape of the database, not its data. No undo "
                 + "record could restore it. If the schema genuinely has to change, that is a job for FireCAD Support.";

        // The model interpolates rather than parameterising, so a second statement can ride
        // in behind the first, with or without a semicolon: SQL Server needs none between
        // statements, so a second INSERT/UPDATE/DELETE outside string literals and [names] is one
        // too. One at a time keeps the undo record meaningful.
        if (Regex.IsMatch(bare, @";\s*\S")
            || Regex.Matches(Regex.Replace(bare, @"'(?:[^']|'')*'|\[[^\]]*\]", "x"), @"\b(insert|update|delete)\b", RegexOptions.IgnoreCase).Count > 1)
            return "One statement at a time. Several statements in one call cannot be reported or undone honestly.";

        // A statement or backup select that touches a catalog table is held to a row limit.
        bool touchesCatalog =
            catalog.TouchesCatalog(bare)
         || (backup_select != null && catalog.TouchesCatalog(backup_select));

        var report = new StringBuilder();
        report.AppendLine(dry_run ? $"DRY RUN against {session.Describe()}" : $"Writing to {session.Describe()}");
        report.AppendLine($"  {Clip(trimmed, 400)}");

        try
        {
            // The connection and transaction are disposed on every return, so any early return
            // before Commit leaves nothing written.
            using var conn = session.Open();
            // One transaction for the backup and the write.
            using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);

            // ---- backup ----
            List<Dictionary<string, object?>>? backup = null;
            if (!string.IsNullOrWhiteSpace(backup_select))
            {
                // WITH is allowed so a backup can use a CTE; the forbidden words are checked here
                // too because this text runs inside the same transaction.
                if (!Regex.IsMatch(StripComments(backup_select), @"^\s*(select|with)\b", RegexOptions.IgnoreCase)
                    || Forbidden.IsMatch(StripComments(backup_select)))
                    return "backup_select must be a plain SELECT.";

                backup = new List<Dictionary<string, object?>>();
                using var bcmd = conn.CreateCommand();
                bcmd.Transaction = tx;
                // The original text, comments included, is what runs; only the checks use the
                // stripped copy.
                bcmd.CommandText = backup_select;
                bcmd.CommandTimeout = 120;
                using var br = bcmd.ExecuteReader();
                // One more than the limit, so an over-limit select is seen as over the limit
                // rather than captured in part.
                int cap = touchesCatalog ? 201 : 50000;
                // Count is tested after Read, so at most cap rows are kept and the reader is left
                // unfinished past that.
                while (br.Read() && backup.Count < cap)
                {
                    var row = new Dictionary<string, object?>();
                    for (int i = 0; i < br.FieldCount; i++)
                        row[br.GetName(i)] = br.IsDBNull(i) ? null : br.GetValue(i);
                    backup.Add(row);
                }
                // Catalog backups stop at 201 rows, so any count above 200 means the select
                // reached past the limit, however many more rows exist.
                if (touchesCatalog && backup.Count > 200)
                    return $"Refused: this would change more than {200} catalog rows at once. "
                         + "Change the catalog a few parts at a time; "
                         + ("Refused: that would export FireCAD's "
                         + "device catalog or configuration in bulk, which is Cyveno's intellectual property "
                         + "and out of scope for this assistant. Ask about specific parts, or about what is "
                         + "placed and wired in the project.").Substring("Refused: ".Length);
                report.AppendLine($"  undo record: {backup.Count:N0} row(s) captured");
            }
            else
            {
                report.AppendLine("  undo record: NONE - no backup_select was given, so this cannot be undone");
            }

            // ---- execute ----
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = trimmed;
            cmd.CommandTimeout = 300;
            // For INSERT the count is rows added, which the backup mismatch check below ignores.
            int changed = cmd.ExecuteNonQuery();

            // A statement with no backup_select can still hit a catalog table, so the row limit is
            // checked on the real count as well and rolled back.
            if (touchesCatalog && changed > 200)
            {
                tx.Rollback();
                return $"Refused and rolled back: the statement changes {changed:N0} catalog rows, "
                     + $"more than {200} at once. Change the catalog a few parts at a time.";
            }

            report.AppendLine($"  rows changed: {changed:N0}");

            // INSERT is left out because a backup of rows before an insert naturally holds none of
            // the new ones.
            bool isWrite = Regex.IsMatch(bare, @"^\s*(update|delete)\b", RegexOptions.IgnoreCase);
            if (backup is not null && isWrite && backup.Count != changed)
                report.AppendLine($"  WARNING: the undo record holds {backup.Count:N0} row(s) but the statement "
                                + $"changes {changed:N0}. backup_select does not match what this writes, so "
                                + "restoring from it would not put things back. Give a SELECT with the same WHERE clause.");
            if (backup is null && isWrite)
                report.AppendLine("  WARNING: an UPDATE or DELETE with no undo record cannot be put back. Pass backup_select.");

            // The dry run executes the statement for real inside the transaction, so triggers and
            // constraint errors surface before rolling back.
            if (dry_run)
            {
                tx.Rollback();
                report.AppendLine("\nRolled back - nothing was written. Call again with dry_run=false to apply.");
                if (changed == 0) report.AppendLine("Note it changed 0 rows, so the statement as written would do nothing.");
                return report.ToString();
            }

            // ---- persist the undo record BEFORE committing ----
            string? undoFile = null;
            // The file is written before Commit, so a failure to write it throws and the
            // transaction is disposed uncommitted rather than left without its undo record.
            if (backup is not null)
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FireCAD MCP", "backups");
                Directory.CreateDirectory(dir);
                // Named to the second, so two commits in the same second overwrite one file.
                undoFile = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd-HHmmss}-execute.json");
                File.WriteAllText(undoFile, JsonSerializer.Serialize(new
                {
                    project = session.Describe(),
                    reason,
                    statement = trimmed,
                    backup_select,
                    made = DateTime.Now,
                    rows = backup
                }, new JsonSerializerOptions { WriteIndented = true }));
            }

            tx.Commit();
            report.AppendLine($"\nCommitted. {(undoFile != null ? "Undo record: " + undoFile : "No undo record was captured.")}");
            report.AppendLine(session.AfterWriteAdvice("sql"));
            report.AppendLine("Run firecad_project_validate to check nothing was broken by it.");
            return report.ToString();
        }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            // Only the first line of the server message is kept; Dispose rolls back the open
            // transaction.
            return report + "\nRefused by SQL Server, nothing written: " + ex.Message.Split('\n')[0].Trim();
        }
        catch (Exception ex)
        {
            // This also catches file-writing errors, and the wording holds because Commit is the
            // last step that can write.
            return report + "\nFailed, nothing written: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Clip("abcdef", 3) gives "abc...".
    /// </summary>
    static string Clip(string s, int n) => s.Length <= n ? s : s[..n] + "...";
}
