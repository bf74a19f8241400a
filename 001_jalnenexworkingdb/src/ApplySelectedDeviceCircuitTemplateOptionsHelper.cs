using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

/// <summary>
/// Applies every selected template option to unlocked device records, then empties both temporary
/// selection tables, all inside one transaction.
/// </summary>
public static class ApplySelectedDeviceCircuitTemplateOptionsHelper
{
    /// <summary>
    /// Applies the selected device template options and items (option-specific template changes) to the working database (device type sql tables).
    /// This method will read all of the option-specific templates marked as selected from the working sql tables (TmpDeviceTemplateOptions and TmpDeviceTemplateItems),
    /// then update the matching DeviceType records.
    /// </summary>
    /// <returns>
    /// ApplyResult object containing:
    /// - success flag
    /// - optional error message
    /// - optional exception info
    /// - list of drawing/entity pairs updated (if needed for UI / logging, part of resutl object)
    /// </returns>
    public static ApplyResult ApplySelectedDeviceCircuitTemplateOptions(WorkingDbModel dc)
    {
        var updatedDevices = new List<(Guid? DrawingId, string EntityHandle)>();

        // Start explicit transaction unless one is already active
        var ownTransaction = dc.Database.CurrentTransaction == null;
        // Joins a caller's transaction when one is active; only a transaction begun here is
        // committed or rolled back here, so the caller keeps control of its own.
        var tx = dc.Database.CurrentTransaction ?? dc.Database.BeginTransaction();

        try
        {
            // -------------------------------------------------
            // 1. Snapshot selected options (authoritative input)
            // -------------------------------------------------
            var devices = dc.TmpDeviceTemplateItems
                .AsNoTracking()
                .ToList();

            // Only options with IsSelected true count; a null IsSelected is treated as not
            // selected.
            var selectedOptions = dc.TmpDeviceTemplateOptions
                .AsNoTracking()
                .Where(o => o.IsSelected == true)
                .ToList();

            // With no selected options there is nothing to apply, but the temporary tables are
            // still cleared so stale selections never carry into the next run.
            if (selectedOptions.Count == 0)
            {
                dc.TmpDeviceTemplateItems.ExecuteDelete();
                dc.TmpDeviceTemplateOptions.ExecuteDelete();

                if (ownTransaction)
                    tx.Commit();

                return ApplyResult.Ok(updatedDevices);
            }

            // -------------------------------------------------
            // 2. DeviceTypeTemplate lookup by SelectionGroup
            // -------------------------------------------------
            // these tables do not change through this process so no transaction needed.
            var templates = dc.DeviceTypeTemplates
                .AsNoTracking()
                .ToList();

            var templateGroups = dc.DeviceTypeTemplateGroups
                .AsNoTracking()
                .ToList();

            // match templates to templateGroups and return a list of template guids and SelectionGroup names
            var dttgIdToName = (
                from dt in templates
                join dttg in templateGroups
                     on dt.DeviceTypeTemplateGroupId equals dttg.DeviceTypeTemplateGroupId
                select new
                {
                    // ToDictionary throws on a duplicate template id, which the catch below turns
                    // into a failed result and a rollback.
                    dt.DeviceTypeTemplateId,
                    dttg.SelectionGroup
                }
            ).ToDictionary(x => x.DeviceTypeTemplateId, x => x.SelectionGroup);

            // -------------------------------------------------
            // 3. (selectionGroup, device) -> template lookup
            // -------------------------------------------------
            // this creates a list for non-assembly selected options
            var strNameDrawingGuidOptionLookup = selectedOptions
                .Where(o => o.AssemblyConfigurationId == null)
                .ToDictionary(
                    o => (o.SelectionGroup, o.DeviceId),
                    o => o.DeviceTypeTemplateId ?? Guid.Empty
                );

            // -------------------------------------------------
            // 4. (selectionGroup, assemblyConfigurationGuid) -> template lookup
            // -------------------------------------------------
            // this creates a list for assembly selected options
            var strNameAssemblyConfigurationGuidOptionLookup = selectedOptions
                .Where(o => o.AssemblyConfigurationId != null)
                .ToDictionary(
                    o => (o.SelectionGroup, o.AssemblyConfigurationId!.Value),
                    o => o.DeviceTypeTemplateId ?? Guid.Empty
                );

            // -------------------------------------------------
            // 5. Device Type Template Lookup
            // -------------------------------------------------
            // this is a list of all templates by their id
            var templateItemLookup = templates
                .ToDictionary(
                    t => t.DeviceTypeTemplateId
            );

            // -------------------------------------------------
            // 6. Device Type Template Option Item Lookup
            // -------------------------------------------------
            var templateOptionItemLookup =
                (from itm in devices
                 where itm.IsSelected == true
                 select (itm.DrawingId, itm.EntityHandle, itm.DeviceTypeTemplateId)
                 ).ToHashSet();


            // -------------------------------------------------
            // 7. DeviceType Load
            // -------------------------------------------------
            var deviceTypes = dc.DeviceTypes
                .Where(dt =>
                    dt.DeviceTypeTemplateId != null &&
                    (dt.IsLocked == null || dt.IsLocked == false))
                .ToList();


            // -------------------------------------------------
            // 8.  Update each DeviceType ONLY if selected option exists
            // -------------------------------------------------
            int updateCount = 0;

            foreach (var device in deviceTypes)
            {
                // Already filtered in the query, but this check lets the later .Value reads
                // compile without a null warning.
                if (device.DeviceTypeTemplateId == null)
                    continue;

                // A template with no matching group has no group name to build a lookup key from,
                // so its device is skipped.
                if (!dttgIdToName.TryGetValue(device.DeviceTypeTemplateId.Value,
                                              out var typeTypeGroup))
                    continue;

                /*
                 * Case 1) Device is a drawing entity, not part of an assembly configuration
                 */
                if (device.AssemblyConfigurationId == null &&
                    device.DrawingId != null &&
                    device.EntityHandle != null)
                {
                    // The option lookup key is the option's selection group and device.
                    var keyDrawing = (typeTypeGroup, device.DeviceId);

                    // All three must hold: the item is selected in the temp items, an option
                    // exists for the key, and the option's device id resolves to a template.
                    if (templateOptionItemLookup.Contains((device.DrawingId.Value, device.EntityHandle, device.DeviceTypeTemplateId.Value)) &&
                        strNameDrawingGuidOptionLookup.TryGetValue(keyDrawing, out var selectedTemplateIdByDrawing) &&
                        templateItemLookup.TryGetValue(selectedTemplateIdByDrawing, out var templateByDrawing))
                    {
                        UpdateDeviceType(device, templateByDrawing);
                        updatedDevices.Add((device.DrawingId, device.EntityHandle));
                        updateCount++;
                    }

                    // A drawing device is never also handled as an assembly part, even when no
                    // update happened.
                    continue;
                }

                /*
                 * Case 2) Device is sub device of assembly configuration defined in modules table
                 * Composite key is SelectionGroup + assemblyconfigurationguid for assemblys and not delt with the same as other device entities buy the drawingguid and entity handle
                 */
                if (device.AssemblyConfigurationId != null)
                {
                    // Assembly parts are keyed by group name plus assembly configuration, not by
                    // drawing and entity handle.
                    var keyAssemblyConfig = (typeTypeGroup, device.AssemblyConfigurationId.Value);

                    // Unlike the drawing case, no selected temp item is required here; an option
                    // for the assembly configuration is enough.
                    if (strNameAssemblyConfigurationGuidOptionLookup.TryGetValue(keyAssemblyConfig, out var selectedTemplateIdByAssemblyConfig) &&
                        templateItemLookup.TryGetValue(selectedTemplateIdByAssemblyConfig, out var templateByAssemblyConfig))
                    {
                        UpdateDeviceType(device, templateByAssemblyConfig);

                        // only devices with a drawing and entity handle are reported as affected
                        if (device.DrawingId != null && device.EntityHandle != null)
                            updatedDevices.Add((device.DrawingId, device.EntityHandle));
                        
                        updateCount++;
                    }

                    continue;
                }

            }

            // SaveChanges is skipped when nothing changed, saving a database round trip.
            if (updateCount > 0)
                dc.SaveChanges();

            // -------------------------------------------------
            // 9.  Cleanup tmp tables
            // -------------------------------------------------
            dc.TmpDeviceTemplateItems.ExecuteDelete();
            // Runs after SaveChanges, so the device updates and the cleanup commit or roll back
            // together.
            dc.TmpDeviceTemplateOptions.ExecuteDelete();

            if (ownTransaction)
                tx.Commit();

            return ApplyResult.Ok(updatedDevices);
        }
        catch (Exception ex)
        {
            // On failure only a transaction begun here is rolled back; a caller's transaction is
            // left for the caller to settle.
            if (ownTransaction)
                tx.Rollback();

            // Errors come back as a result rather than being thrown, so callers must check
            // Success.
            return ApplyResult.Fail(
                "Device Circuit Template Processing Failed.\n\nError: " + ex.Message,
                ex);
        }
    }

    /// <summary>
    /// Overwrites every listed field on the tracked device with the template's value, nulls
    /// included; SaveChanges in the caller persists them.
    /// </summary>
    private static void UpdateDeviceType(
        DeviceType device,
        DeviceTypeTemplate template)
    {
        // ---- Direct property copy (explicit, deterministic) ---->
        device.Name = template.Name;
        device.Description = template.Description;
        device.TypeId = template.TypeId;
        device.ReqdQuantity = template.ReqdQuantity;
        device.ReqdStandbyCurrent = template.ReqdStandbyCurrent;
        device.ReqdAlarmCurrent = template.ReqdAlarmCurrent;
        device.ShowLabel = template.ShowLabel;
        device.LabelFormat = template.LabelFormat;
        device.ReqWatts = template.ReqWatts;
        device.Candelas = template.Candelas;
        device.Temp = template.Temp;
        device.Decibels = template.Decibels;
        device.CAX = template.CAX;
        device.CAY = template.CAY;
        device.CAZ = template.CAZ;
        device.DBDisp = template.DBDisp;
        device.DBDist = template.DBDist;
        device.Area = template.Area;
        device.WattString = template.WattString;
        device.CandelaString = template.CandelaString;
        device.ReqdBatteryCurrent = template.ReqdBatteryCurrent;
        device.MainCircuitTypeId = template.MainCircuitTypeId;
        device.CircuitIndex = template.CircuitIndex;
        device.VoltageTypeId = template.VoltageTypeId;
        device.CircuitGroup = template.CircuitGroup;
        device.CircuitSubGroup = template.CircuitSubGroup;
        device.CircuitDescription = template.CircuitDescription;
        device.PassthroughCurrent = template.PassthroughCurrent;
        device.Voltage = template.Voltage;
        device.MinVoltage = template.MinVoltage;
        device.MaxQtyPerCircuit = template.MaxQtyPerCircuit;
        // Points the device at the applied template, so a later run looks up the new template's
        // group.
        device.DeviceTypeTemplateId = template.DeviceTypeTemplateId;
        device.VoltageTypeGuid = template.VoltageTypeGuid;
        device.UseDeviceBatteryCurrentValues = template.UseDeviceBatteryCurrentValues;
        device.UseSubPointAddressing = template.UseSubPointAddressing;
        device.AdditionalCurrentAlarm = template.AdditionalCurrentAlarm;
        device.AdditionalCurrentStandby = template.AdditionalCurrentStandby;
        device.AdditionalWatts = template.AdditionalWatts;
        device.ResetCircuitVoltage = template.ResetCircuitVoltage;
        device.UseStandbyCurrentForVoltageCalcs = template.UseStandbyCurrentForVoltageCalcs;
    }

    // the helper class/method returns an object of type ApplyResult.
    public class ApplyResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public Exception? Exception { get; set; }

        // Key payload: all devices that were actually updated
        public List<(Guid? DrawingId, string EntityHandle)> AffectedDevices { get; set; }
            = new List<(Guid? DrawingId, string EntityHandle)>();

        /// <summary>
        /// The affected list is passed on as is, not copied.
        /// </summary>
        public static ApplyResult Ok(
            List<(Guid? DrawingId, string EntityHandle)> affectedDevices)
        {
            return new ApplyResult
            {
                Success = true,
                AffectedDevices = affectedDevices
            };
        }

        public static ApplyResult Fail(string message, Exception? ex = null)
        {
            return new ApplyResult
            {
                Success = false,
                ErrorMessage = message,
                Exception = ex
            };
        }
    }
}
