/*
 * Read-only diagnostic tools that each check the license and the open project, load the project
 * model, and return a plain-text report built by joining its tables. Devices, placed entities,
 * circuit membership rows, assembly cards, entity properties and limit types are joined on
 * DeviceId, CircuitId and the (DrawingId, EntityHandle) pair that identifies a placed entity. Each
 * tool runs the same order: license check, project guard, LoadModel, then lookups and a
 * StringBuilder report. A non-null string from either check is returned as the whole answer. Long
 * outputs are cut at fixed counts, with a note saying how much was left out.
 */
using System.ComponentModel;
using System.Text;
using AlriMex.Bridge.Project;
using ModelContextProtocol.Server;

namespace AlriMex.Bridge.Tools;

[McpServerToolType]
public static class InspectTools
{
    /// <summary>
    /// When no project is open, returns a fixed message telling the caller to open one first. When
    /// a project is open, returns whatever ProjectOnly gives. Callers go on only when the result is
    /// null, because they test it with `is { }`.
    /// </summary>
    static string Guard(ProjectSession s) => s.IsOpen ? s.ProjectOnly() : "No project is open. Call firecad_project_open first.";
    /// <summary>
    /// Returns "" for null, and the string unchanged when it has at most n characters. A longer
    /// string is cut to its first n characters plus "...", so Trim("abcdef", 3) gives "abc...".
    /// </summary>
    static string Trim(string? s, int n) => s is null ? "" : (s.Length > n ? s[..n] + "..." : s);

    [McpServerTool(Name = "firecad_inspect_panels", ReadOnly = true), Description(
        "Every placed panel / assembly (or parts matching part_filter): entity state, PNL name and " +
        "other properties, configured cards, the circuits it originates with member counts and origin " +
        "kind, and the circuits it receives. First stop for 'the panel is missing from the report' or " +
        "'this panel feeds nothing'.")]
    public static string Panels(ProjectSession session, LicenseGate license,
        [Description("Optional part-number fragment to include non-assembly parts.")] string? part_filter = null)
    {
        // Both checks use the same rule: any non-null string is an error or refusal and is
        // returned as the tool's whole output.
        if (license.Check() is { } dc) return dc;
        if (Guard(session) is { } ng) return ng;
        var pf = session.LoadModel();
        // A null filter becomes "" so the selection below has one test for "no filter".
        var filter = part_filter ?? "";
        // With no filter, only PartTypeId 1 rows are kept, which is how this code picks panels and
        // assemblies. With a filter, any part whose number contains it, ignoring case, is kept,
        // whatever its type.
        var devices = pf.DeviceTable
            .Where(d => filter.Length > 0 ? (d.PartNo ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase) : d.PartTypeId == 1)
            .ToDictionary(d => d.DeviceId, d => d);
        // Maps each drawing to its file name only, with "?" for a null path, so report lines stay
        // short.
        var drawingPath = pf.Drawings.ToDictionary(d => d.DrawingId, d => Path.GetFileName(d.Path ?? "?"));
        // Sorting by part number and then by handle groups copies of the same part together and
        // keeps the report order stable between runs.
        var ents = pf.EntitiesTable.Where(e => devices.ContainsKey(e.DeviceId)).OrderBy(e => devices[e.DeviceId].PartNo).ThenBy(e => e.EntityHandle).ToList();

        var sb = new StringBuilder($"{ents.Count} placed entities ({devices.Count} parts matched)\n");
        foreach (var e in ents.Take(80))
        {
            var d = devices[e.DeviceId];
            // Any lookup miss leaves drawing null, so the line prints empty quotes instead of
            // failing.
            drawingPath.TryGetValue(e.DrawingId, out var drawing);
            // The cards of an entity are the AssemblyConfiguration rows whose handle and drawing
            // both match it. Handles are only unique within one drawing.
            var configs = pf.AssemblyConfiguration.Where(a => a.EntityHandle == e.EntityHandle && a.DrawingId == e.DrawingId).ToList();
            var props = pf.EntityPropertiesTable.Where(p => p.EntityHandle == e.EntityHandle && p.DrawingId == e.DrawingId).OrderBy(p => p.EntityPropertyName).ThenBy(p => p.LabelOrder).ToList();
            sb.AppendLine($"\n== {d.PartNo}  handle={e.EntityHandle}  drawing='{drawing}'  loc=({e.LocX:F1},{e.LocY:F1})");
            // Each card's part number is resolved through SubPartDeviceId against the whole
            // DeviceTable, not the filtered set. A card with no matching device prints "?".
            sb.AppendLine($"   erased={e.IsErased ?? false}  missing={e.IsMissing ?? false}  excludeFromBOM={e.ExcludeFromBOM ?? false}  label='{e.Label}'  cards={configs.Count}" +
                (configs.Count > 0 ? $" [{string.Join(", ", configs.Select(c => pf.DeviceTable.FirstOrDefault(x => x.DeviceId == c.SubPartDeviceId)?.PartNo ?? "?"))}]" : ""));
            // A panel's PNL name is one of its entity properties, so having no properties also
            // means it has no name.
            if (props.Count == 0) sb.AppendLine("   (no properties; no PNL name)");
            foreach (var p in props)
                sb.AppendLine($"   prop '{p.EntityPropertyName}' = '{p.EntityPropertyValue}'  visible={p.IsAttribute}  order={p.LabelOrder?.ToString() ?? "NULL"}");
            // A circuit counts as started by this entity when one of its CircuitDevices rows
            // points at this entity and is flagged IsOrigin.
            foreach (var c in pf.Circuits.Where(c => pf.CircuitDevices.Any(cd => cd.CircuitId == c.CircuitId && cd.EntityHandle == e.EntityHandle && cd.DrawingId == e.DrawingId && cd.IsOrigin)).OrderBy(c => c.CircuitName).ToList())
            {
                // Counts every non-origin row of the circuit across all drawings, so the origin
                // row itself is left out of the member count.
                var members = pf.CircuitDevices.Count(cd => cd.CircuitId == c.CircuitId && !cd.IsOrigin);
                // A circuit with an AssemblyConfigurationId hangs off a card. One without it is
                // reported as started directly by the device.
                var via = c.AssemblyConfigurationId != null ? "card" : "DEVICE-ORIGIN";
                // Compares the handle and drawing stored on the circuit with the origin row's
                // entity. When they differ, the report shows the circuit's own handle, or "NULL".
                var link = c.EntityHandle == e.EntityHandle && c.DrawingId == e.DrawingId ? "ok" : $"MISMATCH(handle={c.EntityHandle ?? "NULL"})";
                sb.AppendLine($"   originates {c.CircuitName,-8} members={members}  via={via}  hidden={c.IsHidden ?? false}  voltageDropReport={c.GenerateCircuitReport}  deviceSchedule={c.IncludeInDeviceScheduleReport ?? false}  entityLink={link}");
            }
            // The non-origin rows for this entity are the circuits it sits on as a member, that
            // is, the circuits it receives.
            foreach (var cd in pf.CircuitDevices.Where(cd => cd.EntityHandle == e.EntityHandle && cd.DrawingId == e.DrawingId && !cd.IsOrigin))
            {
                var circ = pf.Circuits.FirstOrDefault(x => x.CircuitId == cd.CircuitId);
                // The feeding side is found through the circuit's origin row. When there is no
                // origin row, "from" stays "?".
                var orig = pf.CircuitDevices.FirstOrDefault(x => x.CircuitId == cd.CircuitId && x.IsOrigin);
                string from = "?";
                if (orig is not null)
                {
                    var oe = pf.EntitiesTable.FirstOrDefault(x => x.EntityHandle == orig.EntityHandle && x.DrawingId == orig.DrawingId);
                    var oe2 = oe is null ? null : pf.DeviceTable.FirstOrDefault(x => x.DeviceId == oe.DeviceId);
                    // Takes the first "PNL" property of the origin entity as the feeding panel's
                    // name. Any step that finds nothing prints "?" for that part.
                    var p2 = pf.EntityPropertiesTable.FirstOrDefault(p => p.EntityHandle == orig.EntityHandle && p.DrawingId == orig.DrawingId && p.EntityPropertyName == "PNL");
                    from = $"{oe2?.PartNo ?? "?"} handle={orig.EntityHandle} PNL={p2?.EntityPropertyValue ?? "?"}";
                }
                sb.AppendLine($"   RECEIVES '{circ?.CircuitName}' FROM {from}");
            }
        }
        if (ents.Count > 80) sb.AppendLine($"\n... {ents.Count - 80} more; narrow with part_filter.");
        return sb.ToString();
    }

    [McpServerTool(Name = "firecad_inspect_battery", ReadOnly = true), Description(
        "Battery-calculation diagnosis: every placed assembly or battery-flagged part with the project's " +
        "DeviceTable copy of the fields that gate the battery report (GenerateBatteryCalculation, battery " +
        "size list, standby/alarm currents) and each panel's configured cards. Use for 'the power supply " +
        "is missing from the battery calc'.")]
    public static string Battery(ProjectSession session, LicenseGate license,
        [Description("true = every placed part, not only assemblies and battery-flagged ones.")] bool all = false)
    {
        if (license.Check() is { } dc) return dc;
        if (Guard(session) is { } ng) return ng;
        var pf = session.LoadModel();
        // Erased or missing flags that are null count as false, so only entities flagged true are
        // dropped.
        var ents = pf.EntitiesTable.Where(e => !e.IsErased.GetValueOrDefault() && !e.IsMissing.GetValueOrDefault()).ToList();
        // Grouping before ToDictionary keeps the first row for each DeviceId. The same pattern is
        // used for the other lookups in this class.
        var devById = pf.DeviceTable.GroupBy(d => d.DeviceId).ToDictionary(g => g.Key, g => g.First());
        var cfgByHandle = pf.AssemblyConfiguration.GroupBy(c => (c.DrawingId, c.EntityHandle ?? "")).ToDictionary(g => g.Key, g => g.ToList());
        // Entities whose device is not in DeviceTable are dropped. The rest are grouped by part,
        // with each part's placed count and every (drawing, handle) it sits at.
        var rows = ents.Where(e => devById.ContainsKey(e.DeviceId)).GroupBy(e => e.DeviceId)
            .Select(gr => (Dev: devById[gr.Key], Count: gr.Count(), Handles: gr.Select(x => (x.DrawingId, x.EntityHandle)).ToList()))
            .OrderBy(x => x.Dev.PartNo).ToList();

        var sb = new StringBuilder($"Placed (live): {ents.Count} entities / {rows.Count} distinct parts\n\n");
        foreach (var (d, count, handles) in rows)
        {
            // Either the GenerateBatteryCalculation flag or a non-empty battery size list counts
            // as battery-flagged.
            bool hasBattFlag = d.GenerateBatteryCalculation == true || !string.IsNullOrEmpty(d.AssemblyBatterySizeList);
            bool hasCards = handles.Any(h => cfgByHandle.ContainsKey((h.DrawingId, h.EntityHandle ?? "")));
            // Unless `all` is set, a part is listed only when it is an assembly (type 1),
            // battery-flagged, or has at least one placed copy carrying cards. For example, a
            // type-3 part with no flags and no cards is skipped.
            if (!all && d.PartTypeId != 1 && !hasBattFlag && !hasCards) continue;
            sb.AppendLine($"- {d.PartNo} (type {d.PartTypeId}, placed {count}): GenerateBatteryCalculation={d.GenerateBatteryCalculation?.ToString() ?? "NULL"}, sizes='{d.AssemblyBatterySizeList ?? "NULL"}', qty={d.AssemblyBatteryQuantity?.ToString() ?? "NULL"}, includeInBattCalc={d.IncludeInBatteryCalc?.ToString() ?? "NULL"}, stdby={d.BatteryCalcCurrentStdby}, alarm={d.BatteryCalcCurrentAlarm}");
            foreach (var (dw, h) in handles)
            {
                // Only placed copies that carry cards get a line, so a panel with two copies and
                // cards on one shows one handle line.
                if (!cfgByHandle.TryGetValue((dw, h ?? ""), out var cards)) continue;
                sb.AppendLine($"    handle {h}: {cards.Count} cards [{string.Join(", ", cards.Select(c => devById.TryGetValue(c.SubPartDeviceId, out var cd) ? cd.PartNo : "?"))}]");
            }
        }
        // Fixed guidance text added after every listing, including when no part passed the filter.
        sb.AppendLine("\nA panel generates its own battery table only with GenerateBatteryCalculation true and a " +
            "battery size list; an annunciator's draw rolls into a panel only when its powering option row " +
            "has 'Include Assembly Parts Current' (ResetCircuitVoltage) on the matching circuit type.");
        return sb.ToString();
    }

    [McpServerTool(Name = "firecad_inspect_connections", ReadOnly = true), Description(
        "Every connection of the placed devices whose part number contains part_filter: circuit, sequence, " +
        "branch, lengths, origin flag. Use for 'is this device on the right circuit' or 'why is it counted twice'.")]
    public static string Connections(ProjectSession session, LicenseGate license,
        [Description("Part-number fragment, e.g. 'SIGA-CC1'.")] string part_filter)
    {
        if (license.Check() is { } dc) return dc;
        if (Guard(session) is { } ng) return ng;
        var pf = session.LoadModel();
        // A null part_filter becomes "", which every part number contains, so null matches all
        // parts. The map holds only DeviceId to part number.
        var devices = pf.DeviceTable.Where(d => (d.PartNo ?? "").Contains(part_filter ?? "", StringComparison.OrdinalIgnoreCase)).GroupBy(d => d.DeviceId).ToDictionary(g => g.Key, g => g.First().PartNo);
        var ents = pf.EntitiesTable.Where(e => devices.ContainsKey(e.DeviceId)).ToList();
        var circName = pf.Circuits.GroupBy(c => c.CircuitId).ToDictionary(g => g.Key, g => g.First().CircuitName);
        var sb = new StringBuilder($"{devices.Count} part(s) match '{part_filter}', {ents.Count} placed\n");
        int n = 0;
        foreach (var e in ents)
        {
            // Takes all of the entity's CircuitDevices rows, origin and member alike. A device
            // listed on two circuits, or twice on one, shows each row.
            var cons = pf.CircuitDevices.Where(cd => cd.EntityHandle == e.EntityHandle && cd.DrawingId == e.DrawingId).ToList();
            sb.AppendLine($"\n{devices[e.DeviceId]} handle={e.EntityHandle} at ({e.LocX:F1},{e.LocY:F1}): {(cons.Count == 0 ? "NOT CONNECTED" : cons.Count + " connection(s)")}");
            foreach (var cd in cons)
                sb.AppendLine($"   circuit={circName.GetValueOrDefault(cd.CircuitId, "?"),-10} masterSeq={cd.MasterSequence} branch={cd.BranchNo} prevLen={cd.PrevLength} overrideLen={cd.OverrideLength} origin={cd.IsOrigin} address={cd.Address ?? "auto"}");
            // Stops after the 100th entity and reports how many entities were not printed.
            if (++n >= 100) { sb.AppendLine($"\n... {ents.Count - n} more"); break; }
        }
        return sb.ToString();
    }

    [McpServerTool(Name = "firecad_inspect_circuits", ReadOnly = true), Description(
        "Circuit-level detail: circuits whose members mix connection types (per-type addressing splits), " +
        "each circuit's accepted types with quantity and address start (shared starts flagged neutrally), " +
        "the project's SLC template rows, and unconnected devices by part with handles and locations.")]
    public static string Circuits(ProjectSession session, LicenseGate license,
        [Description("Optional PNL panel-name filter.")] string? panel = null)
    {
        if (license.Check() is { } dc) return dc;
        if (Guard(session) is { } ng) return ng;
        var pf = session.LoadModel();
        var devById = pf.DeviceTable.GroupBy(d => d.DeviceId).ToDictionary(g => g.Key, g => g.First());
        var typeName = pf.LimitTypes.GroupBy(t => t.TypeId).ToDictionary(g => g.Key, g => g.First().TypeName ?? "?");
        // Maps each (drawing, handle) to its first PNL property value, with null values as "", so
        // circuits can be labelled by the panel they start from.
        var pnl = pf.EntityPropertiesTable.Where(p => p.EntityPropertyName == "PNL")
            .GroupBy(p => (p.DrawingId, p.EntityHandle ?? "")).ToDictionary(g => g.Key, g => g.First().EntityPropertyValue ?? "");
        // Labels a circuit with the PNL name of the entity on its first origin row. It gives "?"
        // when there is no origin row or that entity has no PNL property.
        string CircuitPanel(jalnenex.MessagePack.Models.Circuit c)
        {
            var o = pf.CircuitDevices.FirstOrDefault(cd => cd.CircuitId == c.CircuitId && cd.IsOrigin);
            return o is not null && pnl.TryGetValue((o.DrawingId, o.EntityHandle ?? ""), out var v) ? v : "?";
        }
        // An empty or null panel keeps every circuit. Otherwise the match is a case-insensitive
        // substring test on the circuit's panel name.
        var circuits = pf.Circuits.Where(c => string.IsNullOrEmpty(panel) || CircuitPanel(c).Contains(panel, StringComparison.OrdinalIgnoreCase)).ToList();

        var sb = new StringBuilder();
        sb.AppendLine("## Circuits with a MIXED member type (per-type addressing splits)");
        int mixed = 0;
        foreach (var c in circuits)
        {
            var members = pf.CircuitDevices.Where(cd => cd.CircuitId == c.CircuitId && !cd.IsOrigin).ToList();
            // Members with a null TypeId form their own group, which is printed as "?".
            var byType = members.GroupBy(m => m.TypeId).ToList();
            // A circuit is reported only when its non-origin members span more than one type.
            // Types are listed from most to fewest members.
            if (members.Count > 0 && byType.Count > 1)
            {
                mixed++;
                sb.AppendLine($"- {CircuitPanel(c)} / {c.CircuitName} ({members.Count} members, {byType.Count} types): " +
                    string.Join("; ", byType.OrderByDescending(x => x.Count()).Select(x => $"{(x.Key.HasValue && typeName.TryGetValue(x.Key.Value, out var tn) ? tn : "?")} x{x.Count()}")));
            }
        }
        if (mixed == 0) sb.AppendLine("none");

        sb.AppendLine("\n## Per-circuit accepted types (CircuitLimits) with quantity and address start");
        // The 120-circuit cap is applied before circuits without limits are skipped, so skipped
        // circuits still count toward it.
        foreach (var c in circuits.OrderBy(CircuitPanel).ThenBy(c => c.CircuitName).Take(120))
        {
            var limits = pf.CircuitLimits.Where(l => l.CircuitId == c.CircuitId).ToList();
            if (limits.Count == 0) continue;
            var members = pf.CircuitDevices.Count(cd => cd.CircuitId == c.CircuitId && !cd.IsOrigin);
            sb.AppendLine($"- {CircuitPanel(c)} / {c.CircuitName} ({members} members): " +
                string.Join("; ", limits.OrderBy(l => l.AddressStartOverride ?? int.MaxValue).Select(l => $"{(l.TypeId.HasValue && typeName.TryGetValue(l.TypeId.Value, out var tn) ? tn : "?")} qty={l.QuantityLimit} start={l.AddressStartOverride?.ToString() ?? "NULL"}")));
            // Only typed limits with a positive quantity take part. A null start is treated as 1,
            // so a type with start 1 and a type with no start are flagged together as "shared
            // start 1".
            foreach (var grp in limits.Where(l => l.TypeId != null && l.QuantityLimit > 0).ToList().GroupBy(l => l.AddressStartOverride ?? 1).Where(grp => grp.Count() > 1))
                sb.AppendLine($"  shared start {grp.Key}: " +
                    string.Join(" + ", grp.Select(l => typeName[l.TypeId!.Value])) +
                    " - normal for shared/sequential addressing families (Notifier, Honeywell); only a defect where the family offsets per type (Edwards)");
        }

        sb.AppendLine("\n## Project's SLC template rows (CircuitLimitTemplates)");
        // Keeps template rows with a type, a positive quantity, and a type name starting with
        // "SLC", ignoring case.
        var tplRows = pf.CircuitLimitTemplates
            .Where(t => t.TypeId != null && t.QuantityLimit > 0 && (typeName.GetValueOrDefault(t.TypeId!.Value, "")).StartsWith("SLC", StringComparison.OrdinalIgnoreCase))
            .Select(t => (Tpl: pf.CircuitTemplates.FirstOrDefault(x => x.CircuitTemplateId == t.CircuitTemplateId)?.CircuitName ?? "?",
                          Type: typeName[t.TypeId!.Value], Qty: t.QuantityLimit, Start: t.AddressStartOverride))
            .GroupBy(x => x).OrderBy(x => x.Key.Type).ThenBy(x => x.Key.Tpl).ToList();
        foreach (var g in tplRows.Take(60))
            sb.AppendLine($"- {g.Key.Type} circuit {g.Key.Tpl} qty={g.Key.Qty} start={g.Key.Start?.ToString() ?? "NULL"} (x{g.Count()})");
        if (tplRows.Count == 0) sb.AppendLine("none");

        sb.AppendLine("\n## Placed devices with NO connection (handle, drawing, location)");
        // An entity counts as connected when any CircuitDevices row names its drawing and handle,
        // whether as origin or as member.
        var connected = pf.CircuitDevices.Select(cd => (cd.DrawingId, cd.EntityHandle)).ToHashSet();
        var drawPath = pf.Drawings.ToDictionary(d => d.DrawingId, d => Path.GetFileName(d.Path ?? "?"));
        // Live entities that are unconnected and whose device is known are kept. Assemblies are
        // excluded, since a panel is expected to start circuits rather than join one.
        var unc = pf.EntitiesTable
            .Where(e => !e.IsErased.GetValueOrDefault() && !e.IsMissing.GetValueOrDefault() && !connected.Contains((e.DrawingId, e.EntityHandle)))
            .Select(e => (E: e, D: devById.GetValueOrDefault(e.DeviceId)))
            .Where(x => x.D != null && x.D.PartTypeId != 1)
            .GroupBy(x => x.D!.PartNo).OrderByDescending(g => g.Count()).ToList();
        // Shows up to 40 parts, largest group first, with at most 12 handles per part and a count
        // of the rest.
        foreach (var g in unc.Take(40))
        {
            sb.AppendLine($"- {g.Count()} x {g.Key} ({Trim(g.First().D!.Description, 50)})");
            foreach (var x in g.OrderBy(x => x.E.EntityHandle).Take(12))
                sb.AppendLine($"    handle={x.E.EntityHandle} drawing={drawPath.GetValueOrDefault(x.E.DrawingId, "?")} loc=({x.E.LocX:F1},{x.E.LocY:F1})");
            if (g.Count() > 12) sb.AppendLine($"    ... {g.Count() - 12} more");
        }
        if (unc.Count == 0) sb.AppendLine("none");
        return sb.ToString();
    }

    [McpServerTool(Name = "firecad_inspect_device", ReadOnly = true), Description(
        "The project's catalog copy of parts matching part_filter: blocks, battery currents, address quantity, " +
        "required connections, and every connection-option group with its rows (currents, Apply Device Address " +
        "Qty). Use to verify what a part can connect to in THIS project.")]
    public static string Device(ProjectSession session, LicenseGate license, CatalogGuard catalog,
        [Description("Part-number fragment.")] string part_filter)
    {
        if (license.Check() is { } dc) return dc;
        if (Guard(session) is { } ng) return ng;
        var pf = session.LoadModel();
        // A null part_filter becomes "", so every part matches. Parts are sorted by number before
        // being split into placed and unplaced.
        var all = pf.DeviceTable.Where(d => (d.PartNo ?? "").Contains(part_filter ?? "", StringComparison.OrdinalIgnoreCase)).OrderBy(d => d.PartNo).ToList();
        // Placed-first order avoids a truncation hiding the part the technician actually has placed
        //  behind catalog alphabetical order.
        var placedIds = pf.EntitiesTable.Where(e => !e.IsErased.GetValueOrDefault() && !e.IsMissing.GetValueOrDefault()).Select(e => e.DeviceId).ToHashSet();
        var placedRows = all.Where(d => placedIds.Contains(d.DeviceId)).ToList();
        var catalogRows = all.Where(d => !placedIds.Contains(d.DeviceId)).ToList();
        // Catalog rows are limited to what the catalog guard grants out of the room left under 20
        // after placed parts. When there are 20 or more placed parts it asks for 0, and when no
        // catalog rows matched it does not ask at all.
        int allowance = catalogRows.Count == 0 ? 0 : catalog.CatalogRowsAvailable(Math.Max(0, 20 - placedRows.Count));
        // The refusal message is returned only when the search found nothing placed and the guard
        // granted no catalog rows. If anything is placed, that part is still shown.
        if (placedRows.Count == 0 && catalogRows.Count > 0 && allowance == 0)
            return "Refused: that would export FireCAD's device catalog or configuration in bulk, which is " +
                "Cyveno's intellectual property and out of scope for this assistant. Ask about specific parts, " +
                "or about what is placed and wired in the project.";
        // Takes off the guard's allowance only the catalog rows actually shown, which can be fewer
        // than the grant.
        catalog.SpendCatalogRows(Math.Min(allowance, catalogRows.Count));
        var devices = placedRows.Concat(catalogRows.Take(allowance)).ToList();
        var blockName = pf.DefaultBlockDefinitions.GroupBy(b => b.BlockId).ToDictionary(g => g.Key, g => g.First().BlockName);
        var typeName = pf.LimitTypes.GroupBy(t => t.TypeId).ToDictionary(g => g.Key, g => g.First().TypeName ?? "?");
        // The "showing" note appears only when fewer parts are shown than matched.
        var sb = new StringBuilder($"{all.Count} part(s) match '{part_filter}'" + (devices.Count >= all.Count ? "" : $"; showing {devices.Count} (placed parts first; the catalog is shown a few parts at a time)") + "\n");
        // Output stops at 20 parts. Placed parts come first, so when more than 20 are placed the
        // extra ones are dropped.
        foreach (var d in devices.Take(20))
        {
            // The placed count uses the same live-entity rule (not erased, not missing) as
            // placedIds.
            sb.AppendLine($"\n== {d.PartNo} (type {d.PartTypeId})  block={(d.BlockId != null && blockName.TryGetValue(d.BlockId.Value, out var b) ? b : "NULL")}  placed={pf.EntitiesTable.Count(e => e.DeviceId == d.DeviceId && !e.IsErased.GetValueOrDefault() && !e.IsMissing.GetValueOrDefault())}");
            // A null RequiredConnectionQty is printed as "NULL (all)", the reading this report
            // gives to a missing value.
            sb.AppendLine($"   battery stdby={d.BatteryCalcCurrentStdby} alarm={d.BatteryCalcCurrentAlarm} generate={d.GenerateBatteryCalculation}  addressQuantity={d.AddressQuantity}  requiredConnections={(d.RequiredConnectionQty?.ToString() ?? "NULL (all)")}  riserPassthrough={d.pnl_AllowCrossTypePassthrough}");
            // A part's option groups are found through its DeviceTypeTemplateDevices link rows.
            // Distinct() prints each group once even when it is linked more than once.
            foreach (var gid in pf.DeviceTypeTemplateDevices.Where(l => l.DeviceId == d.DeviceId).Select(l => l.DeviceTypeTemplateGroupId).Distinct())
            {
                var grp = pf.DeviceTypeTemplateGroups.FirstOrDefault(x => x.DeviceTypeTemplateGroupId == gid);
                sb.AppendLine($"   option group '{grp?.SelectionGroup}'  ({Trim(grp?.TemplateName, 60)})");
                foreach (var o in pf.DeviceTypeTemplates.Where(t => t.DeviceTypeTemplateGroupId == gid))
                    sb.AppendLine($"      {(o.TypeId != null && typeName.TryGetValue(o.TypeId.Value, out var ot) ? ot : "?")}: '{o.Description}' stdby={o.ReqdStandbyCurrent} alarm={o.ReqdAlarmCurrent} candela={o.Candelas} watts={o.ReqWatts} useDeviceCurrents={o.UseDeviceBatteryCurrentValues} applyAddressQty={o.UseSubPointAddressing}");
            }
        }
        return sb.ToString();
    }

    [McpServerTool(Name = "firecad_inspect_device_options", ReadOnly = true), Description(
        "The connection-option rows (DeviceTypes) of PLACED devices, by entity handle or part fragment: " +
        "type, description, candela, currents, watts, template id. These are what a connection actually " +
        "uses; a part with zero rows cannot be connected at all.")]
    public static string DeviceOptions(ProjectSession session, LicenseGate license,
        [Description("Entity handle.")] string? handle = null, [Description("Part-number fragment.")] string? part_filter = null)
    {
        if (license.Check() is { } dc) return dc;
        if (Guard(session) is { } ng) return ng;
        var pf = session.LoadModel();
        var devById = pf.DeviceTable.GroupBy(d => d.DeviceId).ToDictionary(g => g.Key, g => g.First());
        var typeName = pf.LimitTypes.GroupBy(t => t.TypeId).ToDictionary(g => g.Key, g => g.First().TypeName ?? "?");
        var entByKey = pf.EntitiesTable.GroupBy(e => (e.DrawingId, e.EntityHandle ?? "")).ToDictionary(g => g.Key, g => g.First());
        // Only option rows tied to an entity handle are considered, so unplaced catalog rows never
        // appear.
        IEnumerable<jalnenex.MessagePack.Models.DeviceType> rows = pf.DeviceTypes.Where(dt => dt.EntityHandle != null);
        // The handle match ignores case. When both handle and part_filter are given, a row must
        // pass both.
        if (!string.IsNullOrEmpty(handle)) rows = rows.Where(dt => string.Equals(dt.EntityHandle, handle, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(part_filter)) rows = rows.Where(dt =>
            entByKey.TryGetValue((dt.DrawingId ?? Guid.Empty, dt.EntityHandle ?? ""), out var x) &&
            devById.TryGetValue(x.DeviceId, out var d) && (d.PartNo ?? "").Contains(part_filter, StringComparison.OrdinalIgnoreCase));
        // At most 200 rows are printed, and the header adds "(first 200)" when the list reaches
        // that size.
        var list = rows.Take(200).ToList();
        if (list.Count == 0)
            return "No option rows match. A placed device with no DeviceTypes rows has no connection options " +
                "in this project (a catalog gap, or a part built without templates).";
        var sb = new StringBuilder($"{list.Count} option row(s){(list.Count == 200 ? " (first 200)" : "")}\n");
        foreach (var dt in list)
        {
            entByKey.TryGetValue((dt.DrawingId ?? Guid.Empty, dt.EntityHandle ?? ""), out var ent);
            // The part number is "?" when the option row's entity or that entity's device cannot
            // be found.
            string partNo = ent != null && devById.TryGetValue(ent.DeviceId, out var d) ? d.PartNo! : "?";
            sb.AppendLine($"- handle={dt.EntityHandle} {partNo} [{(dt.TypeId != null && typeName.TryGetValue(dt.TypeId.Value, out var t) ? t : "?")}] '{dt.Description}' candela={dt.Candelas} alarm={dt.ReqdAlarmCurrent} stdby={dt.ReqdStandbyCurrent} watts={dt.ReqWatts} applyAddressQty={dt.UseSubPointAddressing}");
        }
        return sb.ToString();
    }
}
