/*
 * Builds the device palette's rows from the working database and, from those same rows, a value
 * list for each search facet. PopulateList reads every device with its manufacturer, category,
 * product line and custom properties, sorts them, and fills _totalRows and _facetValues. It then
 * hands the list to the view source and refreshes the filter summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using AlriMex.Infrastructure.Database;
using CircuitTools.Project;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using SytaRa.Search;

namespace CircuitTools.WPF_Controls;

/// <summary>The palette's rows: the devices of the open project, read from the working database.</summary>
public partial class ProjectDevicesControl
{
    /// <summary>One device of the project as the palette shows it.</summary>
    public sealed class DeviceItem
    {
        public Guid DeviceId { get; init; }
        public string Manufacturer { get; init; }
        public string Category { get; init; }
        public string PartNo { get; init; }
        public string Description { get; init; }
        public string Properties { get; init; }
        public string ProductLine { get; init; }

        public string GetUnitDescription() => Description;

        /// <summary>The id of the device's working database row.</summary>
        public Guid ToWorkingDbRow() => DeviceId;

        /// <summary>
        /// Passes the six text fields to the search record in this order; the id is not part of it.
        /// </summary>
        public DeviceSearchIndex ToSearchRecord() =>
            new DeviceSearchIndex(Manufacturer, Category, PartNo, Description, Properties, ProductLine);
    }

    /// <summary>
    /// Reads the project's devices into the list, with the distinct values of each field for the
    /// facet drop-downs; without an open project the list is empty.
    /// </summary>
    private void PopulateList()
    {
        var items = new List<DeviceItem>();
        // Without a local project file the list stays empty, so the count becomes 0 and every
        // facet list is empty.
        if (ProjectHelper.LocalProjectFilePath != null)
        {
            using var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
            // The first ToList ends the database query, so the sort by manufacturer and then part
            // number runs in memory on the projected rows.
            items = workingDb.DeviceTables.AsNoTracking()
                .Select(d => new DeviceItem
                {
                    DeviceId = d.DeviceId,
                    Manufacturer = d.Manufacturer.ManufacturerName,
                    Category = d.Category_CategoryGuid.CategoryName,
                    PartNo = d.PartNo,
                    Description = d.Description,
                    Properties = string.Join(" ", d.CustomPropertiesTables.Select(p => p.CustomPropertyName + " " + p.CustomPropertyValue)),
                    ProductLine = d.ProductLine.ProductLineName,
                })
                .ToList()
                .OrderBy(d => d.Manufacturer).ThenBy(d => d.PartNo)
                .ToList();
        }

        _totalRows = items.Count;
        _facetValues.Clear();
        // Any is skipped because it names no single field; every other field gets its own list.
        foreach (DeviceSearchField field in Enum.GetValues<DeviceSearchField>().Where(f => f != DeviceSearchField.Any))
        {
            // The default arm returns ProductLine, so any field not named above reads product
            // lines.
            _facetValues[field] = items.Select(i => field switch
                {
                    DeviceSearchField.Manufacturer => i.Manufacturer,
                    DeviceSearchField.Category => i.Category,
                    DeviceSearchField.PartNo => i.PartNo,
                    DeviceSearchField.Description => i.Description,
                    DeviceSearchField.Properties => i.Properties,
                    _ => i.ProductLine,
                })
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        var viewSource = FindResource("defaultBlockDefinitionViewSource") as CollectionViewSource;
        if (viewSource != null)
            viewSource.Source = items;
        // This call is made even when the resource is missing, in which case it gets a null view
        // source.
        UpdateFilterSummary(viewSource);
    }
}
