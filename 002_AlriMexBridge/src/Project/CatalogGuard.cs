using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace AlriMex.Bridge.Project;

/// <summary>
/// Keeps read_catalog away from catalog BULK. FireCAD's device database and every part's
/// configuration data are Cyveno's intellectual property and out of scope for this bridge. These
/// limits are the guardrails against bulk extraction: per-query row caps, per-hour row budgets,
/// and hourly allowances for adding parts to the device database.
/// </summary>
public sealed class CatalogGuard
{
    /// <summary>Hard ceiling per read_catalog call, whatever the caller asks for.</summary>
    public const int RowsPerCatalogRead = 25;

    /// <summary>Rolling cap on device-database rows handed back, across all read_catalog calls.</summary>
    public const int CatalogRowsPerHour = 300;

    /// <summary>Cap on catalog rows per write.</summary>
    public const int CatalogRowsPerWrite = 200;

    /// <summary>Parts that may be added to the device database per hour.</summary>
    public const int DatabaseWritesPerHour = 20;

    /// <summary>dry_run adds no parts but still runs the catalog query, so it has its own allowance.</summary>
    public const int DatabaseDryRunsPerHour = 40;

    private readonly object _lock = new();
    /// <summary>
    /// Each catalog read is logged with its time and its row count. The hourly spend is the sum
    /// over entries younger than one hour.
    /// </summary>
    private readonly Queue<(DateTime At, int Rows)> _spent = new();
    private readonly Queue<DateTime> _databaseWrites = new();
    private readonly Queue<DateTime> _databaseDryRuns = new();

    // The device database (dbo.DeviceTable), its per-device detail and configuration blobs, and the
    // template stores built from them - what FireCAD's Device Manager works over.
    private static readonly HashSet<string> CatalogTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "DeviceTable", "DeviceDetails", "DeviceTypeTemplates", "DeviceTypeTemplateDevices",
        "DeviceTypeTemplateGroups", "CircuitTemplates", "CircuitTemplateDevices", "CircuitTemplateGroups",
        "CircuitLimitTemplates", "TemplateDevices", "Templates", "TemplateFiles", "LimitTypes",
        "Manufacturers", "ProductLines", "Categories", "CircuitClasses", "Cables", "ConduitTable",
        "AssemblyPartsTable", "AssemblyConfiguration", "CustomPropertiesTable", "DefaultBlockDefinitions",
        "VoltageTypes", "SegmentTypes", "MainCircuitTypes", "pnl_CircuitFunctions", "pnl_DeviceFunctions",
        "pnl_FunctionValuesEnum", "pnl_LoopTypeEnum", "pnl_PointTypeEnum",
    };

    // A query that touches one of these selects out of THIS project's data.
    private static readonly HashSet<string> ProjectAnchors = new(StringComparer.OrdinalIgnoreCase)
    {
        "EntitiesTable", "EntityPropertiesTable", "CircuitDevices", "Circuits", "CircuitLimits",
        "DeviceTypes", "SegmentCircuits", "SegmentTable", "LockedAddresses",
    };

    // Joins that name a project table without restricting anything: cross joins and always-true ON clauses.
    private static readonly Regex FakeAnchor = new(@"\bcross\s+join\b|\bon\s+(1\s*=\s*1|0\s*=\s*0|'[^']*'\s*=\s*'[^']*')",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // SQL identifiers, with or without [brackets], for spotting references to the device catalog.
    private static readonly Regex Identifier = new(@"\[?([A-Za-z_][A-Za-z0-9_]*)\]?", RegexOptions.Compiled);

    public const string BulkRefusal =
        "Refused: that would export FireCAD's device catalog or configuration in bulk, which is Cyveno's "
      + "intellectual property and out of scope for this assistant. Ask about specific parts, or about "
      + "what is placed and wired in the project.";

    /// <summary>Classifies a query: <c>touchesCatalog</c> is whether it names a device-catalog table,
    /// <c>selectsThisProject</c> whether it genuinely selects from this project's own tables.</summary>
    public (bool touchesCatalog, bool selectsThisProject) Classify(string sql)
    {
        // String literals are blanked first, so a table name inside quotes is not counted. Every
        // identifier-like word is collected, including keywords and column names, and only its
        // overlap with the table sets matters.
        var tables = Identifier.Matches(StripStrings(sql))
                               .Select(m => m.Groups[1].Value)
                               .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var touchesCatalog = tables.Overlaps(CatalogTables);
        // FakeAnchor is matched against the unstripped SQL, so the text of string literals can
        // affect this test.
        var selectsThisProject = tables.Overlaps(ProjectAnchors) && !FakeAnchor.IsMatch(sql);
        return (touchesCatalog, selectsThisProject);
    }

    /// <summary>True if the query reads from the device catalog at all.</summary>
    public bool TouchesCatalog(string sql) => Classify(sql).touchesCatalog;

    /// <summary>Catalog rows still available this hour, also bounded by RowsPerCatalogRead.</summary>
    public int CatalogRowsAvailable(int wanted)
    {
        lock (_lock)
        {
            Expire();
            int spent = _spent.Sum(s => s.Rows);
            // The result is bounded by the per-call cap and by what is left of the hourly budget.
            // For example, with 290 rows spent and 25 wanted, the answer is 10. A negative request
            // gives 0.
            return Math.Max(0, Math.Min(Math.Min(wanted, RowsPerCatalogRead), CatalogRowsPerHour - spent));
        }
    }

    /// <summary>Counts one database call (a real add, or a dry_run) against its hourly allowance, or
    /// says why it cannot run. The two are throttled separately: a dry run spends no new devices but
    /// still queries the catalog, so it is allowed more often than an add.</summary>
    public string? TakeDatabaseCall(bool dryRun)
    {
        lock (_lock)
        {
            // Adds and dry runs keep separate logs, so using up one allowance does not block the
            // other.
            var log = dryRun ? _databaseDryRuns : _databaseWrites;
            var cutoff = DateTime.UtcNow.AddHours(-1);
            while (log.Count > 0 && log.Peek() < cutoff) log.Dequeue();

            int allowance = dryRun ? DatabaseDryRunsPerHour : DatabaseWritesPerHour;
            // The allowance is checked before anything is recorded, so a refused call does not use
            // up the allowance.
            if (log.Count >= allowance)
                return dryRun
                    ? $"The device database has been checked {allowance} times in the last hour, the allowance for adding {DatabaseWritesPerHour} parts. Try again later, or add the part to this project instead."
                    : $"{DatabaseWritesPerHour} parts have been added to the device database in the last hour, the limit. Try again later, or add the part to this project instead.";

            // A slot is used as soon as the call is allowed, whether or not the database work that
            // follows succeeds.
            log.Enqueue(DateTime.UtcNow);
            return null;
        }
    }

    public void SpendCatalogRows(int rows)
    {
        // Nothing is recorded for a read that returned no rows.
        if (rows <= 0) return;
        lock (_lock) { Expire(); _spent.Enqueue((DateTime.UtcNow, rows)); }
    }

    private void Expire()
    {
        var cutoff = DateTime.UtcNow.AddHours(-1);
        while (_spent.Count > 0 && _spent.Peek().At < cutoff) _spent.Dequeue();
    }

    /// <summary>
    /// Doubled quotes count as part of the literal, so 'O''Brien' collapses to a single ''.
    /// </summary>
    private static string StripStrings(string sql) => Regex.Replace(sql, @"'([^']|'')*'", "''");
}
