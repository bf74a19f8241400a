using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public static partial class DeviceTypeValidationHelper
{
    /// <summary>
    /// Two device types of one entity (drawing, handle and assembly configuration) made from the
    /// same template conflict. Of each such group the one with the most circuit devices stays;
    /// the others are removed when no circuit device points at them.
    /// </summary>
    private static void DetectAndRemoveConflicts(WorkingDbModel dc)
    {
        var conflicts = dc.DeviceTypes
            .Where(dt => dt.DeviceTypeTemplateId != null)
            .Select(dt => new { DeviceType = dt, Uses = dt.CircuitDevices.Count() })
            .ToList()
            .GroupBy(x => (x.DeviceType.DrawingId, x.DeviceType.EntityHandle, x.DeviceType.AssemblyConfigurationId, x.DeviceType.DeviceTypeTemplateId))
            .Where(g => g.Count() > 1)
            .SelectMany(g => g.OrderByDescending(x => x.Uses).Skip(1).Where(x => x.Uses == 0).Select(x => x.DeviceType))
            .ToList();

        if (conflicts.Any())
        {
            dc.DeviceTypes.RemoveRange(conflicts);
            dc.SaveChanges();
        }
    }

    /// <summary>
    /// The battery calculation reads a device type's battery current, its battery flag and,
    /// unless that flag is set, its standby and alarm currents. Locked device types are skipped
    /// by UpdateStaleDeviceTypes, so these values are brought up to their template here.
    /// </summary>
    private static void UpdateStaleBatteryRelatedChanges(WorkingDbModel dc)
    {
        var locked = dc.DeviceTypes
            .Join(dc.DeviceTypeTemplates, dt => dt.DeviceTypeTemplateId, dtt => (Guid?)dtt.DeviceTypeTemplateId, (dt, dtt) => new { dt, dtt })
            .Where(x => x.dt.IsLocked == true)
            .ToList();

        int updated = 0;
        foreach (var item in locked)
        {
            var useDeviceValues = item.dtt.UseDeviceBatteryCurrentValues ?? false;
            if (item.dt.ReqdBatteryCurrent == item.dtt.ReqdBatteryCurrent
                && item.dt.UseDeviceBatteryCurrentValues == item.dtt.UseDeviceBatteryCurrentValues
                && (useDeviceValues || (item.dt.ReqdStandbyCurrent == item.dtt.ReqdStandbyCurrent && item.dt.ReqdAlarmCurrent == item.dtt.ReqdAlarmCurrent)))
                continue;

            item.dt.ReqdBatteryCurrent = item.dtt.ReqdBatteryCurrent;
            item.dt.UseDeviceBatteryCurrentValues = item.dtt.UseDeviceBatteryCurrentValues;
            if (!useDeviceValues)
            {
                item.dt.ReqdStandbyCurrent = item.dtt.ReqdStandbyCurrent;
                item.dt.ReqdAlarmCurrent = item.dtt.ReqdAlarmCurrent;
            }
            updated++;
        }

        if (updated > 0)
        {
            dc.ChangeTracker.DetectChanges();
            dc.SaveChanges();
        }
    }
}
