/*
 * Brings device type rows in the working database back in line with their templates, within one
 * transaction. ValidateDeviceTypes runs a fixed sequence of passes. First it removes orphaned
 * rows, both outside and inside assembly configurations. Then it runs conflict and battery passes,
 * refreshes unlocked rows whose copied template values have drifted, and finally copies each
 * device type's TypeId onto its circuit devices. Every pass saves on its own, so later queries no
 * longer see rows deleted earlier. Automatic change detection is off for the whole run, which is
 * why UpdateStaleDeviceTypes and DevicesOnWrongPolylines call DetectChanges themselves before
 * saving.
 */
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace jalnenex.workingdb;

public static partial class DeviceTypeValidationHelper
{
    /// <summary>
    /// Errors are not rethrown: any exception from a pass is logged and returned as
    /// ValidationResult.Fail. On success, the result carries the total number of orphaned rows
    /// removed.
    /// </summary>
    public static ValidationResult ValidateDeviceTypes(WorkingDbModel dc)
    {
        var currentTransaction = dc.Database.CurrentTransaction;
        // If the caller already has a transaction open, it is joined and left for the caller to
        // commit or roll back; otherwise one is started here and ended below.
        var transaction = currentTransaction ?? dc.Database.BeginTransaction();
        var originalAutoDetect = dc.ChangeTracker.AutoDetectChangesEnabled;
        // With this off, SaveChanges no longer scans tracked entities for property edits, so code
        // that edits loaded entities must call DetectChanges first. RemoveRange marks rows Deleted
        // directly and needs no scan.
        dc.ChangeTracker.AutoDetectChangesEnabled = false;

        try
        {
            // Only the two orphan passes feed the reported count; for example, 3 rows removed
            // outside configurations plus 2 inside gives Ok(5).
            var removedOrphans = RemoveOrphanedDevices(dc) + RemoveOrphanedTemplateDevices(dc);
            // Orphans are deleted and saved first, so the passes below no longer load rows that
            // were about to be removed.
            DetectAndRemoveConflicts(dc);
            UpdateStaleBatteryRelatedChanges(dc);
            UpdateStaleDeviceTypes(dc);
            DevicesOnWrongPolylines(dc);

            // Only a transaction started by this method is committed here.
            if (currentTransaction == null)
            {
                transaction.Commit();
            }

            return ValidationResult.Ok(removedOrphans);
        }
        catch (Exception ex)
        {
            // A caller's transaction is not rolled back here, even though earlier passes may
            // already have saved inside it; the caller decides.
            if (currentTransaction == null)
            {
                transaction.Rollback();
            }
            Log.Error(ex, "Error validating device types against device type templates.");
            return ValidationResult.Fail(ex);
        }
        finally
        {
            // Runs on success and on failure, so the context keeps the caller's change-detection
            // setting afterwards.
            dc.ChangeTracker.AutoDetectChangesEnabled = originalAutoDetect;
        }
    }

    /// <summary>
    /// Builds the set of valid (template, device) pairs: a template belongs to a group, and that
    /// group lists the device. A template with a null group id matches nothing in the first join,
    /// so rows using it count as orphans. Example: template T in group G, which lists devices D1
    /// and D2, gives {(T,D1),(T,D2)}, so a row (T,D3) with no assembly configuration is removed.
    /// The SQL filter is applied first; the pair lookup then runs in memory, relying on value
    /// equality of anonymous types with the same property names and types.
    /// </summary>
    private static int RemoveOrphanedDevices(WorkingDbModel dc)
    {
        // Load existing templates and their groups into HashSet for fast lookup
        var existingTemplatesWithGroup = dc.DeviceTypeTemplates
            .Join(
                dc.DeviceTypeTemplateGroups,
                dtt => dtt.DeviceTypeTemplateGroupId,
                dttg => (Guid?)dttg.DeviceTypeTemplateGroupId,
                (dtt, dttg) => new { dtt, dttg }
            )
            .Join(
                dc.DeviceTypeTemplateDevices,
                x => x.dttg.DeviceTypeTemplateGroupId,
                dttDev => dttDev.DeviceTypeTemplateGroupId,
                (x, dttDev) => new { x.dtt.DeviceTypeTemplateId, dttDev.DeviceId }
            )
            .ToHashSet();

        // Find DeviceTypes outside an assembly config that reference a template and device pair that no longer exists
        var orphans = dc.DeviceTypes
            .Where(dt => dt.AssemblyConfigurationId == null && dt.DeviceTypeTemplateId != null)
            .ToList()
            .Where(dt => !existingTemplatesWithGroup.Contains(new {
                             DeviceTypeTemplateId = dt.DeviceTypeTemplateId!.Value,
                             DeviceId = dt.DeviceId
                         }))
            .ToList();

        // remove it - it references a dtt or dttg and rdt tuple that no longer exists.
        if (orphans.Any())
        {
            // Deleted rows are saved at once, inside the surrounding transaction.
            dc.DeviceTypes.RemoveRange(orphans);
            dc.SaveChanges();
        }
        // Returns zero when nothing matched.
        return orphans.Count;
    }
    /// <summary>
    /// Covers rows inside an assembly configuration. A row is removed when its configuration no
    /// longer exists or when its (template, device) pair is missing from the same pair set built in
    /// RemoveOrphanedDevices.
    /// </summary>
    private static int RemoveOrphanedTemplateDevices(WorkingDbModel dc)
    {
        // Keys map to themselves; the dictionary serves only as a lookup of existing configuration
        // ids.
        var existingConfigIds = dc.AssemblyConfigurations
            .ToDictionary(ac => ac.AssemblyConfigurationId, ac => ac.AssemblyConfigurationId);

        // Load existing templates and their groups into HashSet for fast lookup
        var existingTemplatesWithGroup = dc.DeviceTypeTemplates
            .Join(
                dc.DeviceTypeTemplateGroups,
                dtt => dtt.DeviceTypeTemplateGroupId,
                dttg => (Guid?)dttg.DeviceTypeTemplateGroupId,
                (dtt, dttg) => new { dtt, dttg }
            )
            .Join(
                dc.DeviceTypeTemplateDevices,
                x => x.dttg.DeviceTypeTemplateGroupId,
                dttDev => dttDev.DeviceTypeTemplateGroupId,
                (x, dttDev) => new { x.dtt.DeviceTypeTemplateId, dttDev.DeviceId }
            )
            .ToHashSet();

        // Find DeviceTypes that are part of an assembly config and attached to a template,
        // where the assembly config or the template and device pair is no longer found.
        var orphans = dc.DeviceTypes
            .Where(dt => dt.AssemblyConfigurationId != null && dt.DeviceTypeTemplateId != null)
            .ToList()
            .Where(dt => !existingConfigIds.ContainsKey(dt.AssemblyConfigurationId!.Value) ||
                         !existingTemplatesWithGroup.Contains(new {
                             DeviceTypeTemplateId = dt.DeviceTypeTemplateId!.Value,
                             DeviceId = dt.DeviceId
                         }))
            .ToList();

        // remove it - it references an assembly config or a template tuple that no longer exists.
        if (orphans.Any())
        {
            // A row failing both checks is removed only once, because each row appears in the list
            // a single time.
            dc.DeviceTypes.RemoveRange(orphans);
            dc.SaveChanges();
        }
        return orphans.Count;
    }


    /// <summary>
    /// Detects circuit devices whose TypeId no longer matches the TypeId of their device type
    /// and copies the device type's TypeId onto them.
    /// </summary>
    private static void DevicesOnWrongPolylines(WorkingDbModel dc)
    {
        // Find circuit devices whose TypeId doesn't match their device type's TypeId
        var polylines = dc.CircuitDevices
            .Join(
                dc.DeviceTypes,
                cd => cd.DeviceTypeId,
                dt => (Guid?)dt.DeviceTypeId,
                (cd, dt) => new { cd, dt })
            .Where(x => x.cd.TypeId != x.dt.TypeId)
            .Select(x => new { CircuitDevice = x.cd, TypeId = x.dt.TypeId })
            .ToList();

        // When every circuit device already matches, nothing is saved.
        if (polylines.Any())
        {
            foreach (var item in polylines)
            {
                // The circuit device entity in the projection is tracked, so this assignment
                // becomes an update once DetectChanges runs. Circuit devices with a null
                // DeviceTypeId never join and are left untouched.
                item.CircuitDevice.TypeId = item.TypeId;
            }

            dc.ChangeTracker.DetectChanges();
            dc.SaveChanges();
        }
    }


    /// <summary>
    /// Finds unlocked device types whose template values have changed, making the device
    /// type stale. Copies the template values into the stale device type rows.
    /// </summary>
    /// <param name="dc">The database context.</param>
    private static void UpdateStaleDeviceTypes(WorkingDbModel dc)
    {
        // The inner join skips device types without a template or whose template is gone. Any row
        // whose IsLocked is not true is loaded, and staleness is decided in memory below.
        var stale = dc.DeviceTypes
            .Join(
                dc.DeviceTypeTemplates,
                dt => dt.DeviceTypeTemplateId,
                dtt => (Guid?)dtt.DeviceTypeTemplateId,
                (dt, dtt) => new { dt, dtt })
            .Where(x => x.dt.IsLocked != true)
            .Select(x => new { DeviceType = x.dt, Template = x.dtt })
            .ToList();

        int updated = 0;

        // Example: a row whose Name differs from its template's Name is rewritten; a row matching
        // on every compared field is left unchanged and not counted.
        foreach (var item in stale)
        {
            if (IsStaleDeviceType(item.DeviceType, item.Template))
            {
                ApplyTemplateValues(item.DeviceType, item.Template);
                updated++;
            }
        }

        // SaveChanges runs only when at least one row was rewritten.
        if (updated > 0)
        {
            dc.ChangeTracker.DetectChanges();
            dc.SaveChanges();
        }
    }
    
    /// <summary>
    /// Returns true if the device type row differs from the template in any attribute
    /// that would affect downstream circuit calculations.
    /// </summary>
    private static bool IsStaleDeviceType(DeviceType dt, DeviceTypeTemplate tmpl)
    {
        // A null flag counts as false. The template's flag, not the row's, decides whether the
        // row's standby and alarm currents are compared. Example: with the flag true, row 0.05
        // versus template 0.02 does not make the row stale.
        var useDeviceBatteryCurrentValues = tmpl.UseDeviceBatteryCurrentValues ?? false;
        return dt.Name != tmpl.Name ||
               dt.Description != tmpl.Description ||
               dt.TypeId != tmpl.TypeId ||
               dt.ReqdQuantity != tmpl.ReqdQuantity ||
               (!useDeviceBatteryCurrentValues && (dt.ReqdStandbyCurrent != tmpl.ReqdStandbyCurrent ||
               dt.ReqdAlarmCurrent != tmpl.ReqdAlarmCurrent) ) ||
               dt.ShowLabel != tmpl.ShowLabel ||
               dt.LabelFormat != tmpl.LabelFormat ||
               dt.ReqWatts != tmpl.ReqWatts ||
               dt.Candelas != tmpl.Candelas ||
               dt.Temp != tmpl.Temp ||
               dt.Decibels != tmpl.Decibels ||
               dt.CAX != tmpl.CAX ||
               dt.CAY != tmpl.CAY ||
               dt.CAZ != tmpl.CAZ ||
               dt.DBDisp != tmpl.DBDisp ||
               dt.DBDist != tmpl.DBDist ||
               dt.Area != tmpl.Area ||
               dt.WattString != tmpl.WattString ||
               dt.CandelaString != tmpl.CandelaString ||
               dt.ReqdBatteryCurrent != tmpl.ReqdBatteryCurrent ||
               dt.MainCircuitTypeId != tmpl.MainCircuitTypeId ||
               dt.CircuitIndex != tmpl.CircuitIndex ||
               dt.VoltageTypeGuid != tmpl.VoltageTypeGuid ||
               dt.CircuitGroup != tmpl.CircuitGroup ||
               dt.CircuitSubGroup != tmpl.CircuitSubGroup ||
               dt.CircuitDescription != tmpl.CircuitDescription ||
               dt.PassthroughCurrent != tmpl.PassthroughCurrent ||
               dt.Voltage != tmpl.Voltage ||
               dt.MinVoltage != tmpl.MinVoltage ||
               dt.MaxQtyPerCircuit != tmpl.MaxQtyPerCircuit ||
               dt.UseDeviceBatteryCurrentValues != tmpl.UseDeviceBatteryCurrentValues ||
               dt.UseSubPointAddressing != tmpl.UseSubPointAddressing ||
               dt.AdditionalCurrentAlarm != tmpl.AdditionalCurrentAlarm ||
               dt.AdditionalCurrentStandby != tmpl.AdditionalCurrentStandby ||
               dt.AdditionalWatts != tmpl.AdditionalWatts ||
               dt.ResetCircuitVoltage != tmpl.ResetCircuitVoltage ||
               dt.UseStandbyCurrentForVoltageCalcs != tmpl.UseStandbyCurrentForVoltageCalcs;
    }

    /// <summary>
    /// Copies all template values onto a stale device type row.
    /// </summary>
    private static void ApplyTemplateValues(DeviceType dt, DeviceTypeTemplate tmpl)
    {
        // Must stay in step with IsStaleDeviceType. A field that is compared there but not copied
        // here would leave the row stale, so it would be rewritten on every run.
        dt.Name = tmpl.Name;
        dt.Description = tmpl.Description;
        dt.TypeId = tmpl.TypeId;
        dt.ReqdQuantity = tmpl.ReqdQuantity;
        // Same rule as in IsStaleDeviceType: when the template's flag is true, the row keeps its
        // own standby and alarm currents.
        if (!(tmpl.UseDeviceBatteryCurrentValues ?? false))
        {
            dt.ReqdStandbyCurrent = tmpl.ReqdStandbyCurrent;
            dt.ReqdAlarmCurrent = tmpl.ReqdAlarmCurrent;
        }
        dt.ShowLabel = tmpl.ShowLabel;
        dt.LabelFormat = tmpl.LabelFormat;
        dt.ReqWatts = tmpl.ReqWatts;
        dt.Candelas = tmpl.Candelas;
        dt.Temp = tmpl.Temp;
        dt.Decibels = tmpl.Decibels;
        dt.CAX = tmpl.CAX;
        dt.CAY = tmpl.CAY;
        dt.CAZ = tmpl.CAZ;
        dt.DBDisp = tmpl.DBDisp;
        dt.DBDist = tmpl.DBDist;
        dt.Area = tmpl.Area;
        dt.WattString = tmpl.WattString;
        dt.CandelaString = tmpl.CandelaString;
        dt.ReqdBatteryCurrent = tmpl.ReqdBatteryCurrent;
        dt.MainCircuitTypeId = tmpl.MainCircuitTypeId;
        dt.CircuitIndex = tmpl.CircuitIndex;
        dt.VoltageTypeGuid = tmpl.VoltageTypeGuid;
        dt.CircuitGroup = tmpl.CircuitGroup;
        dt.CircuitSubGroup = tmpl.CircuitSubGroup;
        dt.CircuitDescription = tmpl.CircuitDescription;
        dt.PassthroughCurrent = tmpl.PassthroughCurrent;
        dt.Voltage = tmpl.Voltage;
        dt.MinVoltage = tmpl.MinVoltage;
        dt.MaxQtyPerCircuit = tmpl.MaxQtyPerCircuit;
        dt.UseDeviceBatteryCurrentValues = tmpl.UseDeviceBatteryCurrentValues;
        dt.UseSubPointAddressing = tmpl.UseSubPointAddressing;
        dt.AdditionalCurrentAlarm = tmpl.AdditionalCurrentAlarm;
        dt.AdditionalCurrentStandby = tmpl.AdditionalCurrentStandby;
        dt.AdditionalWatts = tmpl.AdditionalWatts;
        dt.ResetCircuitVoltage = tmpl.ResetCircuitVoltage;
        dt.UseStandbyCurrentForVoltageCalcs = tmpl.UseStandbyCurrentForVoltageCalcs;

    }

    /// <summary>
    /// Creates a new device type row from a template for the given device.
    /// </summary>
    private static DeviceType CreateDeviceType(DeviceTypeTemplate tmpl, Guid deviceId, string entityHandle, Guid? drawingId, Guid? assemblyConfigurationId)
    {
        // The new row gets a fresh id, starts unhidden and unlocked, and links back to its
        // template. It is therefore subject to the orphan and staleness passes. Standby and alarm
        // currents are copied from the template whatever the battery flag is.
        return new DeviceType
        {
            DeviceTypeId = Guid.NewGuid(),
            DeviceId = deviceId,
            Name = tmpl.Name,
            Description = tmpl.Description,
            TypeId = tmpl.TypeId,
            ReqdQuantity = tmpl.ReqdQuantity,
            ReqdStandbyCurrent = tmpl.ReqdStandbyCurrent,
            ReqdAlarmCurrent = tmpl.ReqdAlarmCurrent,
            ShowLabel = tmpl.ShowLabel,
            LabelFormat = tmpl.LabelFormat,
            ReqWatts = tmpl.ReqWatts,
            Candelas = tmpl.Candelas,
            Temp = tmpl.Temp,
            Decibels = tmpl.Decibels,
            CAX = tmpl.CAX,
            CAY = tmpl.CAY,
            CAZ = tmpl.CAZ,
            DBDisp = tmpl.DBDisp,
            DBDist = tmpl.DBDist,
            Area = tmpl.Area,
            WattString = tmpl.WattString,
            CandelaString = tmpl.CandelaString,
            ReqdBatteryCurrent = tmpl.ReqdBatteryCurrent,
            MainCircuitTypeId = tmpl.MainCircuitTypeId,
            CircuitIndex = tmpl.CircuitIndex,
            VoltageTypeId = tmpl.VoltageTypeId,
            CircuitGroup = tmpl.CircuitGroup,
            CircuitSubGroup = tmpl.CircuitSubGroup,
            CircuitDescription = tmpl.CircuitDescription,
            PassthroughCurrent = tmpl.PassthroughCurrent,
            Voltage = tmpl.Voltage,
            MinVoltage = tmpl.MinVoltage,
            MaxQtyPerCircuit = tmpl.MaxQtyPerCircuit,
            DeviceTypeTemplateId = tmpl.DeviceTypeTemplateId,
            EntityHandle = entityHandle,
            DrawingId = drawingId,
            AssemblyConfigurationId = assemblyConfigurationId,
            VoltageTypeGuid = tmpl.VoltageTypeGuid,
            IsHidden = false,
            IsLocked = false,
            UseDeviceBatteryCurrentValues = tmpl.UseDeviceBatteryCurrentValues,
            UseSubPointAddressing = tmpl.UseSubPointAddressing,
            AdditionalCurrentAlarm = tmpl.AdditionalCurrentAlarm,
            AdditionalCurrentStandby = tmpl.AdditionalCurrentStandby,
            AdditionalWatts = tmpl.AdditionalWatts,
            ResetCircuitVoltage = tmpl.ResetCircuitVoltage,
            UseStandbyCurrentForVoltageCalcs = tmpl.UseStandbyCurrentForVoltageCalcs
        };
    }
}
