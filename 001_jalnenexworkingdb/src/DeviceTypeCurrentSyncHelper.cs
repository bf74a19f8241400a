/*
 * Copies the battery calculation currents from DeviceTable rows into the device types that opt in,
 * matching the two by DeviceId. The database is saved only when at least one value changed. The
 * count of changed device types, or any exception, comes back in a ValidationResult.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace jalnenex.workingdb
{
    public static class DeviceTypeCurrentSyncHelper
    {
        public static ValidationResult SyncCurrentValuesFromDeviceTable(WorkingDbModel dc)
        {
            try
            {
                var deviceTypes = dc.DeviceTypes
                    .Where(dt => dt.UseDeviceBatteryCurrentValues == true)
                    .ToList();

                // With no opted-in types, the method returns a count of zero without loading
                // device tables.
                if (deviceTypes.Count == 0) return ValidationResult.Ok(0);

                var deviceIds = deviceTypes.Select(dt => dt.DeviceId).Distinct().ToHashSet();

                // Loads every DeviceTable into memory, then keeps only the ids in use. If two rows
                // share a DeviceId, ToDictionary throws, and the catch below turns that into a
                // failed result.
                var deviceTables = dc.DeviceTables
                    .ToList()
                    .Where(d => deviceIds.Contains(d.DeviceId))
                    .ToDictionary(d => d.DeviceId);

                int updatedCount = 0;

                foreach (var deviceType in deviceTypes)
                {
                    // A device type with no matching device table keeps its current values.
                    if (!deviceTables.TryGetValue(deviceType.DeviceId, out var deviceTable)) continue;

                    // A null battery current counts as zero. For example, a null standby current
                    // overwrites a stored 0.5 with 0.
                    decimal stby = deviceTable.BatteryCalcCurrentStdby ?? 0M;
                    decimal alrm = deviceTable.BatteryCalcCurrentAlarm ?? 0M;

                    // Only real differences count. A type at 0.5 standby and 2 alarm is left alone
                    // when the table holds 0.5 and 2, but is updated when the alarm is 2.5.
                    if (deviceType.ReqdStandbyCurrent != stby || deviceType.ReqdAlarmCurrent != alrm)
                    {
                        deviceType.ReqdStandbyCurrent = stby;
                        deviceType.ReqdAlarmCurrent = alrm;
                        updatedCount++;
                    }
                }

                if (updatedCount > 0)
                {
                    dc.ChangeTracker.DetectChanges();
                    dc.SaveChanges();
                    Log.Information("Updated current values for {Count} DeviceType entities.", updatedCount);
                }

                return ValidationResult.Ok(updatedCount);
            }
            catch (Exception ex)
            {
                // Failures are logged and returned, not rethrown, so callers must check the
                // result.
                Log.Error(ex, "Error occurred while syncing current values from DeviceTable to DeviceType.");
                return ValidationResult.Fail(ex);
            }
        }
    }

}
