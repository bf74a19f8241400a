/*
 * Fills a Telerik tree lazily when nodes expand, walking three levels: filter nodes, then
 * manufacturers, then devices. Each of the four filter nodes has an Index of 0 to 3 that picks one
 * combination of whether a device has circuit template devices and whether it has device type
 * template devices. Expanding a filter loads the manufacturers with at least one matching device,
 * sorted by name. Expanding a manufacturer loads that manufacturer's matching devices, sorted by
 * part number, using the Index of its parent filter. Expanding any other node turns off load on
 * demand for that node.
 */
#pragma warning disable 1591

using System.Linq;
using System.Windows;
using System.Windows.Markup;
using Microsoft.EntityFrameworkCore;
using Telerik.Windows.Controls;

namespace App
{
    /// <summary>
    ///     MainWindow
    /// </summary>
    public sealed partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Each query is awaited, so the UI thread stays free while it runs, and the result is
        /// assigned to the bound model only after the query completes.
        /// </summary>
        private async void treeView1_Expanded(object sender, RoutedEventArgs e)
        {
            // The as cast gives null when the source is not a RadTreeViewItem, and the null check
            // then ignores the event.
            var item = e.OriginalSource as RadTreeViewItem;

            if (item != null)
            {
                if (item.Item is ManufacturerFilter)
                {
                    var treeViewBindingModel = item.Item as ManufacturerFilter;
                    // Index mapping, as (has circuit template devices, has device type template
                    // devices): 0 is (yes, yes), 1 is (no, yes), 2 is (yes, no) and 3 is (no, no).
                    // Any other Index assigns nothing.
                    if (treeViewBindingModel.Index == 1)
                    {
                        // A manufacturer is listed when at least one of its devices fits the pair,
                        // so a manufacturer whose devices fall into several groups appears under
                        // several filters.
                        treeViewBindingModel.ManufacturerItems = await GetDataContext()
                            .Manufacturers
                            .Where(p => p.DeviceTables.Any(p => !p.CircuitTemplateDevices.Any() && p.DeviceTypeTemplateDevices.Any()))
                            .OrderBy(p => p.ManufacturerName)
                            .Select(p => new ManufacturerItem() { ManufacturerRow = p }).ToListAsync();
                    }
                    else if (treeViewBindingModel.Index == 2)
                    {
                        treeViewBindingModel.ManufacturerItems = await GetDataContext().Manufacturers
                            .Where(p => p.DeviceTables.Any(p => p.CircuitTemplateDevices.Any() && !p.DeviceTypeTemplateDevices.Any()))
                            .OrderBy(p => p.ManufacturerName)
                            .Select(p => new ManufacturerItem() { ManufacturerRow = p }).ToListAsync();
                    }
                    else if (treeViewBindingModel.Index == 3)
                    {
                        treeViewBindingModel.ManufacturerItems = await GetDataContext().Manufacturers
                            .Where(p => p.DeviceTables.Any(p => !p.CircuitTemplateDevices.Any() && !p.DeviceTypeTemplateDevices.Any()))
                            .OrderBy(p => p.ManufacturerName)
                            .Select(p => new ManufacturerItem() { ManufacturerRow = p }).ToListAsync();
                    }
                    else if (treeViewBindingModel.Index == 0)
                    {
                        treeViewBindingModel.ManufacturerItems = await GetDataContext().Manufacturers
                            .Where(p => p.DeviceTables.Any(p => p.CircuitTemplateDevices.Any() && p.DeviceTypeTemplateDevices.Any()))
                            .OrderBy(p => p.ManufacturerName)
                            .Select(p => new ManufacturerItem() { ManufacturerRow = p }).ToListAsync();
                    }
                }
                else if (item.Item is ManufacturerItem)
                {
                    var manufacturerItem = item.Item as ManufacturerItem;
                    // This assumes a manufacturer node sits directly under a filter node. If it
                    // does not, parentItem is null and reading Index throws.
                    var parentItem = item.ParentItem.Item as ManufacturerFilter;

                    if (parentItem.Index == 0)
                    {
                        // This uses the same predicate as the Index 0 manufacturer query, so every
                        // manufacturer listed there returns at least one device here. Branches 1
                        // to 3 pair up with their filter queries in the same way.
                        manufacturerItem.ManufacturerDeviceItems =
                            await GetDataContext().DeviceTables
                                .Where(p => p.ManufacturerGuid == manufacturerItem.ManufacturerRow.ManufacturerGuid && p.CircuitTemplateDevices.Any() && p.DeviceTypeTemplateDevices.Any())
                                .OrderBy(p => p.PartNo)
                                .Select(p => new DeviceItem() { DeviceTableRow = p })
                                .ToListAsync();
                    }
                    else if (parentItem.Index == 1)
                    {
                        manufacturerItem.ManufacturerDeviceItems =
                            await GetDataContext().DeviceTables
                                .Where(p => p.ManufacturerGuid == manufacturerItem.ManufacturerRow.ManufacturerGuid
                                    && !p.CircuitTemplateDevices.Any() && p.DeviceTypeTemplateDevices.Any())
                                .OrderBy(p => p.PartNo)
                                .Select(p => new DeviceItem() { DeviceTableRow = p })
                                .ToListAsync();
                    }
                    else if (parentItem.Index == 2)
                    {
                        manufacturerItem.ManufacturerDeviceItems =
                            await GetDataContext().DeviceTables
                                .Where(p => p.ManufacturerGuid == manufacturerItem.ManufacturerRow.ManufacturerGuid 
                                    && p.CircuitTemplateDevices.Any() && !p.DeviceTypeTemplateDevices.Any())
                                .OrderBy(p => p.PartNo)
                                .Select(p => new DeviceItem() { DeviceTableRow = p })
                                .ToListAsync();
                    }
                    else if (parentItem.Index == 3)
                    {
                        manufacturerItem.ManufacturerDeviceItems =
                            await GetDataContext().DeviceTables
                                .Where(p => p.ManufacturerGuid == manufacturerItem.ManufacturerRow.ManufacturerGuid
                                    && !p.CircuitTemplateDevices.Any() && !p.DeviceTypeTemplateDevices.Any())
                                .OrderBy(p => p.PartNo)
                                .Select(p => new DeviceItem() { DeviceTableRow = p })
                                .ToListAsync();
                    }
                }
                else
                {
                    // Any node that is neither a filter nor a manufacturer, such as a device row,
                    // has nothing more to load, so it stops asking for children.
                    item.IsLoadOnDemandEnabled = false;
                }

            }



        }

    }
}

#pragma warning restore 1591
