/*
 * Adds device parts to a project database or to the user's device database, and lists or extracts
 * the documents stored with a part. Both writing tools build rows as case-insensitive
 * column-to-value dictionaries grouped by table, either from hosted catalog data or from a JSON
 * spec. Plan then matches name-keyed lookups to existing ids, drops columns the live schema lacks,
 * and splits rows into new and already present by primary key. Apply writes a JSON record of the
 * keys it will insert and inserts only the new rows, parents before children, in one transaction.
 * A dry run stops after the report, before Apply. Connection and circuit defaults come from the
 * conventions that existing rows in the same database show for each circuit type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using AlriMex.Bridge.Project;
using Microsoft.Data.SqlClient;
using ModelContextProtocol.Server;

namespace AlriMex.Bridge.Tools;

/// <summary>
/// Creating parts inside a project or the user's device database - the equivalent of a human
/// adding a device in the Device Palette and filling in its connections, before Update Project
/// would ever run.
/// </summary>
[McpServerToolType]
public static class PartsTools
{
    // The spec document the agent receives on `alrimex_project_create_part`, `spec='help'`, or
    // on a rejected spec.
    private const string SpecHelp =
        """
        alrimex_project_create_part spec (JSON). Required: part_no, manufacturer, description, part_type (module | assembly | card | hardware), and for module/assembly one of block_like_part / block_name.
        {
          "part_no": "XYZ-15",
          "manufacturer": "Acme",                  // matched by name in the project, created if absent; also the palette template name
          "description": "WALL STROBE 15cd RED",
          "part_type": "module",                   // module = placed device; assembly = panel/cabinet; card = board inside an assembly; hardware = accessory
          "category": "Strobe",                    // optional
          "block_like_part": "P2RL",               // reuse the plan/riser/point-to-point symbols of a part already in the project (preferred)
          "block_name": "NFPA 170 EM STROBE WALL", // or a block by name from DefaultBlockDefinitions
          "markers": "C, WP",                      // optional on-drawing attribute marker
          "fields": { "AddressQuantity": 1, "Mounting": "W", "IsCeilingMount": false, "RequiredConnectionQty": 1, "BatteryCalcCurrentStdby": 0.02 },   // any DeviceTable column
          "datasheet": "C:\\Users\\me\\Downloads\\xyz-15.pdf",   // copied to <project>\Datasheets, linked as the part's datasheet, embedded in the project
          "manual": "C:\\Users\\me\\Downloads\\xyz-install.pdf", // copied and embedded; noted on the part
          "connections": [                           // how the device connects (field devices, cards' inputs). type = a LimitTypes.TypeName in the project
            { "type": "NAC", "selection_group": "NAC", "description": "24VDC",
              "options": [ { "description": "15cd", "candela": 15, "standby": 0, "alarm": 0.066 },
                             { "description": "30cd", "candela": 30, "standby": 0, "alarm": 0.094 } ] },
            { "type": "SLC EST MODULES SENSORS", "options": [ { "description": "MODULE", "standby": 0.00025, "alarm": 0.00025 } ] }
          ],
          "circuits": [                              // circuits the part ORIGINATES (cards, power supplies, amplifiers, I/O modules)
            { "name": "NAC 1", "label": "NAC1", "class": "B", "voltage": 24, "current_limit": 3, "watts": 0, "min_voltage": 16, "eol": "4.7k", "accepts": ["NAC", "STROBE"], "cable": "14/2 FPLP" }
          ],
          "assembly_parts": ["XYZ-MAIN", "XYZ-NAC-CARD"]   // for an assembly: sub-parts built in by default (must already be in the project)
        }
        Options: each has description, standby (A), alarm (A), and optionally candela, watts, db, battery, voltage, min_voltage, label_format.
        Report shape, Apply Device Address Qty, dB loss and wirepath colour are NOT yours to set: they are read off how each circuit type already behaves in THIS project's catalog (its existing circuit templates and connection options), so a database with its own type names - MX LOOP, ADDRESSABLE, SPEAKER - gets the same treatment as the standard one. The result says what was inferred and from how many rows. Only a type nothing in the project uses yet falls back to its name.
        Two connection groups with DIFFERENT selection_group values are both required; alternatives need fields.RequiredConnectionQty = 1.
        """;

    /// <summary>
    /// Returns the refusal text when the session has no open project and null otherwise; every
    /// caller treats null as permission to go on.
    /// </summary>
    private static string? Guard(ProjectSession s) => !s.IsOpen
        ? "No project is open. Call alrimex_project_open first (no argument for the project AlriMex has open)."
        : null;

    /// <summary>Which database a tool writes to: the project (the default) or the user's own
    /// device database. Both hold the same tables, so every Plan/Apply below runs unchanged
    /// against either.</summary>
    private static bool IsDatabase(string? destination) =>
        string.Equals(destination?.Trim(), "database", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides which session a writing tool works on and returns exactly one of (session, null) or
    /// (null, error). A blank destination or 'project' uses the caller's open project. 'database'
    /// opens a separate session on the device database, which the caller then uses in place of its
    /// own.
    /// </summary>
    internal static (ProjectSession?, string?) Destination(ProjectSession session, CatalogGuard guard,
        string? destination, bool dryRun)
    {
        // Leading and trailing spaces are ignored, so " Project " also selects the open project.
        if (string.IsNullOrWhiteSpace(destination)
            || string.Equals(destination.Trim(), "project", StringComparison.OrdinalIgnoreCase))
        {
            // The project route still requires an open project; the database route does not.
            var err = Guard(session);
            return err == null ? (session, null) : (null, err);
        }
        // Any other word is rejected before the guard is asked, so a misspelt destination never
        // counts as a database call.
        if (!IsDatabase(destination))
            return (null, "destination must be 'project' or 'database'.");
        // The guard is consulted before the database is opened, so a refused call never connects;
        // a non-null reply is passed back as the refusal.
        var denied = guard.TakeDatabaseCall(dryRun);
        if (denied != null) return (null, denied);
        // A new session object keeps the caller's project session untouched while the device
        // database is written.
        var db = new ProjectSession();
        try
        {
            var status = db.OpenDatabase(ProjectSession.DeviceDatabaseInstance, ProjectSession.DeviceDatabaseName);
            // OpenDatabase can fail without throwing, so IsOpen is checked and its status text is
            // reported.
            if (!db.IsOpen)
                return (null, "The device database could not be opened: " + status);
        }
        catch (Exception e)
        {
            // A failure that does throw while opening becomes a message too, naming the LocalDB
            // instance.
            return (null, $@"The device database (localdb)\{ProjectSession.DeviceDatabaseInstance} could not be opened: {e.Message}");
        }
        return (db, null);
    }

    /// <summary>
    /// Runs the license check, then parses and limits the part numbers, routes to a destination and
    /// fetches the parts from the hosted catalog. It then plans the merge against the target
    /// database, reports it, and applies it only when dry_run is false and at least one row is new.
    /// </summary>
    [McpServerTool(Name = "alrimex_project_add_part")]
    [Description("Add parts from the standard AlriMex catalog to THIS project without Update Project: the device rows (assembly sub-parts included), manufacturer template placement, connection options, originated circuits, and the lookups they need (limit types, cables, block definitions). Insert-only: anything the project already has is kept, never overwritten. Needs internet (fetches from the AlriMex server with the bridge's license). part_numbers: '|'-separated exact part numbers. dry_run=true shows what would be added. destination='database' adds ONE part to the user's own device database instead, so every new project has it (existing projects get it with Update Project); that database is written, never read, and takes 20 parts an hour.")]
    public static string AddPart(ProjectSession session, LicenseGate license, HostedCatalog catalog, CatalogGuard guard,
        [Description("Exact catalog part numbers separated by '|', e.g. 'SIGA-CT1|SIGA-CT2'. Up to 50 (one with destination='database').")] string part_numbers,
        [Description("Optional manufacturer name to disambiguate a part number that several manufacturers use.")] string? manufacturer = null,
        [Description("true = report only (default); false = apply.")] bool dry_run = true,
        [Description("'project' (default): this project. 'database': the user's device database, one part per call.")] string? destination = null)
    {
        // Any non-null text from the license gate is returned as the refusal before any other
        // work.
        var denied = license.Check();
        if (denied != null) return denied;
        // Splits on '|', drops empty pieces, trims each and removes case-insensitive duplicates;
        // for example "A| a |B||" becomes ["A", "B"].
        var numbers = (part_numbers ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                          .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The count limits are checked after de-duplication, so repeated numbers do not count
        // against the 50.
        if (numbers.Count == 0) return "Give at least one part number.";
        if (numbers.Count > 50) return "At most 50 part numbers per call.";
        // The device database takes exactly one part per call, so this is checked before
        // Destination can take a database call.
        if (IsDatabase(destination) && numbers.Count > 1)
            return "One part per call when adding to the device database.";
        var (owner, routeErr) = Destination(session, guard, destination, dry_run);
        if (routeErr != null) return routeErr;
        // From here on, session is whichever database Destination chose, and every later query and
        // write goes to it.
        session = owner!;

        // FetchParts returns the rows of the parts it found, grouped by table, along with the
        // numbers it could not find; a non-null error ends the call.
        var (fetched, fetchErr) = catalog.FetchParts(numbers, manufacturer);
        if (fetchErr != null) return fetchErr;
        // Only when every number is missing does the call end here; a partial hit goes on and
        // lists the missing numbers in the report.
        if (fetched!.Found.Count == 0)
            return $"The standard catalog has none of: {string.Join(", ", fetched.Missing)}. Check the spelling with alrimex_part_lookup on the AlriMex MCP server; if the part is genuinely not catalogued, ask AlriMex Support to add it, or build it here with alrimex_project_create_part from its datasheet.";

        try
        {
            // The connection is disposed when the try block exits, whether by return or by
            // exception.
            using var cn = session.Open();
            // Each fetched table becomes a list of case-insensitive column-to-value dictionaries,
            // the same shape CreatePart builds, so that the single Plan routine can merge both.
            var plan = Plan(cn, fetched.Tables.ToDictionary(kv => kv.Key, kv => kv.Value.Select(row => row.ToDictionary(c => c.Key, c => (object?)c.Value, StringComparer.OrdinalIgnoreCase)).ToList(), StringComparer.OrdinalIgnoreCase));

            var sb = new StringBuilder();
            sb.AppendLine(dry_run ? $"DRY RUN. Adding to {session.Describe()}:" : $"Added to {session.Describe()}:");
            if (fetched.Missing.Count > 0)
                sb.AppendLine($"Not in the standard catalog (skipped): {string.Join(", ", fetched.Missing)}");
            sb.AppendLine();
            sb.AppendLine("## Parts");
            // Rows yields new rows first and kept rows after, so the parts list shows added parts
            // ahead of those already present.
            foreach (var d in plan.Rows("DeviceTable"))
            {
                var status = plan.IsNew("DeviceTable", d) ? "NEW" : "already in project, kept as is";
                // The warning appears only for a new part with no BlockId whose PartTypeId reads
                // as 0 or 1 (module or assembly). An unreadable PartTypeId gives null from Int,
                // which matches neither value.
                sb.AppendLine($"- {Str(d["PartNo"])} ({Str(d["Description"])}) [{status}]" +
                    (plan.IsNew("DeviceTable", d) && d["BlockId"] == null && Int(d["PartTypeId"]) is 0 or 1
                        ? "  WARNING: no plan block in the catalog either; it will not place until one is assigned" : ""));
            }
            // Template names are taken from new and kept rows alike, with duplicates removed.
            var newTemplates = plan.Rows("Templates").Select(t => Str(t["TemplateName"])).Distinct().ToList();
            if (newTemplates.Count > 0)
                sb.AppendLine($"\nDevice Palette template(s): {string.Join(", ", newTemplates)}");

            sb.AppendLine();
            sb.AppendLine("## Rows");
            sb.AppendLine("| table | new | already present |");
            sb.AppendLine("|---|---|---|");
            // Walks Order so the table counts appear in insert order; tables with no rows in
            // either group are left out.
            foreach (var (t, _) in Order)
            {
                int a = plan.NewCount(t), k = plan.KeptCount(t);
                if (a + k > 0) sb.AppendLine($"| {t} | {a} | {k} |");
            }
            // Remapped is filled by Plan when a catalog lookup row matched a project row of the
            // same name but a different id.
            if (plan.Remapped.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Matched by name to rows this project already had under a different id (ids rewritten):");
                foreach (var m in plan.Remapped) sb.AppendLine($"- {m}");
            }
            if (plan.DroppedColumns.Count > 0)
                sb.AppendLine($"\nColumns the project's schema lacks were skipped: {string.Join(", ", plan.DroppedColumns.Take(12))}{(plan.DroppedColumns.Count > 12 ? ", ..." : "")}");

            // This is checked before dry_run, so a call with nothing new returns without writing a
            // backup record even when dry_run is false.
            if (plan.TotalNew == 0)
            {
                sb.AppendLine("\nNothing to add: every row is already in the project.");
                return sb.ToString();
            }
            if (dry_run) { sb.AppendLine("\nCall again with dry_run=false to apply."); return sb.ToString(); }

            // Apply writes the inserted-keys record first and returns its path, which the report
            // shows as the undo record.
            var backup = Apply(session, cn, plan, "add-part");
            sb.AppendLine($"\nInserted {plan.TotalNew} row(s). Undo record (keys of every inserted row): {backup}");
            sb.AppendLine(session.AfterWriteAdvice("parts"));
            return sb.ToString();
        }
        catch (Exception e) { return $"Failed (nothing was written; the transaction rolled back): {e.GetType().Name}: {e.Message}"; }
    }

    /// <summary>
    /// Validates a JSON spec and queues rows for the part: device, manufacturer, template,
    /// category, symbols, markers, documents, connection options, originated circuits and assembly
    /// links. It then runs the same Plan and Apply as AddPart. Every lookup and validation runs
    /// before any write, so an early return leaves the database unchanged.
    /// </summary>
    [McpServerTool(Name = "alrimex_project_create_part")]
    [Description("Create a NEW part in THIS project from a datasheet the assistant has read: the catalog row, manufacturer and palette template, plan block (copied from a similar part or named), connection options with currents, originated circuits, assembly sub-parts, on-drawing markers, and the datasheet / install manual stored with the project. Refuses a part number the project already has (use alrimex_project_add_part for catalog parts, alrimex_set_device_fields to edit). spec is JSON; call with spec='help' for the shape. dry_run=true shows the full plan. destination='database' creates it in the user's own device database instead, so every new project has it (existing projects get it with Update Project); that database is written, never read, and takes 20 parts an hour.")]
    public static string CreatePart(ProjectSession session, LicenseGate license, CatalogGuard guard,
        [Description("JSON spec, or 'help' for the format.")] string spec, [Description("true = report only (default); false = apply.")] bool dry_run = true,
        [Description("'project' (default): this project. 'database': the user's device database.")] string? destination = null)
    {
        var denied = license.Check();
        if (denied != null) return denied;
        // 'help' is answered before routing, so asking for the format never takes a database call.
        if (string.Equals(spec?.Trim(), "help", StringComparison.OrdinalIgnoreCase)) return SpecHelp;
        var (owner, routeErr) = Destination(session, guard, destination, dry_run);
        if (routeErr != null) return routeErr;
        session = owner!;
        JsonElement s;
        // A null spec becomes "", which the JSON deserializer rejects, so it lands in the
        // JsonException branch with the format attached.
        try { s = JsonSerializer.Deserialize<JsonElement>(spec ?? ""); }
        catch (JsonException e) { return "spec is not valid JSON: " + e.Message + "\n\n" + SpecHelp; }
        // Valid JSON that is not an object, such as an array or a bare string, gets the format
        // text alone.
        if (s.ValueKind != JsonValueKind.Object) return SpecHelp;

        var partNo = Prop(s, "part_no")?.Trim();
        var mfgName = Prop(s, "manufacturer")?.Trim();
        var description = Prop(s, "description")?.Trim();
        if (string.IsNullOrEmpty(partNo) || string.IsNullOrEmpty(mfgName) || string.IsNullOrEmpty(description))
            return "part_no, manufacturer and description are required." + "\n\n" + SpecHelp;
        // PartType maps aliases to 0 through 3. A spec without part_type gives null from Prop,
        // which PartType maps to 0, so a missing type means module.
        var type = PartType(Prop(s, "part_type"));
        if (type == null) return "part_type must be module, assembly, card or hardware.";

        var today = DateTime.Now;
        // The same stamp fills CreatedByUser on the device and Name on every connection option
        // below.
        var createdBy = $"AlriMex MCP {today:yyyy-MM-dd}";

        try
        {
            var warnings = new List<string>();
            // Rows queued per table and keyed case-insensitively; nothing reaches the database
            // until Apply.
            var tables = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.OrdinalIgnoreCase);
            // Table returns the list for a name, creating an empty one on first use.
            List<Dictionary<string, object?>> Table(string name) => tables.GetOrAdd(name);
            using var cn = session.Open();

            // Lookups, matched by name and created when absent.
            var exists = ProjectTools.Scalar(cn, "select count(*) from DeviceTable where ltrim(rtrim(PartNo))=@p", new SqlParameter("@p", partNo));
            // Scalar returns the count as text, so anything other than "0" means the part number
            // is already taken.
            if (exists != "0")
                return session.Mode == SourceMode.Database
                    ? $"'{partNo}' is already in the device database. For a newer datasheet, change it with alrimex_project_update_part (destination='database'), or pick a distinct part number (e.g. '{partNo}-CUSTOM')."
                    : $"'{partNo}' is already in this project. For a newer datasheet, change it with alrimex_project_update_part; or pick a distinct part number (e.g. '{partNo}-CUSTOM').";

            // A manufacturer is found by trimmed name; when none exists, a new row is queued under
            // a fresh Guid and the device row points at that Guid.
            var mfgId = FindGuid(cn, "Manufacturers", "ManufacturerGuid", "ManufacturerName", mfgName);
            if (mfgId == null) { mfgId = Guid.NewGuid(); Table("Manufacturers").Add(Row(("ManufacturerGuid", mfgId), ("ManufacturerName", mfgName))); }

            // The palette template name is the spec's "template" value when given, otherwise the
            // manufacturer name.
            var tmplName = Prop(s, "template")?.Trim() ?? mfgName;
            var tmplId = FindGuid(cn, "Templates", "TemplateId", "TemplateName", tmplName);
            if (tmplId == null) { tmplId = Guid.NewGuid(); Table("Templates").Add(Row(("TemplateId", tmplId), ("TemplateName", tmplName))); }

            // Category stays null unless the spec names one; a donor part may supply it further
            // down.
            Guid? catId = null;
            var catName = Prop(s, "category");
            if (!string.IsNullOrWhiteSpace(catName))
            {
                catId = FindGuid(cn, "Categories", "CategoryGuid", "CategoryName", catName.Trim());
                if (catId == null) { catId = Guid.NewGuid(); Table("Categories").Add(Row(("CategoryGuid", catId), ("CategoryName", catName.Trim()))); }
            }

            Guid? donorCategory = null, donorLine = null;
            var donorMarkers = new List<(string? Name, string? Value, bool IsAttribute, int? LabelOrder)>();
            var inherited = new List<string>();
            // Identity, type, audit stamps and the exclude/pass-through flags are set here;
            // symbols, donor values and spec fields are added to this same dictionary afterwards.
            var row = Row(
                ("DeviceId", Guid.NewGuid()), ("PartNo", partNo), ("Description", description),
                ("ManufacturerGuid", mfgId), ("CategoryGuid", catId), ("PartTypeId", type),
                ("CreatedByUser", createdBy), ("CreatedDateTime", today), ("LastEditDateTime", today),
                ("ExcludeFromReport", false), ("ExcludeFromRiser", false), ("ExcludeFromLegend", false),
                ("IsPassThrough", false), ("GenerateBatteryCalculation", false));
            // Every child row queued below uses this Guid as its DeviceId.
            var deviceId = (Guid)row["DeviceId"]!;

            // Symbols. Reusing an existing part's symbols is the preferred route.
            var symbolDesc = "none";
            var blockLike = Prop(s, "block_like_part");
            if (!string.IsNullOrWhiteSpace(blockLike))
            {
                // The donor's columns are read by position: 0-2 are the plan, point-to-point and
                // riser blocks, 3-9 are placement defaults, 10-11 are category and product line,
                // and 12 is the donor's DeviceId.
                var donor = ProjectTools.Rows(cn, "select top 1 BlockId, PtpBlockId, RiserBlockId, BlockOrientation, DefaultScale, DefaultLayer, DefaultColorIndex, IsCeilingMount, DefaultColumn, ReportSequence, CategoryGuid, ProductLineGuid, DeviceId from DeviceTable where ltrim(rtrim(PartNo))=@p", new SqlParameter("@p", blockLike.Trim()));
                // An unknown donor ends the call before anything is queued for writing.
                if (donor.Count == 0) return $"block_like_part '{blockLike}' is not in this project (alrimex_project_query on DeviceTable to find one that is).";
                var d = donor[0];
                // The index order differs from the column names: d[1] is PtpBlockId and d[2] is
                // RiserBlockId.
                row["BlockId"] = G(d[0]); row["PtpBlockId"] = G(d[1]); row["RiserBlockId"] = G(d[2]);
                row["BlockOrientation"] = Int(d[3]); row["DefaultScale"] = Dec(d[4]); row["DefaultLayer"] = d[5]; row["DefaultColorIndex"] = Int(d[6]); row["IsCeilingMount"] = Bool(d[7]); row["DefaultColumn"] = Int(d[8]); row["ReportSequence"] = Int(d[9]);
                // A null block id prints as "none" in the report.
                symbolDesc = $"same symbols as {blockLike.Trim()} (plan {d[0] ?? "none"}, riser {d[2] ?? "none"}, point-to-point {d[1] ?? "none"})";
                donorCategory = G(d[10]);
                donorLine = G(d[11]);
                // Its on-drawing markers come across too.
                var donorDevice = G(d[12]);
                // The donor's custom properties are copied, with IsAttribute true when the stored
                // value is null. They are used only if the spec gives no markers of its own.
                if (donorDevice is { } dd)
                    foreach (var c in ProjectTools.Rows(cn, "select CustomPropertyName, CustomPropertyValue, IsAttribute, LabelOrder from CustomPropertiesTable where DeviceId=@d", new SqlParameter("@d", dd)))
                        donorMarkers.Add((c[0], c[1], Bool(c[2]) ?? true, Int(c[3])));
            }
            else
            {
                var blockName = Prop(s, "block_name");
                if (!string.IsNullOrWhiteSpace(blockName))
                {
                    // The name must match exactly first; a miss then looks for up to 15 names
                    // containing the given text as suggestions.
                    var b = ProjectTools.Rows(cn, "select BlockId, BlockName from DefaultBlockDefinitions where BlockName=@n", new SqlParameter("@n", blockName.Trim()));
                    if (b.Count == 0)
                    {
                        var near = ProjectTools.Rows(cn, "select top 15 BlockName from DefaultBlockDefinitions where BlockName like @n order by BlockName", new SqlParameter("@n", "%" + blockName.Trim() + "%"));
                        return $"No block named '{blockName}' in this project. " + (near.Count > 0 ? "Similar: " + string.Join("; ", near.Select(x => x[0])) : "alrimex_project_query: select BlockName from DefaultBlockDefinitions order by BlockName");
                    }
                    // A single named block is used for plan, riser and point-to-point alike.
                    row["BlockId"] = row["RiserBlockId"] = row["PtpBlockId"] = G(b[0][0]);
                    symbolDesc = $"block '{b[0][1]}' for plan, riser and point-to-point";
                }
                else if (type is 0 or 1)
                {
                    // Prop returns the raw text of a JSON boolean, so both true and "true" pass
                    // this check.
                    var noBlock = Prop(s, "allow_no_block");
                    if (noBlock == null || !noBlock.Equals("true", StringComparison.OrdinalIgnoreCase))
                        return "A module or assembly needs a plan symbol or it cannot be placed. Give block_like_part (an existing part in this project whose symbols to reuse, the usual choice) or block_name (from DefaultBlockDefinitions), or allow_no_block: \"true\" to create it anyway.";
                }
            }
            // A part whose symbols are reused also takes its category (unless one was given) and product line.
            if (catId == null && donorCategory is { } dc) { row["CategoryGuid"] = dc; inherited.Add("category"); }
            // The product line always comes from the donor when it has one; the category only when
            // the spec gave none.
            if (donorLine is { } dl) { row["ProductLineGuid"] = dl; inherited.Add("product line"); }

            // Column names map to their SQL types for this database, so fields are checked against
            // the schema actually present.
            var cols = Columns(cn, "DeviceTable");
            if (s.TryGetProperty("fields", out var f) && f.ValueKind == JsonValueKind.Object)
                foreach (var kv in f.EnumerateObject())
                {
                    // An unknown column ends the call with a pointer to the schema tool, rather
                    // than being dropped silently.
                    if (!cols.TryGetValue(kv.Name, out var sqlType))
                        return $"fields.{kv.Name}: DeviceTable has no such column (alrimex_project_schema DeviceTable lists them).";
                    // DeviceId and PartNo are skipped silently so that fields cannot change the
                    // part's identity; any other column, including donor or flag values set above,
                    // is overwritten.
                    if (kv.Name.Equals("DeviceId", StringComparison.OrdinalIgnoreCase) ||
                        kv.Name.Equals("PartNo", StringComparison.OrdinalIgnoreCase)) continue;
                    // FromJson converts the value by the column's SQL type; for example 1 for a
                    // bit column becomes true.
                    row[kv.Name] = FromJson(kv.Value, sqlType);
                }

            // PDFFilePath is the field AlriMex shows as "Datasheet" and the submittal builder puts with each part.
            var docNotes = new List<string>();
            // The result is null when there is neither an open .atpx file nor a drawing folder
            // that exists; paths then stay at the source location.
            var dir = DocumentFolder(session, cn);   // beside the .atpx (Datasheets\), else beside a drawing
            foreach (var d in new[] { ("datasheet", "Datasheet"), ("manual", "Installation manual") })
            {
                var src = Prop(s, d.Item1);
                if (string.IsNullOrWhiteSpace(src)) continue;
                // A missing source file ends the call before anything is copied or written.
                if (!File.Exists(src.Trim())) return $"{d.Item1}: file not found: {src.Trim()}";
                // The stored path is where the file will be copied under Datasheets, not the path
                // it was read from.
                var path = dir == null ? src.Trim() : Path.Combine(dir, Path.GetFileName(src.Trim()));
                // The datasheet fills PDFFilePath. The manual is appended to any Notes value with
                // " | " between, and empty parts are dropped, so with no earlier Notes only
                // "Installation manual: <path>" remains.
                if (d.Item1 == "datasheet") row["PDFFilePath"] = path;
                else row["Notes"] = string.Join(" | ", new[] { Str(row.GetValueOrDefault("Notes")), "Installation manual: " + path }.Where(x => !string.IsNullOrEmpty(x)));
                // Always embedded too (DeviceDetails), so the document travels with the project.
                var bytes = File.ReadAllBytes(src.Trim());
                // One DeviceDetails row is queued for each document supplied.
                Table("DeviceDetails").Add(Row(("DetailId", Guid.NewGuid()), ("DeviceId", deviceId),
                    ("FileName", Path.GetFileName(src.Trim())), ("Title", d.Item2),
                    ("FileExtension", Path.GetExtension(src.Trim()).TrimStart('.')),
                    ("FileBytes", bytes)));
                // Size is shown in whole kilobytes by integer division, so a 900-byte file shows
                // as 0 KB.
                docNotes.Add($"{d.Item2}: {src.Trim()} -> {path} ({bytes.Length / 1024:N0} KB, also embedded in the project as a DeviceDetails row)");
            }
            // Copies are only listed here and are made after the dry-run check, so a dry run never
            // touches the file system.
            var sheetCopies = new List<(string From, string To)>();
            if (dir != null)
                foreach (var k in new[] { "datasheet", "manual" })
                {
                    var src = Prop(s, k);
                    if (!string.IsNullOrWhiteSpace(src)) sheetCopies.Add((src.Trim(), Path.Combine(dir, Path.GetFileName(src.Trim()))));
                }

            // The row is queued by reference, so later edits to it, such as AddressQuantity, still
            // reach the insert.
            Table("DeviceTable").Add(row);
            // The manufacturer's template entry, so the part appears in the palette under its
            // maker rather than loose.
            Table("TemplateDevices").Add(Row(
                ("TemplateDeviceId", Guid.NewGuid()), ("DeviceId", deviceId), ("TemplateId", tmplId)));

            // An explicit markers string replaces all donor markers with one attribute row whose
            // name and value are both that text.
            var markers = Prop(s, "markers");
            if (!string.IsNullOrWhiteSpace(markers))
                Table("CustomPropertiesTable").Add(Row(
                    ("CustomPropertyId", Guid.NewGuid()), ("DeviceId", deviceId),
                    ("CustomPropertyName", markers.Trim()), ("CustomPropertyValue", markers.Trim()),
                    ("IsAttribute", true), ("LabelOrder", 1)));
            else
                foreach (var m in donorMarkers)
                {
                    // Each donor marker is copied under the new device with a fresh id, and
                    // LabelOrder defaults to 1.
                    Table("CustomPropertiesTable").Add(Row(
                        ("CustomPropertyId", Guid.NewGuid()), ("DeviceId", deviceId),
                        ("CustomPropertyName", m.Name), ("CustomPropertyValue", m.Value),
                        ("IsAttribute", m.IsAttribute), ("LabelOrder", m.LabelOrder ?? 1)));
                    inherited.Add($"marker '{m.Value}'");
                }

            // The gear-button connections, and the circuits this part originates, read against
            // the project's own circuit types and conventions.
            var limitTypes = LimitTypesByName(cn);
            // Conventions are learned once per call from the target database's existing circuit
            // templates and connection options.
            var learned = LearnConventions(cn);
            // Conv indexes limitTypes directly, so it is only called after a type name has been
            // checked against limitTypes.
            TypeConvention Conv(string typeName) => Convention(learned, limitTypes[typeName], typeName);
            // Candela-to-area pairs already used in this database, read once for every option
            // below.
            var coverage = CoverageTable(cn);
            var optionLines = new List<string>();
            var addressAny = false;
            if (s.TryGetProperty("connections", out var conns) && conns.ValueKind == JsonValueKind.Array)
            {
                int ci = 0;
                foreach (var c in conns.EnumerateArray())
                {
                    // ci counts from 1 so that error messages name connections the way a person
                    // numbers them.
                    ci++;
                    var typeName = Prop(c, "type")?.Trim();
                    if (typeName == null || !limitTypes.TryGetValue(typeName, out var typeId))
                    {
                        // Suggestions are up to 12 known type names that contain the given text.
                        var near = limitTypes.Keys.Where(k => typeName != null && k.Contains(typeName, StringComparison.OrdinalIgnoreCase)).Take(12).ToList();
                        return $"connections[{ci}].type '{typeName}' is not a circuit type in this project. {(near.Count > 0 ? "Did you mean: " + string.Join("; ", near) : "alrimex_project_query: select TypeName from LimitTypes order by TypeName")}";
                    }
                    var conv = Conv(typeName);
                    // Address quantity for the option follows the convention; any connection with
                    // it turned on makes addressAny true.
                    var addressQty = conv.AddressQty;
                    addressAny |= addressQty;
                    // Without selection_group the type name is used, so two connections of
                    // different types become two required groups.
                    var group = Prop(c, "selection_group")?.Trim() ?? typeName;
                    var templateId = Guid.NewGuid();
                    var templateDesc = Prop(c, "description")?.Trim();
                    // Each connection gets its own single-selection group, linked to the device by
                    // a DeviceTypeTemplateDevices row.
                    Table("DeviceTypeTemplateGroups").Add(Row(
                        ("DeviceTypeTemplateGroupId", templateId),
                        ("TemplateName", Clip($"[{mfgName}] [{typeName}] [{templateDesc ?? partNo}] {partNo}")),
                        ("SingleSelectionOnly", true), ("SelectionGroup", group), ("PartsList", partNo)));
                    Table("DeviceTypeTemplateDevices").Add(Row(
                        ("DeviceTypeTemplateDeviceId", Guid.NewGuid()), ("DeviceId", deviceId), ("DeviceTypeTemplateGroupId", templateId)));

                    // A connection with no options array gets one empty option, giving zero
                    // currents and a label taken from the type name.
                    var options = c.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array
                        ? opts.EnumerateArray().ToList() : new List<JsonElement>();
                    if (options.Count == 0) options.Add(JsonSerializer.Deserialize<JsonElement>("{}"));
                    var optDesc = new List<string>();
                    foreach (var o in options)
                    {
                        var candela = Num(o, "candela");
                        var watts = Num(o, "watts");
                        var db = Num(o, "db");
                        var label = Prop(o, "description")?.Trim();
                        // Label fallback, in order: candela, then watts, then type name. For
                        // example candela 15 gives "15cd" and watts 0.5 gives "0.5W".
                        if (label == null) label = candela != null ? $"{candela:0.#}cd" : watts != null ? $"{watts:0.##}W" : typeName;
                        // Signalling coverage, from the same project's convention.
                        var coverageArea = candela is > 0 ? CoverageFor(cn, candela.Value, coverage) : 0m;
                        // Standby, alarm and battery currents default to 0 when absent or
                        // unparsable. The coverage area fills both CAX and CAY, and the label
                        // format falls back to the panel/node/circuit/address pattern.
                        var r = Row(
                            ("DeviceTypeTemplateId", Guid.NewGuid()), ("DeviceTypeTemplateGroupId", templateId), ("TypeId", typeId),
                            ("Name", createdBy), ("Description", label), ("ReqdQuantity", 1m),
                            ("ReqdStandbyCurrent", Num(o, "standby") ?? 0m), ("ReqdAlarmCurrent", Num(o, "alarm") ?? 0m),
                            ("ReqdBatteryCurrent", Num(o, "battery") ?? 0m),
                            ("ShowLabel", true), ("LabelFormat", Prop(o, "label_format") ?? "[PNL][D][NODE][D][CKT][D][ADDR]"),
                            ("Candelas", candela ?? 0m), ("CandelaString", candela?.ToString("0.#", CultureInfo.InvariantCulture)),
                            ("ReqWatts", watts), ("WattString", watts?.ToString("0.##", CultureInfo.InvariantCulture)),
                            ("Decibels", db),
                            ("DBDist", 10m), ("DBDisp", 0m),
                            ("CAX", coverageArea), ("CAY", coverageArea), ("CAZ", 0m),
                            ("Voltage", Num(o, "voltage")), ("MinVoltage", Num(o, "min_voltage")),
                            ("UseSubPointAddressing", addressQty), ("UseDeviceBatteryCurrentValues", false),
                            ("ResetCircuitVoltage", false));
                        Table("DeviceTypeTemplates").Add(r);
                        optDesc.Add($"{label} (standby {r["ReqdStandbyCurrent"]}A, alarm {r["ReqdAlarmCurrent"]}A" +
                                    (candela is null ? "" : $", {candela:0.#}cd") + (watts is null ? "" : $", {watts:0.##}W") +
                                    (db is null ? "" : $", {db:0.#}dB") + ")");
                    }
                    // The report names the basis of address quantity only when it is on.
                    optionLines.Add($"{typeName} [selection group '{group}']{(addressQty ? $" with Apply Device Address Qty on ({conv.AddressBasis})" : "")}: {string.Join("; ", optDesc)}");
                }
            }
            // When any connection applies address quantity and the spec gave no AddressQuantity,
            // the part gets 1.
            if (addressAny && row.GetValueOrDefault("AddressQuantity") == null) row["AddressQuantity"] = 1;
            // AlriMex keeps a device showing as "Unconnected" until every distinct selection
            // group it has connections for is connected.
            if (optionLines.Count > 1 && row.GetValueOrDefault("RequiredConnectionQty") == null)
            {
                var groups = Table("DeviceTypeTemplateGroups").Select(r => Str(r["SelectionGroup"])).Distinct().Count();
                if (groups > 1)
                    warnings.Add($"{groups} distinct selection groups = AlriMex expects ALL of them connected before the device stops showing as unconnected. If they are alternatives (power from NAC or from AUX POWER, not both), set fields.RequiredConnectionQty = 1.");
            }

            var originatedLines = new List<string>();
            // Circuit classes are read once and those without a name are left out, so MatchClass
            // only sees named rows.
            var classes = ProjectTools.Rows(cn, "select ClassId, ClassName, ClassGuid from CircuitClasses").Where(r => r[1] != null).ToList();
            if (s.TryGetProperty("circuits", out var circs) && circs.ValueKind == JsonValueKind.Array && circs.GetArrayLength() > 0)
            {
                // All circuits the part originates share one group id, and the group's row is
                // queued after the loop.
                var groupId = Guid.NewGuid();
                // The accepted types across all circuits, sorted and de-duplicated, become the
                // group's SelectionGroup text.
                var groupTypes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                int cn_ = 0;
                var circRows = new List<Dictionary<string, object?>>();
                foreach (var c in circs.EnumerateArray())
                {
                    cn_++;
                    var circName = Prop(c, "name")?.Trim();
                    // Name is required; every other circuit field has a default.
                    if (string.IsNullOrEmpty(circName)) return $"circuits[{cn_}].name is required.";
                    // "accepts" is the gear-button list on the circuit: which connection types
                    // may wire to this circuit.
                    var accepts = c.TryGetProperty("accepts", out var accEl) && accEl.ValueKind == JsonValueKind.Array
                        ? accEl.EnumerateArray().Select(x => x.GetString()?.Trim() ?? "").Where(x => x.Length > 0).ToList()
                        : new List<string>();
                    // A circuit must accept at least one type, and blank entries in accepts do not
                    // count.
                    if (accepts.Count == 0)
                        return $"circuits[{cn_}] ('{circName}').accepts must list at least one circuit type its devices connect with (e.g. [\"NAC\"] or [\"SLC EST MODULES SENSORS\"]).";
                    // Every accepted type must exist by name here; one unknown name ends the call.
                    foreach (var acc in accepts)
                        if (!limitTypes.ContainsKey(acc))
                            return $"circuits[{cn_}].accepts '{acc}' is not a circuit type in this project (alrimex_project_query: select TypeName from LimitTypes).";
                    // The circuit's reporting behaviour follows how this project treats the
                    // types it accepts; dB loss applies if any of them has it.
                    var accList = accepts.Select(Conv).ToList();
                    // Reporting follows the one accepted type Primary picks, while dB loss is on
                    // when any accepted type has it.
                    var conv = Primary(accList);
                    var loop = conv.ScheduleLoop;
                    var sub = conv.CircuitSubPoint;
                    var db = accList.Any(v => v.DecibelLoss);
                    // Class defaults to "B" and is upper-cased before MatchClass normalises it
                    // further.
                    var clsName = Prop(c, "class")?.Trim().ToUpperInvariant() ?? "B";
                    // MatchClass returns the class row as text: [0] ClassId, [1] ClassName, [2]
                    // ClassGuid.
                    var cls = MatchClass(classes, clsName);
                    if (cls == null)
                        return $"circuits[{cn_}].class '{clsName}' is not a circuit class in this project. This project has: {string.Join(", ", classes.Select(r => r[1]!.Trim()))}.";
                    Guid? cableId = null;
                    var cableNo = Prop(c, "cable");
                    if (!string.IsNullOrWhiteSpace(cableNo))
                    {
                        // The cable is matched on exact PartNumber; the first row found is used.
                        var cb = ProjectTools.Rows(cn, "select top 1 CableId from Cables where PartNumber=@p", new SqlParameter("@p", cableNo!.Trim()));
                        if (cb.Count == 0) return $"circuits[{cn_}].cable '{cableNo}' is not in this project's Cables table (alrimex_project_query: select PartNumber, Model, AWG from Cables).";
                        cableId = Guid.Parse(cb[0][0]!);
                    }
                    var eol = Prop(c, "eol")?.Trim();
                    var circTemplateId = Guid.NewGuid();
                    // CurrentLimit, Voltage and Watts default to 0, while CircuitLimit, taken from
                    // device_limit, and MinVoltage stay null when absent, which Apply then leaves
                    // out of the insert.
                    var circRow =
                        Row(("CircuitTemplateId", circTemplateId), ("CircuitTemplateGroupId", groupId),
                            ("CircuitName", circName), ("CircuitLabel", Prop(c, "label")?.Trim() ?? circName),
                            ("CurrentLimit", Num(c, "current_limit") ?? 0m), ("Voltage", Num(c, "voltage") ?? 0m),
                            ("Watts", Num(c, "watts") ?? 0m), ("CircuitLimit", Num(c, "device_limit")),
                            ("ClassId", cls[0] == null ? null : int.Parse(cls[0]!)), ("ClassGuid", cls[2] == null ? null : Guid.Parse(cls[2]!)),
                            ("CableId", cableId),
                            // A device-schedule loop reports in the schedule, not as a circuit report.
                            ("GenerateCircuitReport", !loop && Bool(Prop(c, "report")) != false),
                            ("IncludeInDeviceScheduleReport", loop), ("IncludeInDecibelLossReport", db),
                            ("ReportOrder", cn_),
                            // A device-schedule loop carries no EOL.
                            ("ShowEOL", !loop && eol != null), ("EOLValueString", loop ? null : eol),
                            ("MinVoltage", Num(c, "min_voltage")),
                            ("LockAddresses", false), ("TTapWirefill", false), ("UseSubPointAddressing", sub),
                            // Colour: an explicit colour wins; else the project's convention for the type.
                            ("DefaultColorIndex", Int(Prop(c, "color")) ?? conv.ColorIndex ?? (loop ? 256 : 150)),
                            ("UsePowerLimitedCurrent", false), ("UsePowerLimitedStandbyCurrent", false));
                    circRows.Add(circRow);
                    foreach (var acc in accepts)
                    {
                        groupTypes.Add(acc);
                        // One CircuitLimitTemplates row per accepted type links the circuit to the
                        // connections that may wire to it.
                        Table("CircuitLimitTemplates").Add(Row(
                            ("LimitTemplateId", Guid.NewGuid()), ("CircuitTemplateId", circTemplateId), ("TypeId", limitTypes[acc])));
                    }
                    // Watts appear in the line only when given above 0, and the loop basis is
                    // quoted so the user sees where the behaviour came from.
                    originatedLines.Add($"{circName} (label {circRow["CircuitLabel"]}): Class {clsName}, {circRow["Voltage"]}V, {circRow["CurrentLimit"]}A" +
                        (Num(c, "watts") is > 0 ? $", {circRow["Watts"]}W" : "") +
                        $", accepts {string.Join(", ", accepts)}" +
                        (loop ? $"; device-schedule report, no EOL (from {conv.TypeName}: {conv.ScheduleBasis})" : (eol != null ? $"; EOL {eol}" : "")) +
                        (db ? "; in the dB loss report" : ""));
                }
                // One circuit group for the part, carrying every circuit it originates.
                Table("CircuitTemplateGroups").Add(Row(
                    ("CircuitTemplateGroupId", groupId),
                    ("TemplateName", Clip($"[{mfgName}] {partNo}")),
                    ("SelectionGroup", Clip(string.Join(", ", groupTypes))),
                    ("PartsList", partNo)));
                // The circuit group is linked to the new device here; the circuit rows join the
                // insert list after the group.
                Table("CircuitTemplateDevices").Add(Row(
                    ("CircuitTemplateDeviceId", Guid.NewGuid()), ("DeviceId", deviceId), ("CircuitTemplateGroupId", groupId)));
                Table("CircuitTemplates").AddRange(circRows);
            }

            // An assembly's sub-parts: cards and modules this panel arrives with.
            var assemblyLines = new List<string>();
            if (s.TryGetProperty("assembly_parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
                foreach (var part in parts.EnumerateArray())
                {
                    // Empty entries are skipped; each sub-part must already exist in the target
                    // database.
                    var sub = part.GetString()?.Trim();
                    if (string.IsNullOrEmpty(sub)) continue;
                    var subRow = ProjectTools.Rows(cn, "select top 1 DeviceId, Description from DeviceTable where ltrim(rtrim(PartNo))=@p", new SqlParameter("@p", sub));
                    if (subRow.Count == 0)
                        return $"assembly_parts '{sub}' is not in this project. Add it first (alrimex_project_add_part for a catalog part, or create it), then create the assembly.";
                    // NodeName takes the sub-part's number as given; SubPartDeviceId is the
                    // existing device's id.
                    Table("AssemblyPartsTable").Add(Row(
                        ("AssemblyPartsTableId", Guid.NewGuid()), ("AssemblyDeviceId", deviceId),
                        ("SubPartDeviceId", Guid.Parse(subRow[0][0]!)), ("NodeName", sub)));
                    assemblyLines.Add($"{sub} ({subRow[0][1]})");
                }

            // Warnings are advisory and never stop the create.
            if (type == 1 && assemblyLines.Count == 0)
                warnings.Add("An assembly with no assembly_parts originates nothing until the user adds cards in the Assembly Editor.");
            if (type == 0 && optionLines.Count == 0 && originatedLines.Count == 0)
                warnings.Add("No connections and no circuits: the part will place but cannot be wired. Field devices need connection options; cards and power supplies need circuits.");
            if (row.GetValueOrDefault("PDFFilePath") == null) warnings.Add("No datasheet: the submittal builder and 'open datasheet' will have nothing for this part.");

            // Plan still matters for fresh Guids: it drops columns the schema lacks and keeps only
            // link rows whose device is known.
            var plan = Plan(cn, tables);

            var sb = new StringBuilder();
            sb.AppendLine(dry_run ? $"DRY RUN. Creating in {session.Describe()}:" : $"Created in {session.Describe()}:");
            sb.AppendLine($"- Part: {partNo}, {description}, {mfgName}, type {PartTypeName(type.Value)}{(catId != null ? ", category " + Prop(s, "category") : "")}");
            // "(new)" is shown only when the template was not found by name and a row was queued.
            sb.AppendLine($"- Palette template: {tmplName}{(Table("Templates").Count > 0 ? " (new)" : "")}");
            sb.AppendLine($"- Symbols: {symbolDesc}");
            if (inherited.Count > 0) sb.AppendLine($"- Inherited from {Prop(s, "block_like_part")?.Trim()}: {string.Join(", ", inherited)}");
            // Lists every non-null device column except identity, audit, block and document
            // columns, which appear on their own lines.
            var fields = row.Where(kv => kv.Value != null && !new[] { "DeviceId", "PartNo", "Description", "ManufacturerGuid", "CategoryGuid", "PartTypeId", "CreatedByUser", "CreatedDateTime", "LastEditDateTime", "BlockId", "PtpBlockId", "RiserBlockId", "PDFFilePath", "Notes" }.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                             .Select(kv => kv.Key + "=" + Fmt(kv.Value)).ToList();
            if (fields.Count > 0) sb.AppendLine($"- Fields: {string.Join(", ", fields)}");
            var mark = Prop(s, "markers");
            if (mark != null) sb.AppendLine($"- On-drawing marker: {mark}");
            sb.AppendLine(optionLines.Count > 0 ? "- Connection options:" : "- Connection options: none");
            foreach (var o in optionLines) sb.AppendLine($"    - {o}");
            sb.AppendLine(originatedLines.Count > 0 ? "- Originated circuits:" : "- Originated circuits: none");
            foreach (var o in originatedLines) sb.AppendLine($"    - {o}");
            if (assemblyLines.Count > 0) sb.AppendLine($"- Assembly sub-parts: {string.Join("; ", assemblyLines)}");
            if (docNotes.Count > 0)
            {
                sb.AppendLine("- Documents:");
                foreach (var d in docNotes) sb.AppendLine($"    - {d}");
            }
            if (warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Warnings:");
                foreach (var w in warnings) sb.AppendLine($"- {w}");
            }
            if (plan.DroppedColumns.Count > 0)
                sb.AppendLine($"\nColumns this project's schema lacks were skipped: {string.Join(", ", plan.DroppedColumns)}");

            sb.AppendLine();
            // Only tables with new rows are listed, in insert order.
            sb.AppendLine($"Rows: {string.Join(", ", Order.Where(o => plan.NewCount(o.Table) > 0).Select(o => o.Table + " " + plan.NewCount(o.Table)))}");

            // The dry run returns before files are copied or rows inserted.
            if (dry_run) { sb.AppendLine("\nCall again with dry_run=false to apply."); return sb.ToString(); }

            foreach (var (aSrc, aDst) in sheetCopies)
            {
                // The Datasheets folder is created on first use.
                Directory.CreateDirectory(Path.GetDirectoryName(aDst)!);
                // Copying a file onto itself is skipped by comparing full paths
                // case-insensitively; an existing file of that name is overwritten.
                if (!string.Equals(Path.GetFullPath(aSrc), Path.GetFullPath(aDst), StringComparison.OrdinalIgnoreCase))
                    File.Copy(aSrc, aDst, overwrite: true);
            }
            // Apply records the keys, then inserts every new row in one transaction.
            var backup = Apply(session, cn, plan, "create-part");
            sb.AppendLine($"\nInserted {plan.TotalNew} row(s). Undo record: {backup}");
            sb.AppendLine(session.AfterWriteAdvice("parts"));
            sb.AppendLine("This part exists only in this project. To have it in the standard catalog for every project, send the datasheet to AlriMex Support.");
            return sb.ToString();
        }
        catch (Exception e) { return $"Failed (nothing was written; the transaction rolled back): {e.GetType().Name}: {e.Message}"; }
    }

    /// <summary>
    /// Looks up a part by trimmed number in the open project, prints its linked paths, and lists
    /// each embedded file. When extract_to is given it writes each embedded file there, but only
    /// under its plain file name.
    /// </summary>
    [McpServerTool(Name = "alrimex_project_part_documents")]
    [Description("List the documents linked to or stored with a part in this project (datasheet link, detail DWG link, embedded files such as an install manual), and optionally write the embedded files out to a folder.")]
    public static string PartDocuments(ProjectSession session, LicenseGate license,
        [Description("Exact part number.")] string part_no,
        [Description("Optional folder to extract embedded files into.")] string? extract_to = null)
    {
        var denied = license.Check();
        if (denied != null) return denied;
        // This tool works on the open project only; it does not take a destination.
        var guard = Guard(session);
        if (guard != null) return guard;
        try
        {
            using var cn = session.Open();
            // Several device rows can share a part number, and each is listed in turn.
            var rows = ProjectTools.Rows(cn, "select DeviceId, PDFFilePath, DetailDWGFilePath, Notes from DeviceTable where ltrim(rtrim(PartNo))=@p", new SqlParameter("@p", part_no.Trim()));
            if (rows.Count == 0) return $"'{part_no}' is not in this project.";
            var sb = new StringBuilder($"# {part_no.Trim()}\n");
            foreach (var r in rows)
            {
                sb.AppendLine($"- Datasheet (PDFFilePath): {r[1] ?? "none"}");
                if (r[2] != null) sb.AppendLine($"- Detail DWG: {r[2]}");
                if (r[3] != null) sb.AppendLine($"- Notes: {r[3]}");
                // The command and reader are scoped to one loop pass, so each device's reader is
                // disposed before the next device is read.
                using var cmd = cn.CreateCommand();
                // datalength gives the stored size in bytes without the client summing the array.
                cmd.CommandText = "select DetailId, FileName, Title, FileExtension, datalength(FileBytes), FileBytes from DeviceDetails where DeviceId=@d";
                cmd.Parameters.AddWithValue("@d", Guid.Parse(r[0]!));
                using var rd = cmd.ExecuteReader();
                var any = false;
                while (rd.Read())
                {
                    any = true;
                    // Size is in whole kilobytes, and a null FileBytes counts as 0.
                    var line = $"- Embedded: {rd.GetString(1)} ({(rd.IsDBNull(2) ? "" : rd.GetString(2))}, {(rd.IsDBNull(4) ? 0 : rd.GetInt64(4)) / 1024:N0} KB)";
                    if (extract_to != null && !rd.IsDBNull(5))
                    {
                        // The folder is created only when there is an embedded file to write.
                        Directory.CreateDirectory(extract_to);
                        // GetFileName strips any directory part of the stored name.
                        var name = Path.GetFileName(rd.GetString(1));
                        var path = Path.Combine(extract_to, name);
                        // The root ends in a separator, so a folder "out" does not accept a path
                        // that resolves into a sibling "outside".
                        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(extract_to)) + Path.DirectorySeparatorChar;
                        // Empty, "." and ".." names, and any path that resolves outside the target
                        // folder, are reported as not extracted.
                        if (name.Length > 0 && name != "." && name != ".."
                            && Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            // An existing file of the same name is overwritten.
                            File.WriteAllBytes(path, (byte[])rd.GetValue(5));
                            line += $" -> {path}";
                        }
                        else
                            line += " (not extracted: the stored file name is not a plain file name)";
                    }
                    sb.AppendLine(line);
                }
                // Said for each device row that has no DeviceDetails rows.
                if (!any) sb.AppendLine("- Embedded files: none");
            }
            return sb.ToString();
        }
        catch (Exception e) { return "Failed: " + e.GetType().Name + ": " + e.Message; }
    }

    // --- planning helpers -------------------------------------------------

    // Parents before children: the order rows are inserted in.
    private static readonly (string Table, string PrimaryKey)[] Order =
    {
        ("Manufacturers", "ManufacturerGuid"), ("Categories", "CategoryGuid"), ("ProductLines", "ProductLineGuid"),
        ("LimitTypes", "TypeId"), ("Cables", "CableId"), ("DefaultBlockDefinitions", "BlockId"), ("Templates", "TemplateId"),
        ("DeviceTable", "DeviceId"), ("AssemblyPartsTable", "AssemblyPartsTableId"), ("CustomPropertiesTable", "CustomPropertyId"),
        ("DeviceDetails", "DetailId"), ("TemplateDevices", "TemplateDeviceId"),
        ("DeviceTypeTemplateGroups", "DeviceTypeTemplateGroupId"), ("DeviceTypeTemplates", "DeviceTypeTemplateId"),
        ("DeviceTypeTemplateDevices", "DeviceTypeTemplateDeviceId"),
        ("CircuitTemplateGroups", "CircuitTemplateGroupId"), ("CircuitTemplates", "CircuitTemplateId"),
        ("CircuitTemplateDevices", "CircuitTemplateDeviceId"), ("CircuitLimitTemplates", "LimitTemplateId")
    };

    // Lookup tables matched by name: a row arriving under another id than the project's row
    // of the same name is rewritten to the project's id.
    private static readonly (string Table, string IdColumn, string NameColumn)[] NameKeyed =
    {
        ("Manufacturers", "ManufacturerGuid", "ManufacturerName"),
        ("Templates", "TemplateId", "TemplateName"),
        ("LimitTypes", "TypeId", "TypeName"),
        ("Categories", "CategoryGuid", "CategoryName"),
        ("ProductLines", "ProductLineGuid", "ProductLineName")
    };

    /// <summary>
    /// The result of Plan: per-table rows to insert and rows already present, the column types read
    /// for each table, notes on rewritten ids, and column or table names the schema lacks.
    /// </summary>
    private sealed class MergePlan
    {
        /// <summary>
        /// New rows per table, which Apply inserts.
        /// </summary>
        public readonly Dictionary<string, List<Dictionary<string, object?>>> New = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rows whose primary key is already in the database; they are reported and never written.
        /// </summary>
        public readonly Dictionary<string, List<Dictionary<string, object?>>> Kept = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Column types per planned table, as read from INFORMATION_SCHEMA.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string>> Columns = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Human-readable notes, "table 'name': old id -&gt; project id".
        /// </summary>
        public readonly List<string> Remapped = new();
        /// <summary>
        /// Kept sorted and case-insensitive so each dropped column is reported once.
        /// </summary>
        public readonly SortedSet<string> DroppedColumns = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// New rows first, then kept rows; an absent table gives an empty sequence.
        /// </summary>
        public IEnumerable<Dictionary<string, object?>> Rows(string t) =>
            (New.GetValueOrDefault(t) ?? new()).Concat(Kept.GetValueOrDefault(t) ?? new());
        /// <summary>
        /// List.Contains compares the dictionaries by reference, so this only answers for row
        /// objects taken from this plan.
        /// </summary>
        public bool IsNew(string t, Dictionary<string, object?> row) => New.GetValueOrDefault(t)?.Contains(row) == true;
        public int NewCount(string t) => New.GetValueOrDefault(t)?.Count ?? 0;
        public int KeptCount(string t) => Kept.GetValueOrDefault(t)?.Count ?? 0;
        public int TotalNew => New.Values.Sum(l => l.Count);
    }

    /// <summary>
    /// Turns queued rows into a MergePlan. It works out id rewrites for name-keyed lookups, walks
    /// the tables in Order, converts values to the column types, and splits rows into new and kept
    /// by primary key. It reads the database but writes nothing.
    /// </summary>
    private static MergePlan Plan(SqlConnection cn, Dictionary<string, List<Dictionary<string, object?>>> tables)
    {
        var plan = new MergePlan();
        // NameKeyed rows may arrive under a different Guid than this project already
        // has for the same name; rewrite ids in later tables so they point at the
        // project's existing row.
        var canonical = new Dictionary<Guid, Guid>();
        foreach (var (t, id, name) in NameKeyed)
        {
            // Only name-keyed tables that actually have incoming rows are queried.
            if (!tables.TryGetValue(t, out var rows) || rows.Count == 0) continue;
            // Existing names are trimmed and compared case-insensitively; when one name has
            // several rows, the first row returned supplies its id.
            var existing = ProjectTools.Rows(cn, $"select [{id}], [{name}] from [{t}]")
                .Where(r => r[0] != null && r[1] != null)
                .GroupBy(r => r[1]!.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => Guid.Parse(g.First()[0]!), StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var nameVal = Str(row.GetValueOrDefault(name))?.Trim();
                var idVal = AsGuid(row.GetValueOrDefault(id));
                if (nameVal == null || idVal == null) continue;
                // A rewrite is recorded only when the name exists under a different id. An unknown
                // name keeps its id and becomes a new row.
                if (existing.TryGetValue(nameVal, out var projectId) && projectId != idVal.Value)
                {
                    canonical[idVal.Value] = projectId;
                    plan.Remapped.Add($"{t} '{nameVal}': {idVal} -> {projectId}");
                }
            }
        }

        // Known devices are those in the database plus those being inserted now, so links to a new
        // part survive the filter below.
        var knownDevices = new HashSet<Guid>(ProjectTools.Rows(cn, "select DeviceId from DeviceTable").Select(r => Guid.Parse(r[0]!)));
        if (tables.TryGetValue("DeviceTable", out var newDevices))
            foreach (var r in newDevices)
                if (AsGuid(r.GetValueOrDefault("DeviceId")) is { } did) knownDevices.Add(did);

        foreach (var (t, pk) in Order)
        {
            if (!tables.TryGetValue(t, out var rows) || rows.Count == 0) continue;
            // Link rows pointing at a device that is neither present nor incoming are dropped.
            if (t is "DeviceTypeTemplateDevices" or "CircuitTemplateDevices" or "TemplateDevices")
                rows = rows.Where(r => AsGuid(r.GetValueOrDefault("DeviceId")) is { } d && knownDevices.Contains(d)).ToList();
            if (rows.Count == 0) continue;
            var cols = Columns(cn, t);
            // A table missing from the database is noted once and all of its rows are skipped.
            if (cols.Count == 0) { plan.DroppedColumns.Add(t + " (table missing)"); continue; }
            plan.Columns[t] = cols;

            var built = new List<Dictionary<string, object?>>();
            foreach (var row in rows)
            {
                var r = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in row)
                {
                    // A column absent from the schema is dropped from that row and noted as
                    // "table.column".
                    if (!cols.TryGetValue(kv.Key, out var sqlType)) { plan.DroppedColumns.Add(t + "." + kv.Key); continue; }
                    // JsonElement values are converted by column type; values already typed pass
                    // through unchanged.
                    var v = kv.Value is JsonElement jv ? FromJson(jv, sqlType) : kv.Value;
                    // Any Guid equal to a remapped id is rewritten. For example catalog 'Acme'
                    // under X, with the project holding 'Acme' under Y, turns the Manufacturers
                    // row's own key into Y, so it lands in Kept, and a device's ManufacturerGuid X
                    // becomes Y.
                    if (v is Guid g && canonical.TryGetValue(g, out var remapped)) v = remapped;
                    r[kv.Key] = v;
                }
                built.Add(r);
            }

            // Only Guid primary keys are checked; a row whose key is not a Guid is skipped below.
            var keys = built.Select(r => r.GetValueOrDefault(pk)).OfType<Guid>().Distinct().ToList();
            var present = new HashSet<Guid>();
            // Keys are looked up 500 at a time, keeping each query's parameter count well below
            // SQL Server's limit of 2100.
            for (int i = 0; i < keys.Count; i += 500)
            {
                var chunk = keys.Skip(i).Take(500).ToList();
                var ps = chunk.Select((k, j) => new SqlParameter($"@k{j}", k)).ToArray();
                foreach (var r in ProjectTools.Rows(cn, $"select [{pk}] from [{t}] where [{pk}] in ({string.Join(",", ps.Select(p => p.ParameterName))})", ps))
                    present.Add(Guid.Parse(r[0]!));
            }
            var seen = new HashSet<Guid>();
            foreach (var row in built)
            {
                // Within one table, the first row with a given key wins, and later duplicates are
                // dropped.
                if (row.GetValueOrDefault(pk) is not Guid k || !seen.Add(k)) continue;
                (present.Contains(k) ? plan.Kept : plan.New).GetOrAdd(t).Add(row);
            }
        }
        return plan;
    }

    /// <summary>
    /// Writes a JSON record of every key about to be inserted, then inserts the new rows table by
    /// table in Order inside one transaction. On failure it rolls back, removes the record and
    /// rethrows. Returns the record's path.
    /// </summary>
    private static string Apply(ProjectSession session, SqlConnection cn, MergePlan plan, string action)
    {
        // The record is written before any insert, so it exists during the transaction.
        Directory.CreateDirectory(ProjectSession.BackupRoot);
        var record = Path.Combine(ProjectSession.BackupRoot, $"{DateTime.Now:yyyyMMdd-HHmmss}-{action}-inserted-keys.json");
        // The record holds the session description, the action, delete instructions in reverse
        // order, and for each table with new rows its primary key column and key values as text.
        var backup = new { project = session.Describe(), action, undo = "delete from [<table>] where [<pk>] in (<keys>) for each table, children first (reverse of the listed order)",
            tables = Order.Where(o => plan.NewCount(o.Table) > 0).Select(o => new { o.Table, o.PrimaryKey, keys = plan.New[o.Table].Select(r => r[o.PrimaryKey]?.ToString()).ToList() }).ToList() };
        File.WriteAllText(record, JsonSerializer.Serialize(backup, new JsonSerializerOptions { WriteIndented = true }));

        // Every insert of this call shares one transaction, so either all new rows are committed
        // or none are.
        using var tx = cn.BeginTransaction();
        try
        {
            foreach (var (t, _) in Order)
            {
                if (plan.NewCount(t) == 0) continue;
                foreach (var r in plan.New[t])
                {
                    // Null-valued columns are left out of the insert, so the database applies its
                    // column defaults to them.
                    var cols = r.Where(kv => kv.Value != null).Select(kv => kv.Key).ToList();
                    using var cmd = cn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandTimeout = 120;
                    // Table and column names come from Order and the schema-checked keys, and each
                    // value is a parameter @v0, @v1 and so on.
                    cmd.CommandText = $"insert into [{t}] ({string.Join(",", cols.Select(c => "[" + c + "]"))}) values ({string.Join(",", cols.Select((_, i) => $"@v{i}"))})";
                    for (int i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue($"@v{i}", r[cols[i]]!);
                    cmd.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
        catch { tx.Rollback(); try { File.Delete(record); } catch { } throw; }
        return record;
    }

    // How a circuit type behaves in THIS project, and what that was read off. The convention
    // lives in the project's own circuit templates and connection options; the name only
    // decides for a type nothing in this project uses yet.
    private sealed class TypeConvention
    {
        /// <summary>
        /// Set by Convention to the name the caller asked about.
        /// </summary>
        public string TypeName = "";
        /// <summary>
        /// True when most circuit templates on the type report in the device schedule and not as a
        /// circuit report.
        /// </summary>
        public bool ScheduleLoop;
        /// <summary>
        /// Apply Device Address Qty, from most connection options on the type having sub-point
        /// addressing.
        /// </summary>
        public bool AddressQty;
        /// <summary>
        /// Sub-point addressing on circuits, by the same majority rule as ScheduleLoop.
        /// </summary>
        public bool CircuitSubPoint;
        /// <summary>
        /// Whether most circuits on the type go into the dB loss report.
        /// </summary>
        public bool DecibelLoss;
        /// <summary>
        /// Most common wirepath colour among this type's circuits; null when none of them has one.
        /// </summary>
        public int? ColorIndex;
        /// <summary>
        /// Empty until circuit templates were read for the type; Convention treats empty as "fall
        /// back to the name".
        /// </summary>
        public string ScheduleBasis = "";
        /// <summary>
        /// Empty until connection options were read for the type, and checked the same way as
        /// ScheduleBasis.
        /// </summary>
        public string AddressBasis = "";
        /// <summary>
        /// Zero means the type has no circuit templates, which Primary ranks last.
        /// </summary>
        public int Breadth;  // circuit templates the convention was read off
    }

    // The type a circuit accepting several types reports by: one the project already uses,
    // the least used of those first.
    private static TypeConvention Primary(List<TypeConvention> accepted) =>
        accepted.OrderByDescending(v => v.Breadth > 0).ThenBy(v => v.Breadth).First();

    /// <summary>
    /// Reads three grouped queries into one convention per type id. The first reads circuit
    /// templates for schedule, dB loss and sub-point majorities; the second reads connection
    /// options for address quantity; the third finds the most common circuit colour per type. Types
    /// seen only in connection options get an entry without Breadth.
    /// </summary>
    private static Dictionary<Guid, TypeConvention> LearnConventions(SqlConnection cn)
    {
        var conv = new Dictionary<Guid, TypeConvention>();
        // Returns the entry for the id, creating an empty one on first sight.
        TypeConvention Entry(string id) =>
            conv.TryGetValue(Guid.Parse(id), out var v) ? v : conv[Guid.Parse(id)] = new TypeConvention();

        // Circuit templates: a type follows what the majority of its circuits do.
        foreach (var r in ProjectTools.Rows(cn, @"select lt.TypeId,
                     sum(case when isnull(ct.IncludeInDeviceScheduleReport,0)=1 and isnull(ct.GenerateCircuitReport,1)=0 then 1 else 0 end),
                     sum(case when isnull(ct.IncludeInDecibelLossReport,0)=1 then 1 else 0 end),
                     sum(case when isnull(ct.UseSubPointAddressing,0)=1 then 1 else 0 end),
                     count(*)
              from CircuitLimitTemplates lt join CircuitTemplates ct on ct.CircuitTemplateId=lt.CircuitTemplateId
              where lt.TypeId is not null group by lt.TypeId"))
        {
            // The query filters out null TypeId already; this check also guards the parse below.
            if (r[0] is null) continue;
            // Aggregates arrive as text and are parsed back to counts.
            var schedule = int.Parse(r[1] ?? "0");
            var decibel = int.Parse(r[2] ?? "0");
            var sub = int.Parse(r[3] ?? "0");
            var total = int.Parse(r[4] ?? "0");
            if (total == 0) continue;
            var c = Entry(r[0]!);
            // A strict majority is required: 3 of 5 gives 6 > 5, which is true, but 2 of 4 gives 4
            // > 4, which is false, so a tie leaves the flag off.
            c.ScheduleLoop = schedule * 2 > total;
            c.DecibelLoss = decibel * 2 > total;
            c.CircuitSubPoint = sub * 2 > total;
            // Breadth is the total count of circuit templates on the type, which Primary uses to
            // rank accepted types.
            c.Breadth = total;
            c.ScheduleBasis = $"{schedule} of {total} circuit template{(total == 1 ? "" : "s")} on this type in this project";
        }
        // Connection options: Apply Device Address Qty is read off them.
        foreach (var r in ProjectTools.Rows(cn, @"select TypeId, sum(case when isnull(UseSubPointAddressing,0)=1 then 1 else 0 end), count(*)
              from DeviceTypeTemplates where TypeId is not null group by TypeId"))
        {
            // Same null guard as above, for connection option rows.
            if (r[0] is null) continue;
            var n = int.Parse(r[1] ?? "0");
            var total = int.Parse(r[2] ?? "0");
            if (total == 0) continue;
            var c = Entry(r[0]!);
            // The same strict majority as the circuit flags, applied to connection options.
            c.AddressQty = n * 2 > total;
            c.AddressBasis = $"{n} of {total} existing connection option{(total == 1 ? "" : "s")} on this type";
        }
        // Wirepath colour per type, the most common among this project's circuits of that type.
        foreach (var g in ProjectTools.Rows(cn, @"select lt.TypeId, ct.DefaultColorIndex, count(*)
              from CircuitLimitTemplates lt join CircuitTemplates ct on ct.CircuitTemplateId=lt.CircuitTemplateId
              where lt.TypeId is not null and ct.DefaultColorIndex is not null group by lt.TypeId, ct.DefaultColorIndex")
              .Where(r => r[0] != null).GroupBy(r => r[0]!))
        {
            // The colour with the highest count wins; on a tie, the first one the query returned.
            var best = g.OrderByDescending(r => int.Parse(r[2] ?? "0")).First();
            // Colour is set only for types that already have an entry.
            if (conv.TryGetValue(Guid.Parse(g.Key), out var c)) c.ColorIndex = int.Parse(best[1]!);
        }
        return conv;
    }

    // Signalling coverage in this project: candela -> area, the most common area for each
    // candela among the project's connection options.
    private static Dictionary<decimal, decimal> CoverageTable(SqlConnection cn)
    {
        // Maps each candela to the area used most often with it; other areas for that candela are
        // ignored.
        var t = new Dictionary<decimal, decimal>();
        foreach (var g in ProjectTools.Rows(cn, "select Candelas, CAX, count(*) from DeviceTypeTemplates where Candelas > 0 and CAX > 0 group by Candelas, CAX")
            .Where(r => r[0] != null && r[1] != null).GroupBy(r => decimal.Parse(r[0]!, CultureInfo.InvariantCulture)))
            t[g.Key] = decimal.Parse(g.OrderByDescending(r => int.Parse(r[2] ?? "0")).First()[1]!, CultureInfo.InvariantCulture);
        return t;
    }

    // No entry for this candela: the area grows with the square root of the candela.
    private static decimal CoverageFor(SqlConnection cn, decimal candela, Dictionary<decimal, decimal> table)
        => table.TryGetValue(candela, out var a) ? a : (decimal)Math.Floor(20 * Math.Sqrt((double)candela / 15));

    /// <summary>
    /// Returns the learned convention for a type id, or a new one, and fills any part left
    /// unlearned from the name. A name starting with "SLC" means schedule loop, circuit sub-point
    /// and address quantity; a name containing "AUDIO" means dB loss.
    /// </summary>
    private static TypeConvention Convention(Dictionary<Guid, TypeConvention> learned, Guid typeId, string typeName)
    {
        var loopByName = typeName.StartsWith("SLC", StringComparison.OrdinalIgnoreCase);
        // The learned object is shared, so TypeName and any name fallback are written into the
        // same instance the learned dictionary holds.
        var c = learned.TryGetValue(typeId, out var known) ? known : new TypeConvention();
        c.TypeName = typeName;
        // An empty ScheduleBasis means no circuit template on this type was read, so all
        // circuit-side flags come from the name.
        if (c.ScheduleBasis.Length == 0)
        {
            c.ScheduleLoop = c.CircuitSubPoint = loopByName;
            c.DecibelLoss = typeName.Contains("AUDIO", StringComparison.OrdinalIgnoreCase);
            c.ScheduleBasis = "its name - no circuit in this project uses this type yet";
        }
        // Address quantity falls back to the name on its own, independent of the circuit side.
        if (c.AddressBasis.Length == 0) { c.AddressQty = loopByName; c.AddressBasis = "its name - no connection option in this project uses this type yet"; }
        return c;
    }

    // Match a circuit class by name, ignoring case, punctuation and a leading "Class " or
    // "Style ": "A" finds "CLASS A". The first match wins; null when nothing matches.
    private static string[]? MatchClass(List<string[]> classes, string requested)
    {
        // The request and each class name are normalised the same way before they are compared.
        var want = Normalize(requested);
        // An empty request, such as "Class" or punctuation only, matches nothing.
        return want.Length == 0 ? null
            : classes.FirstOrDefault(r => r[1] != null && Normalize(r[1]!) == want);

        static string Normalize(string s)
        {
            // Only letters and digits are kept, then upper-cased; for example "Style 4" becomes
            // "STYLE4".
            var t = new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            // A prefix is removed only when something is left after it, so "CLASS A" gives "A" but
            // "CLASS" alone stays "CLASS".
            foreach (var p in new[] { "CLASS", "STYLE" })
                if (t.Length > p.Length && t.StartsWith(p)) t = t[p.Length..];
            return t;
        }
    }

    /// <summary>
    /// Maps each trimmed type name, compared case-insensitively, to one TypeId. The ids referenced
    /// by circuit limit templates, connection options or circuit limits are gathered first, so a
    /// duplicate name resolves to an id already in use.
    /// </summary>
    private static Dictionary<string, Guid> LimitTypesByName(SqlConnection cn)
    {
        // Type name -> id. Where a name appears more than once, the id something in the
        // project is already wired to wins, else the first.
        var used = new HashSet<Guid>(ProjectTools.Rows(cn, @"select TypeId from CircuitLimitTemplates where TypeId is not null union select TypeId from DeviceTypeTemplates where TypeId is not null union select TypeId from CircuitLimits where TypeId is not null")
            .Where(r => r[0] != null).Select(r => Guid.Parse(r[0]!)));
        // FirstOrDefault with used.Contains picks the first in-use id for the name, and falls back
        // to the name's first id when none is in use.
        return ProjectTools.Rows(cn, "select TypeId, TypeName from LimitTypes")
            .Where(r => r[0] != null && r[1] != null).GroupBy(r => r[1]!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(r => Guid.Parse(r[0]!)).FirstOrDefault(used.Contains, Guid.Parse(g.First()[0]!)), StringComparer.OrdinalIgnoreCase);
    }

    // Columns that exist on this database, with their types.
    private static Dictionary<string, string> Columns(SqlConnection cn, string table) =>
        ProjectTools.Rows(cn, "select COLUMN_NAME, DATA_TYPE from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME=@t", new SqlParameter("@t", table))
            .GroupBy(r => r[0]!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First()[1]!, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Looks up one id by trimmed name and ignores rows whose id is null; when several rows share
    /// the name, which one top 1 returns is not ordered.
    /// </summary>
    private static Guid? FindGuid(SqlConnection cn, string table, string idCol, string nameCol, string name)
    {
        // Table and column names are placed in brackets from fixed caller arguments; only the name
        // is a parameter.
        var r = ProjectTools.Rows(cn, $"select top 1 [{idCol}] from [{table}] where ltrim(rtrim([{nameCol}]))=@n and [{idCol}] is not null", new SqlParameter("@n", name.Trim()));
        // The id comes back as text and is parsed; no row gives null.
        return r.Count > 0 ? Guid.Parse(r[0][0]!) : null;
    }

    // Alongside the open .atpx if there is one, else beside a drawing still in the project.
    private static string? DocumentFolder(ProjectSession session, SqlConnection cn)
    {
        // Only a session opened from a file with a known .atpx path uses that file's folder.
        var dir = session.Mode == SourceMode.File && session.AtpxPath != null ? Path.GetDirectoryName(session.AtpxPath) : null;
        // Otherwise the first drawing path whose folder exists and that is not marked removed
        // supplies it.
        if (dir == null)
            foreach (var d in ProjectTools.Rows(cn, "select Path from Drawings where Path is not null and isnull(IsRemoved,0)=0"))
            {
                var candidate = Path.GetDirectoryName(d[0]!);
                if (candidate != null && Directory.Exists(candidate)) { dir = candidate; break; }
            }
        // Documents go in a Datasheets subfolder of whichever folder was found, or null when
        // neither source gave one.
        return dir == null ? null : Path.Combine(dir, "Datasheets");
    }

    /// <summary>
    /// Converts a JSON value to the CLR type fitting a SQL data type name. Null or absent gives
    /// null, and text that cannot be parsed gives null rather than an error, except base64 text for
    /// a binary column.
    /// </summary>
    private static object? FromJson(JsonElement e, string sqlType)
    {
        // Undefined covers a property that was never set, so absent and null are treated alike.
        if (e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        switch (sqlType.ToLowerInvariant())
        {
            // Only "1", "true" and "True" count as true among strings; "TRUE" or "yes" give false.
            // Any non-zero number gives true.
            case "bit": return e.ValueKind switch
            {
                JsonValueKind.String => e.GetString() is "1" or "true" or "True",
                JsonValueKind.Number => e.GetDouble() != 0,
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => (object?)null
            };
            // Numbers are cast from double, which truncates: 2.9 becomes 2.
            case "int": case "smallint": case "tinyint": return e.ValueKind == JsonValueKind.Number ? (int)e.GetDouble() : int.TryParse(e.GetString(), out var i) ? i : null;
            // Numbers are read as Int64 directly, and numeric strings are parsed.
            case "bigint": return e.ValueKind == JsonValueKind.Number ? e.GetInt64() : long.TryParse(e.GetString(), out var l) ? l : null;
            // Strings are parsed with the invariant culture, so "0.25" works while "0,25" does not
            // read as a quarter.
            case "decimal": case "numeric": case "money": case "smallmoney": return e.ValueKind == JsonValueKind.Number ? e.GetDecimal() : decimal.TryParse(e.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
            case "float": case "real": return e.ValueKind == JsonValueKind.Number ? e.GetDouble() : double.TryParse(e.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var f) ? f : null;
            // Only strings are accepted; RoundtripKind keeps the offset or UTC marker the text
            // carries.
            case "datetime": case "datetime2": case "date": case "smalldatetime": return e.ValueKind == JsonValueKind.String && DateTime.TryParse(e.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : null;
            case "uniqueidentifier": return e.ValueKind == JsonValueKind.String && Guid.TryParse(e.GetString(), out var g) ? g : null;
            // Binary columns expect base64 text.
            case "varbinary": case "binary": case "image": return e.ValueKind == JsonValueKind.String ? Convert.FromBase64String(e.GetString()!) : null;
            // Any other SQL type takes the string as-is, or the raw JSON text of other kinds; for
            // example true becomes "true".
            default: return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
        }
    }

    /// <summary>
    /// Builds a case-insensitive row from name/value pairs; a repeated name keeps its last value.
    /// </summary>
    private static Dictionary<string, object?> Row(params (string Name, object? Value)[] cells)
    {
        var r = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (n, v) in cells) r[n] = v;
        return r;
    }

    /// <summary>
    /// Reads a property as text. A string gives its value, null gives null, and a number or boolean
    /// gives its raw text, so 15 gives "15" and true gives "true". A missing property or a
    /// non-object gives null.
    /// </summary>
    private static string? Prop(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText() : null;

    /// <summary>
    /// Reads a JSON number, or a numeric string parsed with the invariant culture; anything else
    /// gives null.
    /// </summary>
    private static decimal? Num(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDecimal();
        return v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Gives null for null or DBNull, the string or raw text of a JsonElement, and ToString for
    /// anything else.
    /// </summary>
    private static string? Str(object? v) =>
        v switch { null or DBNull => null, JsonElement j => j.ValueKind == JsonValueKind.String ? j.GetString() : j.GetRawText(), _ => v.ToString() };

    /// <summary>
    /// Accepts an int, a JSON number cast from double, or an integer string; "2.5" gives null.
    /// </summary>
    private static int? Int(object? v) =>
        v switch
        {
            int i => i,
            JsonElement j when j.ValueKind == JsonValueKind.Number => (int)j.GetDouble(),
            string s when int.TryParse(s, out var i) => i,
            _ => null
        };

    /// <summary>
    /// Accepts a decimal or a string parsed with the invariant culture; other numeric types give
    /// null.
    /// </summary>
    private static decimal? Dec(object? v) =>
        v switch { decimal d => d, string s when decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) => d, _ => null };

    /// <summary>
    /// Any string gives a value: "true" in any case or "1" is true, and anything else, "yes"
    /// included, is false. Only non-string, non-bool input gives null.
    /// </summary>
    private static bool? Bool(object? v) =>
        v switch { bool b => b, string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1", _ => null };

    /// <summary>
    /// Parses a Guid from a string, or passes a Guid through; other values give null.
    /// </summary>
    private static Guid? G(object? v) => v is string s && Guid.TryParse(s, out var g) ? g : v as Guid?;

    /// <summary>
    /// Like G, but also reads a JsonElement string, since catalog rows can carry raw JSON values.
    /// </summary>
    private static Guid? AsGuid(object? v) => v switch
    {
        Guid g => g,
        JsonElement j when j.ValueKind == JsonValueKind.String && Guid.TryParse(j.GetString(), out var g) => g,
        string s when Guid.TryParse(s, out var g) => g,
        _ => null
    };

    /// <summary>
    /// Formats a value for the report: invariant decimals with up to four places, dates without
    /// time, and "NULL" for null.
    /// </summary>
    private static string Fmt(object? v) => v switch { null => "NULL", bool b => b ? "true" : "false", decimal d => d.ToString("0.####", CultureInfo.InvariantCulture), DateTime t => t.ToString("yyyy-MM-dd"), _ => v.ToString() ?? "" };

    /// <summary>
    /// Texts longer than 3900 characters are cut to 3900 and end in " ...".
    /// </summary>
    private static string Clip(string s) => s.Length <= 3900 ? s : s[..3900] + " ...";

    /// <summary>
    /// Maps a type word or digit to PartTypeId; null or an empty string gives 0, module, and an
    /// unknown word gives null.
    /// </summary>
    private static int? PartType(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "module" or "device" or "field" or "0" or "" or null => 0,
        "panel" or "assembly" or "1" => 1,
        "card" or "2" => 2,
        "hardware" or "accessory" or "3" => 3,
        _ => null
    };

    /// <summary>
    /// The inverse of PartType for the report; any other number is printed as-is.
    /// </summary>
    private static string PartTypeName(int t) => t switch { 0 => "module", 1 => "assembly", 2 => "card", 3 => "hardware", _ => t.ToString() };

    /// <summary>
    /// Returns the list for a key, first storing a new empty list when the key is absent.
    /// </summary>
    private static List<T> GetOrAdd<T>(this Dictionary<string, List<T>> d, string key) =>
        d.TryGetValue(key, out var l) ? l : d[key] = new List<T>();
}
