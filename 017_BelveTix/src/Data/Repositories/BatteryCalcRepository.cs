/*
 * Gathers the inputs for battery calculations: which selected panels act as battery sources, and
 * which sub-part components make up a panel's assembly. Panel and device details come from the
 * in-memory ProjectCache, looked up by drawing id and entity handle. Assembly rows come from the
 * context's locally tracked AssemblyConfigurations, so they must already be loaded before
 * GetAssemblyComponents is called. GetRequiredPanels instead queries the database for entities
 * whose device generates a battery calculation.
 */
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using Microsoft.EntityFrameworkCore;

namespace BelveTix.Data.Repositories;
public class BatteryCalcRepository : IBatteryCalcRepository
{
    /// <summary>
    /// Gets battery source information for the selected panels.
    /// Only panels whose device generates a battery calculation are included.
    /// </summary>
    public List<BatterySourceInfo> GetBatterySources(
        WorkingDbModel db,
        ProjectCache projectCache,
        List<PanelSelection>? selectedPanels,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A null or empty selection returns an empty list rather than failing.
        if (selectedPanels == null || !selectedPanels.Any())
        {
            return new List<BatterySourceInfo>();
        }

        var batterySources = new List<BatterySourceInfo>();

        foreach (var panel in selectedPanels)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A panel whose entity or device is not in the cache is skipped silently, so the
            // result can hold fewer items than were selected.
            var entity = projectCache.Entities.Get((panel.DrawingId, panel.EntityHandle))?.Entity;
            if (entity == null)
                continue;

            var device = projectCache.Devices.Get(entity.DeviceId)?.Entity;
            if (device == null)
                continue;

            var dv = device;
            // Only include battery sources
            if (dv.GenerateBatteryCalculation != true)
                continue;

            // Get device label
            var deviceLabels = projectCache.DeviceLabels.GenerateDeviceLabels(
                entity.DrawingId,
                entity.EntityHandle);

            batterySources.Add(new BatterySourceInfo
            {
                DrawingId = entity.DrawingId,
                EntityHandle = entity.EntityHandle,
                DeviceLabel = deviceLabels?.DynDeviceLabel,
                PartNo = dv.PartNo,
                PartTypeId = dv.PartTypeId,
                Description = dv.Description,
                BatteryCalcCurrentStdby = dv.BatteryCalcCurrentStdby,
                BatteryCalcCurrentAlarm = dv.BatteryCalcCurrentAlarm,
                AssemblyBatterySizeList = dv.AssemblyBatterySizeList,
                AssemblyBatteryQuantity = dv.AssemblyBatteryQuantity,
                AssemblyBatteryBoxCapacity = dv.AssemblyBatteryBoxCapacity,
                AssemblyTotalAvailableCurrent = dv.AssemblyTotalAvailableCurrent
            });
        }

        // The default string ordering puts sources with a null label before any labelled ones.
        return batterySources.OrderBy(b => b.DeviceLabel).ToList();
    }
    /// <summary>
    /// Gets assembly component details for a battery source panel.
    /// </summary>
    public List<AssemblyComponentInfo> GetAssemblyComponents(
        WorkingDbModel db,
        Guid drawingId,
        string entityHandle,
        bool includeComponentsWithNoCurrent,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Rows sharing a SubPartDeviceId collapse into one component whose Quantity is the row
        // count, so three rows for one sub-part give Quantity 3. Ordering by configuration id
        // first means each group's First() is its lowest-id row, which supplies part number,
        // description and currents.
        var assemblyConfigs = db.AssemblyConfigurations.Local
            .Where(a => a.DrawingId == drawingId
                     && a.EntityHandle == entityHandle)
            .OrderBy(a => a.AssemblyConfigurationId)
            .GroupBy(a => a.SubPartDeviceId)
            .Select(g => new AssemblyComponentInfo
            {
                AssemblyId = g.Key,
                Quantity = g.Count(),
                PartNo = g.First().DeviceTable_SubPartDeviceId?.PartNo,
                Description = g.First().DeviceTable_SubPartDeviceId?.Description,
                BatteryCalcCurrentStdby = g.First().DeviceTable_SubPartDeviceId?.BatteryCalcCurrentStdby,
                BatteryCalcCurrentAlarm = g.First().DeviceTable_SubPartDeviceId?.BatteryCalcCurrentAlarm
            })
            .ToList();

        // A null current compares as false, so a component whose currents are both null or zero is
        // dropped, while one with alarm 0.5 and null standby stays.
        if (!includeComponentsWithNoCurrent)
        {
            assemblyConfigs = assemblyConfigs
                .Where(a => a.BatteryCalcCurrentAlarm > 0 || a.BatteryCalcCurrentStdby > 0)
                .ToList();
        }

        return assemblyConfigs.OrderBy(a => a.PartNo).ToList();

    }

    /// <summary>
    /// Gets required panels for battery calculation.
    /// Returns panels whose device generates a battery calculation.
    /// </summary>
    public List<(Guid DrawingId, string EntityHandle, string PartNo)> GetRequiredPanels(
        WorkingDbModel db,
        ProjectCache projectCache)
    {
        // Queries the database rather than the local cache and loads every matching entity
        // together with its device.
        var panels = db.EntitiesTables
            .Include(e => e.DeviceTable)
            .Where(e => e.DeviceTable != null && e.DeviceTable.GenerateBatteryCalculation == true)
            .ToList();

        var result = panels.Select(ent =>
        {
            // The part number comes from the cached device, not the included DeviceTable, and
            // falls back to "Unknown Panel" when that device is not cached or has no part number.
            var device = projectCache.Devices.Get(ent.DeviceId)?.Entity;
            var partNo = device?.PartNo ?? "Unknown Panel";
            return (ent.DrawingId, ent.EntityHandle, partNo);
        }).ToList();

        return result;
    }
}
