/*
 * Rebuilds the temporary device template tables from the entities staged in TmpEntityLists, all
 * inside one database transaction. UpdateIncomingCircuitSelectionsEntityList clears the temp
 * tables and builds a set of drawing and entity handle pairs plus limit and voltage name lookups.
 * It passes these to the first two phases. Phases three to five then work only on the temp tables,
 * each reading what the previous one saved. Any exception rolls back every delete and insert and
 * returns a failed ValidationResult. BuildAttributeDescription joins optional circuit attributes
 * into one comma-separated text.
 */
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Handles processing of the TmpDeviceTemplateItems table and applying those values to the live device tables.
    /// </summary>
    public static partial class UpdateIncomingCircuitSelectionsHelper
    {


        #region Incoming Circuits

        /// <summary>
        /// Processes the UpdateIncomingCircuitSelections list from TmpEntityList.
        /// Updates TmpDeviceTemplateItems table with values and IsSelected/IsOption flags for later transfer.
        /// </summary>
        /// <param name="dc">The WorkingDbModel data context.</param>
        /// <returns>A Validation Result.</returns>
        public static ValidationResult UpdateIncomingCircuitSelectionsEntityList(WorkingDbModel dc)
        {
            // Every ExecuteDelete and SaveChanges below runs in this transaction, so a rollback
            // restores the temp tables and the staged entity list together.
            using var workingDbModelTransaction = dc.Database.BeginTransaction();
            try
            {
                #region Clear Temp Table(s) to prevent duplicate key errors

                // Both temp tables are emptied before anything is inserted, so rows from an
                // earlier run can't clash on keys with the rows rebuilt here.
                _ = dc.TmpDeviceTemplateItems.ExecuteDelete();
                _ = dc.TmpDeviceTemplateOptions.ExecuteDelete();

                #endregion

                var tmpEntityListData = dc.TmpEntityLists.ToList();

                // With nothing staged, the temp tables stay empty and the staged list is still
                // cleared, so the call succeeds without running any phase.
                if (!tmpEntityListData.Any())
                {
                    _ = dc.TmpEntityLists.ExecuteDelete();
                    workingDbModelTransaction.Commit();
                    return ValidationResult.Ok();
                }

                // The set keeps each drawing and handle pair once, even if the same entity is
                // staged twice.
                var entityHandleGuidPairs = tmpEntityListData
                    .Select(t => (t.DrawingId, t.EntityHandle))
                    .ToHashSet();

                // ToDictionary throws on a repeated key, which lands in the catch and rolls back
                // the whole run.
                var limitTypeNameLookup = dc.LimitTypes.ToDictionary(lt => lt.TypeId, lt => lt.TypeName);
                var voltageTypeNameLookup = dc.VoltageTypes.ToDictionary(vt => vt.VoltageTypeGuid, vt => vt.VoltageType1);

                IncomingCircuitPhase1(dc, entityHandleGuidPairs, limitTypeNameLookup, voltageTypeNameLookup);
                IncomingCircuitPhase2(dc, entityHandleGuidPairs, limitTypeNameLookup, voltageTypeNameLookup);

                // Order matters: phase three groups the items saved by the first two phases, phase
                // four reads those options, and phase five relies on the flags phase four set.
                IncomingCircuitPhase3(dc);
                IncomingCircuitPhase4(dc);
                IncomingCircuitPhase5(dc);

                // The staged list is cleared only after every phase has succeeded; on failure the
                // rollback leaves it in place.
                _ = dc.TmpEntityLists.ExecuteDelete();
                workingDbModelTransaction.Commit();
                return ValidationResult.Ok();
            }
            catch (Exception ex)
            {
                workingDbModelTransaction.Rollback();
                Log.Error(ex, "UpdateIncomingCircuitSelectionsEntityList Failed");
                return ValidationResult.Fail(ex);
            }
        }

        /// <summary>
        /// Build composite TmpDeviceTemplateOption (Options)
        /// </summary>
        private static void IncomingCircuitPhase3(WorkingDbModel dc)
        {
            // Items are loaded into memory and grouped on all nineteen fields, so one option is
            // made per distinct combination. Because IsSelected is part of the key, one device in
            // one selection group can yield two options, one per flag value, and phase four later
            // gives both the same flag.
            var tmpDeviceTemplateOptions = dc.TmpDeviceTemplateItems
                .ToList()
                .GroupBy(item =>
                    new
                    {
                        item.SelectionGroup,
                        item.DeviceId,
                        item.IsSelected,
                        item.DisplayName,
                        item.DeviceTypeTemplateId,
                        item.AssemblyConfigurationId,
                        item.AssemblyDeviceId,
                        item.TemplateName,
                        item.SingleSelectionOnly,
                        item.PartNo,
                        item.DeviceTypeTemplateGroupId,
                        item.AssemblyPartNo,
                        item.Description,
                        item.Candelas,
                        item.ReqWatts,
                        item.ReqdAlarmCurrent,
                        item.SelectionGroupPartNo,
                        item.AssemblyIdSelectionGroup,
                        item.CardName
                    })
                .Select(g => new TmpDeviceTemplateOption()
                {
                    SelectionGroup = g.Key.SelectionGroup,
                    DeviceId = g.Key.DeviceId,
                    IsSelected = g.Key.IsSelected,
                    DisplayName = g.Key.DisplayName,
                    DeviceTypeTemplateId = g.Key.DeviceTypeTemplateId,
                    AssemblyConfigurationId = g.Key.AssemblyConfigurationId,
                    AssemblyDeviceId = g.Key.AssemblyDeviceId,
                    TemplateName = g.Key.TemplateName,
                    SingleSelectionOnly = g.Key.SingleSelectionOnly,
                    PartNo = g.Key.PartNo,
                    DeviceTypeTemplateGroupId = g.Key.DeviceTypeTemplateGroupId,
                    AssemblyPartNo = g.Key.AssemblyPartNo,
                    Description = g.Key.Description,
                    Candelas = g.Key.Candelas,
                    ReqWatts = g.Key.ReqWatts,
                    ReqdAlarmCurrent = g.Key.ReqdAlarmCurrent,
                    SelectionGroupPartNo = g.Key.SelectionGroupPartNo,
                    AssemblyIdSelectionGroup = g.Key.AssemblyIdSelectionGroup,
                    CardName = g.Key.CardName
                })
                .ToList();

            if (tmpDeviceTemplateOptions.Any())
            {
                dc.TmpDeviceTemplateOptions.AddRange(tmpDeviceTemplateOptions);
                _ = dc.SaveChanges();
            }
        }

        /// <summary>
        /// Identify Selected Device Options
        /// </summary>
        private static void IncomingCircuitPhase4(WorkingDbModel dc)
        {
            // Both tables are loaded whole and each option scans every item, so the work grows
            // with options times items. Afterwards every option sharing a SelectionGroup and
            // DeviceId holds the same true or false value.
            var tmpDeviceTemplateOptions = dc.TmpDeviceTemplateOptions.ToList();
            var tmpDeviceTemplateItems = dc.TmpDeviceTemplateItems.ToList();

            foreach (var tmpDeviceTemplateOption in tmpDeviceTemplateOptions)
            {
                // IsSelected is overwritten by whether any selected item shares the option's
                // SelectionGroup and DeviceId.
                bool isSelected = tmpDeviceTemplateItems
                    .Any(tpi => tpi.SelectionGroup == tmpDeviceTemplateOption.SelectionGroup
                             && tpi.DeviceId == tmpDeviceTemplateOption.DeviceId
                             && tpi.IsSelected == true);

                tmpDeviceTemplateOption.IsSelected = isSelected;
            }

            _ = dc.SaveChanges();
        }

        /// <summary>
        /// Identify Selection Group device options that have at least one device selected
        /// </summary>
        private static void IncomingCircuitPhase5(WorkingDbModel dc)
        {
            var tmpDeviceTemplateOptions = dc.TmpDeviceTemplateOptions.ToList();

            // Since phase four gave all options of a SelectionGroup and DeviceId pair the same
            // flag, this set holds exactly the pairs whose options are true.
            var selectedGroups = tmpDeviceTemplateOptions
                .Where(o => o.IsSelected == true)
                .GroupBy(o => new { o.SelectionGroup, o.DeviceId })
                .Where(g => g.Any())
                .Select(g => new { g.Key.SelectionGroup, g.Key.DeviceId })
                .ToHashSet();

            foreach (var opt in tmpDeviceTemplateOptions)
            {
                if (selectedGroups.Contains(new { opt.SelectionGroup, opt.DeviceId }))
                {
                    // Selected pairs end with null rather than true, so after this phase options
                    // hold only false or null; a pair with any selected item becomes null, one
                    // with none stays false.
                    opt.IsSelected = null;
                }
            }

            _ = dc.SaveChanges();
        }

        /// <summary>
        /// Build full attribute description/detail for each option.
        /// </summary>
        private static string BuildAttributeDescription(string limit, string voltage, decimal? watts, decimal? current, decimal? length, decimal? resistance, decimal? voltageDrop, decimal? circuitVoltage, string voltageLimitMessage)
        {
            // Texts are skipped when null or empty and numbers when null or zero, in this fixed
            // order. For example, limit "A", watts 2.5, current 0, length 100 and circuit voltage
            // 24 with message "!" give "A, 2.5w, ft100, 24V!". With nothing set, the result is an
            // empty string, and numbers are formatted by the current culture.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(limit)) parts.Add(limit);
            if (!string.IsNullOrEmpty(voltage)) parts.Add(voltage);
            if (watts is not null && watts != 0) parts.Add($"{watts.Value}w");
            if (current is not null && current != 0) parts.Add($"{current.Value}a");
            if (length is not null && length != 0) parts.Add($"ft{length.Value}");
            if (resistance is not null && resistance != 0) parts.Add($"Ω{resistance.Value}");
            if (voltageDrop is not null && voltageDrop != 0) parts.Add($"V drop{voltageDrop.Value}");
            if (circuitVoltage is not null && circuitVoltage != 0)
            {
                // The limit message is shown only next to a nonzero circuit voltage; without one
                // it is dropped.
                var voltageDisplay = $"{circuitVoltage.Value}V";
                if (!string.IsNullOrEmpty(voltageLimitMessage))
                    voltageDisplay += voltageLimitMessage;
                parts.Add(voltageDisplay);
            }

            return string.Join(", ", parts);
        }
        #endregion Incoming Circuits

    }
}
