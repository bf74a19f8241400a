/*
 * Builds a sorted list of quote line items from the working database, one line for each distinct
 * panel, brand, part number and category. The line items come from two sources: drawing entities
 * and the sub-part devices of assemblies whose entity is in the library. Each line takes its
 * brand, part number and category from the linked device. Its panel model comes from the device
 * itself or, failing that, from the circuits the entity belongs to. Circuit-to-panel and
 * entity-to-circuit lookups are built once and shared by both passes, and an optional manufacturer
 * list narrows both.
 */
using jalnenex.workingdb;
using BelveTix.RequestQuote.Models;
using BelveTix.Data.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace BelveTix.Data.Repositories;

public class QuoteRepository : IQuoteRepository
{
    public QuoteRepository()
    {
    }

    /// <summary>
    /// An empty list turns the manufacturer filter off, so every manufacturer, and devices with
    /// none, are included.
    /// </summary>
    public List<QuoteLineItem> GetQuoteLineItems(WorkingDbModel db)
    {
        return GetQuoteLineItems(db, new List<System.Guid>());
    }

    public List<QuoteLineItem> GetQuoteLineItems(WorkingDbModel db, List<System.Guid> manufacturerGuids)
    {
        // The flags are nullable, so an entity is dropped only when a flag is explicitly true;
        // null counts as false.
        var entities = db.EntitiesTables
            .Include(e => e.DeviceTable).ThenInclude(d => d.Manufacturer)
            .Include(e => e.DeviceTable).ThenInclude(d => d.Category_CategoryGuid)
            .AsNoTracking()
            .Where(e => e.IsMissing == null || e.IsMissing == false)
            .Where(e => e.IsErased == null || e.IsErased == false)
            .Where(e => e.IsExisting == null || e.IsExisting == false)
            .ToList();

        var circuitDevices = db.CircuitDevices
            .Include(cd => cd.Circuit)
            .AsNoTracking()
            .ToList();

        // Origin circuit devices mark the entity that carries the panel for a circuit. The other
        // circuit devices are the members of that circuit.
        var circuitParents = circuitDevices.Where(cd => cd.IsOrigin).ToList();

        Dictionary<System.Guid, string> circuitPanelMap = BuildCircuitPanelMap(db, circuitParents);
        // Keyed by drawing and handle, because a handle alone can repeat across drawings. An
        // entity on several circuits gets a list of circuit ids in the order the rows were read.
        Dictionary<(System.Guid DrawingId, string Handle), List<System.Guid>> deviceToParentCircuits = circuitDevices
            .Where(cd => !cd.IsOrigin && !string.IsNullOrEmpty(cd.EntityHandle))
            .GroupBy(cd => (cd.DrawingId, cd.EntityHandle))
            .ToDictionary(g => g.Key, g => g.Select(cd => cd.CircuitId).ToList());

        List<QuoteLineItem> result = new();
        bool filterByManufacturer = manufacturerGuids.Count > 0;

        foreach (var entity in entities)
        {
            var device = entity.DeviceTable;
            if (device == null)
            {
                continue;
            }

            // With a filter active, this check and the next keep an entity only if it has a
            // manufacturer and that manufacturer's guid is in the list.
            if (filterByManufacturer && device.Manufacturer != null && !manufacturerGuids.Contains(device.Manufacturer.ManufacturerGuid))
            {
                continue;
            }

            if (filterByManufacturer && device.Manufacturer == null)
            {
                continue;
            }

            string brandName = device.Manufacturer?.ManufacturerName ?? string.Empty;
            string partNo = device.PartNo ?? string.Empty;
            // Needs both lookups above to be complete, since a device with no panel model of its
            // own falls back to its circuits.
            string panel = ResolveEntityPanel(entity, deviceToParentCircuits, circuitPanelMap);

            result.Add(new QuoteLineItem
            {
                BrandName = brandName,
                ManufacturerPartNo = partNo,
                SecondaryPartNo = string.Empty,
                PanelModel = panel,
                CategoryName = device.Category_CategoryGuid?.CategoryName ?? string.Empty,
                Quantity = 1
            });
        }

        List<QuoteLineItem> junctionBoxLines = GetJunctionBoxLineItems(db, circuitPanelMap, deviceToParentCircuits, manufacturerGuids);
        result.AddRange(junctionBoxLines);

        // Grouping keeps the first item of each key and discards the rest, so secondary part
        // number and quantity are not part of the key. The sort is by panel model, then brand,
        // then part number.
        var grouped = result
            .GroupBy(i => new
            {
                i.PanelModel,
                i.BrandName,
                i.ManufacturerPartNo,
                i.CategoryName
            })
            .Select(g => g.First())
            .OrderBy(i => i.PanelModel)
            .ThenBy(i => i.BrandName)
            .ThenBy(i => i.ManufacturerPartNo)
            .ToList();

        return grouped;
    }

    private Dictionary<System.Guid, string> BuildCircuitPanelMap(WorkingDbModel db, List<CircuitDevice> parentCircuits)
    {
        Dictionary<System.Guid, string> circuitPanelMap = new();
        // Distinct handles keep the in-memory match below from checking the same origin twice.
        var drawingHandles = parentCircuits
            .Select(c => new { c.DrawingId, Handle = c.EntityHandle })
            .Distinct()
            .ToList();

        // The whole entity table is loaded and then matched in memory against the origin drawing
        // and handle pairs.
        var panelEntities = db.EntitiesTables
            .Include(e => e.DeviceTable)
            .AsNoTracking()
            .ToList()
            .Where(e => drawingHandles.Any(d => d.DrawingId == e.DrawingId && d.Handle == e.EntityHandle))
            .ToList();

        // Each matched origin entity yields its device's panel model, or an empty string when
        // there is no device or no model.
        Dictionary<(System.Guid DrawingId, string Handle), string> panelByEntity = panelEntities
            .ToDictionary(
                e => (e.DrawingId, e.EntityHandle),
                e => e.DeviceTable?.PnlModel ?? string.Empty);

        foreach (CircuitDevice parentCircuit in parentCircuits)
        {
            // When a circuit has more than one origin, the first one read sets its panel and later
            // ones are ignored.
            if (!circuitPanelMap.ContainsKey(parentCircuit.CircuitId))
            {
                panelByEntity.TryGetValue((parentCircuit.DrawingId, parentCircuit.EntityHandle), out string? panel);
                circuitPanelMap[parentCircuit.CircuitId] = panel ?? string.Empty;
            }
        }

        return circuitPanelMap;
    }

    private string ResolveEntityPanel(
        EntitiesTable entity,
        Dictionary<(System.Guid DrawingId, string Handle), List<System.Guid>> deviceToParentCircuits,
        Dictionary<System.Guid, string> circuitPanelMap)
    {
        // A device's own non-empty panel model always wins over anything inherited from a circuit.
        if (!string.IsNullOrEmpty(entity.DeviceTable?.PnlModel))
        {
            return entity.DeviceTable.PnlModel;
        }

        (System.Guid DrawingId, string Handle) key = (entity.DrawingId, entity.EntityHandle);
        // Example: the entity has no model of its own and maps to circuits [C1, C2], where C1 maps
        // to "" and C2 maps to "P-200". C1 is skipped, so the result is "P-200".
        if (deviceToParentCircuits.TryGetValue(key, out List<System.Guid>? parentCircuitIds))
        {
            foreach (System.Guid circuitId in parentCircuitIds)
            {
                if (circuitPanelMap.TryGetValue(circuitId, out string? panel) && !string.IsNullOrEmpty(panel))
                {
                    return panel;
                }
            }
        }

        // Reached when the entity belongs to no circuit, or none of its circuits has a non-empty
        // panel.
        return string.Empty;
    }

    private List<QuoteLineItem> GetJunctionBoxLineItems(
        WorkingDbModel db,
        Dictionary<System.Guid, string> circuitPanelMap,
        Dictionary<(System.Guid DrawingId, string Handle), List<System.Guid>> deviceToParentCircuits,
        List<System.Guid> manufacturerGuids)
    {
        // The library filter runs after loading, and it also discards assemblies that have no
        // entity.
        List<AssemblyConfiguration> assemblies = db.AssemblyConfigurations
            .Include(a => a.EntitiesTable)
            .Include(a => a.DeviceTable_SubPartDeviceId).ThenInclude(d => d.Manufacturer)
            .Include(a => a.DeviceTable_SubPartDeviceId).ThenInclude(d => d.Category_CategoryGuid)
            .AsNoTracking()
            .ToList()
            .Where(a => a.EntitiesTable != null && a.EntitiesTable.InLibrary)
            .ToList();

        bool filterByManufacturer = manufacturerGuids.Count > 0;
        List<QuoteLineItem> junctionBoxItems = new();

        foreach (AssemblyConfiguration assembly in assemblies)
        {
            DeviceTable? deviceTable = assembly.DeviceTable_SubPartDeviceId;
            if (deviceTable == null)
            {
                continue;
            }

            // Same manufacturer rule as for drawing entities, applied to the sub-part device
            // instead of the entity's own device.
            if (filterByManufacturer && deviceTable.Manufacturer != null &&
                !manufacturerGuids.Contains(deviceTable.Manufacturer.ManufacturerGuid))
            {
                continue;
            }

            if (filterByManufacturer && deviceTable.Manufacturer == null)
            {
                continue;
            }

            string brandName = deviceTable.Manufacturer?.ManufacturerName ?? string.Empty;
            string partNo = deviceTable.PartNo ?? string.Empty;
            // The panel is resolved through the assembly's entity, which is not null because of
            // the filter above, so a sub-part shares its host's panel.
            string panel = ResolveEntityPanel(assembly.EntitiesTable, deviceToParentCircuits, circuitPanelMap);

            junctionBoxItems.Add(new QuoteLineItem
            {
                BrandName = brandName,
                ManufacturerPartNo = partNo,
                SecondaryPartNo = string.Empty,
                PanelModel = panel,
                CategoryName = deviceTable.Category_CategoryGuid?.CategoryName ?? string.Empty,
                Quantity = 1
            });
        }

        return junctionBoxItems;
    }
}
