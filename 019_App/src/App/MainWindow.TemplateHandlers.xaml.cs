/*
 * Event handlers on the main window that edit template data held in an Entity Framework Core
 * context: device type template groups and their parts, device type templates, circuit template
 * groups, circuits, circuit parts and circuit quantity limits. Each handler gets the context
 * through GetDataContext and returns early when it is null. It then reads the current item of a
 * CollectionViewSource found by resource key, or the selected rows of a grid, and adds, duplicates
 * or removes entities in the matching DbSet. Adding and duplicating handlers only stage entities,
 * then select and scroll to them. Deleting handlers ask for Yes in a message box first and then
 * call TrySaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Microsoft.EntityFrameworkCore;
using Telerik.Windows.Controls;
using jalnenex.serverdb.Models;
using jalnenex.master.Classes;

namespace App;

public sealed partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Opens the part picker and links each chosen part to the device template group that is
    /// current in the group view, skipping parts already linked to it, and then rebuilds that
    /// group's PartsList text.
    /// </summary>
    private void AddPartsToDeviceTemplate(object sender, RoutedEventArgs e)
    {
        // Pending grid edits are committed before the Local collections are read, and the filter
        // is switched on while the picker is open.
        CommitAllEdits();
        SetFilterEnabled(true);
        if (GetDataContext() == null) return;
        var window = global::jalnenex.master.Classes.RadWindowHelper.CreatePartSelectionWindow(GetDataContext().DeviceTables.Local.ToObservableCollection(), false);
        window.ShowDialog();
        // A null DialogResult, as when the window is closed without a choice, counts as false.
        // Nothing is added unless the window content is a PartSelectionControl.
        if (window.DialogResult.GetValueOrDefault() && window.Content is global::jalnenex.master.PartSelectionControl selectionControl)
        {
            // windowData holds the current group, and every DevicePartContext below points at it,
            // so MatchesDevice and MatchesGroup see the same group.
            var windowData = new DeviceGroupContext();
            var deviceTypeTemplateDeviceViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900227));
            var deviceTypeTemplateGroupView = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900190));
            windowData.group = deviceTypeTemplateGroupView.View.CurrentItem as DeviceTypeTemplateGroup;
            // With no current group, nothing is added, but both views are still refreshed below.
            if (windowData.group != null)
            {
                var list = new List<DeviceTypeTemplateDevice>();
                foreach (var deviceTable in selectionControl.SelectedDeviceTables)
                {
                    var data = new DevicePartContext();
                    data.templateGroup = windowData;
                    data.deviceTable = deviceTable;
                    // A part is skipped when any DeviceTypeTemplateDevice already in Local
                    // satisfies MatchesDevice. For example, if three parts are picked and one of
                    // them passes that check, two new rows are made.
                    if (!GetDataContext().DeviceTypeTemplateDevices.Local.Any(data.MatchesDevice))
                    {
                        // Each link row gets a new Guid key and carries only the foreign keys of
                        // the device and the group.
                        var deviceTypeTemplateDevice = new DeviceTypeTemplateDevice
                        {
                            DeviceId = data.deviceTable.DeviceId,
                            DeviceTypeTemplateDeviceId = Guid.NewGuid(),
                            DeviceTypeTemplateGroupId = data.templateGroup.group.DeviceTypeTemplateGroupId
                        };
                        list.Add(deviceTypeTemplateDevice);
                    }
                }

                if (list.Any())
                {
                    // The rows are only staged in the context. This handler does not call
                    // TrySaveChanges, so they are written by a later save.
                    GetDataContext().DeviceTypeTemplateDevices.AddRange(list);
                    foreach (var deviceTypeTemplateDevice2 in list)
                    {
                        // New rows are added to the existing grid selection without clearing it,
                        // and the grid scrolls to the first new row.
                        DeviceGrid.SelectedItems.Add(deviceTypeTemplateDevice2);
                    }

                    DeviceGrid.ScrollIntoView(list.First());
                }

                // Local also contains entities in the Added state, so the rows staged above
                // already appear here. The sort-key and name selectors are created once and then
                // kept in DelegateCache fields through ??=.
                var partNumbers = GetDataContext().DeviceTypeTemplateDevices.Local.Where(windowData.MatchesGroup)
                    .OrderBy(DelegateCache.addPartsSortKeySelector ??= DelegateCache.Instance.GetTemplateDeviceSortKey)
                    .Select(DelegateCache.addPartsNameSelector ??= DelegateCache.Instance.GetTemplateDeviceName)
                    .ToList();
                DeviceTypeTemplateGroup deviceTypeTemplateGroup = GetDataContext().DeviceTypeTemplateGroups.Local.FirstOrDefault(windowData.MatchesGroup);
                if (deviceTypeTemplateGroup != null)
                {
                    // The names are joined with the separator read from resources. For example,
                    // names A and B with separator S give "A" + S + "B". When no names match, the
                    // result is an empty string.
                    deviceTypeTemplateGroup.PartsList = string.Join(ResourceLookup.GetString(-2065906793), partNumbers);
                }
            }

            // Both views are refreshed so the grids show the new rows and the rewritten PartsList.
            deviceTypeTemplateDeviceViewSource.View.Refresh();
            deviceTypeTemplateGroupView.View.Refresh();
        }

        // This runs after both dialog outcomes, so the filter switched on before the picker opened
        // is switched off again.
        SetFilterEnabled(false);
    }

    /// <summary>
    /// Removes the device links selected in DeviceGrid after confirmation, rebuilds the group's
    /// PartsList from the links that remain, and saves.
    /// </summary>
    private void RemoveSelectedDeviceTemplateDevices(object sender, RoutedEventArgs e)
    {
        // The capture object is passed to Where and FirstOrDefault through MatchesGroup below. Its
        // devices list must therefore be filled before those calls.
        var data = new DeviceTypeTemplateDeviceCapture();
        if (GetDataContext() == null) return;
        var deviceTypeTemplateGroupView = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900190));
        data.devices = new List<DeviceTypeTemplateDevice>();
        foreach (var obj in DeviceGrid.SelectedItems)
        {
            var deviceTypeTemplateDevice = obj as DeviceTypeTemplateDevice;
            if (deviceTypeTemplateDevice != null)
            {
                data.devices.Add(deviceTypeTemplateDevice);
            }
        }

        // An empty selection, or any answer other than Yes, leaves the data unchanged.
        if (!data.devices.Any() || MessageBox.Show(ResourceLookup.GetString(-2065906788), ResourceLookup.GetString(-2065906909), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
        {
            return;
        }

        // Removal has to come before the rebuild. EF Core drops Deleted entities, and detaches
        // removed Added ones, from Local, so the removed parts do not appear in the new PartsList.
        GetDataContext().DeviceTypeTemplateDevices.RemoveRange(data.devices);
        var list = GetDataContext().DeviceTypeTemplateDevices.Local.Where(data.MatchesGroup)
            .OrderBy(DelegateCache.removePartsSortKeySelector ??= DelegateCache.Instance.GetTemplateDeviceSortKey2)
            .Select(DelegateCache.removePartsNameSelector ??= DelegateCache.Instance.GetTemplateDeviceName2)
            .ToList();
        var deviceTypeTemplateGroup = GetDataContext().DeviceTypeTemplateGroups.Local.FirstOrDefault(data.MatchesGroup);
        if (deviceTypeTemplateGroup != null)
        {
            deviceTypeTemplateGroup.PartsList = string.Join(ResourceLookup.GetString(-2065906793), list);
        }

        // The save comes before the view refresh, so the group grid shows the state that was just
        // saved.
        TrySaveChanges();
        deviceTypeTemplateGroupView.View.Refresh();
    }

    /// <summary>
    /// Stages a new device type template in the group that is current in the group view. Its
    /// defaults are a required quantity of 1, a visible label and a label format read from
    /// resources. With no current group, nothing happens.
    /// </summary>
    private void AddDeviceTemplate(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null) return;
        var deviceTypeTemplateGroupView = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900190));
        var cvs = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900066));
        var deviceTypeTemplateGroup = deviceTypeTemplateGroupView.View.CurrentItem as DeviceTypeTemplateGroup;
        if (deviceTypeTemplateGroup != null)
        {
            var deviceTypeTemplate = new DeviceTypeTemplate
            {
                DeviceTypeTemplateId = Guid.NewGuid(),
                ReqdQuantity = decimal.One,
                ShowLabel = true,
                LabelFormat = ResourceLookup.GetString(-2065906924),
                DeviceTypeTemplateGroupId = deviceTypeTemplateGroup.DeviceTypeTemplateGroupId
            };
            GetDataContext().DeviceTypeTemplates.Add(deviceTypeTemplate);
            DeviceTemplateGrid.SelectedItem = deviceTypeTemplate;
            DeviceTemplateGrid.ScrollIntoView(deviceTypeTemplate);
        }
    }

    /// <summary>
    /// Duplicates the templates selected in DeviceTemplateGrid through
    /// GetConfiguration().Duplicate, then selects the first copy, scrolls to it and refreshes the
    /// templates view.
    /// </summary>
    private void DuplicateSelectedDeviceTemplates(object sender, RoutedEventArgs e)
    {
        CommitAllEdits();
        if (GetDataContext() == null) return;
        var list = new List<DeviceTypeTemplate>();
        foreach (var obj in DeviceTemplateGrid.SelectedItems)
        {
            var deviceTypeTemplate = obj as DeviceTypeTemplate;
            if (deviceTypeTemplate != null)
            {
                list.Add(deviceTypeTemplate);
            }
        }

        // Duplicate is not called for an empty selection.
        if (!list.Any()) return;
        var duplicates = GetConfiguration().Duplicate(list);
        var cvs = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900066));
        DeviceTemplateGrid.SelectedItem = duplicates.First();
        DeviceTemplateGrid.ScrollIntoView(duplicates.First());
        cvs.View.Refresh();
    }

    /// <summary>
    /// Deletes the selected device type templates after a Yes in the confirmation box, then saves.
    /// </summary>
    private void DeleteSelectedDeviceTemplates(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null) return;
        var list = new List<DeviceTypeTemplate>();
        foreach (var obj in DeviceTemplateGrid.SelectedItems)
        {
            var deviceTypeTemplate = obj as DeviceTypeTemplate;
            if (deviceTypeTemplate != null)
            {
                list.Add(deviceTypeTemplate);
            }
        }

        if (!list.Any() || MessageBox.Show(ResourceLookup.GetString(-2065906818), ResourceLookup.GetString(-2065907016), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
        {
            return;
        }

        GetDataContext().DeviceTypeTemplates.RemoveRange(list);
        TrySaveChanges();
    }

    /// <summary>
    /// Stages a new circuit template group with a fresh Guid and a default name from resources.
    /// Unlike the other add handlers, it does not depend on any current item.
    /// </summary>
    private void AddCircuitGroup(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null) return;
        var circuitTemplateGroup = new CircuitTemplateGroup
        {
            TemplateName = ResourceLookup.GetString(-2065907703),
            CircuitTemplateGroupId = Guid.NewGuid()
        };
        GetDataContext().CircuitTemplateGroups.Add(circuitTemplateGroup);
        CircuitGroupGrid.SelectedItem = circuitTemplateGroup;
        CircuitGroupGrid.ScrollIntoView(circuitTemplateGroup);
    }

    /// <summary>
    /// Same flow as DuplicateSelectedDeviceTemplates, applied to circuit template groups and their
    /// view.
    /// </summary>
    private void DuplicateSelectedCircuitGroups(object sender, RoutedEventArgs e)
    {
        CommitAllEdits();
        if (GetDataContext() == null) return;
        var list = new List<CircuitTemplateGroup>();
        foreach (var obj in CircuitGroupGrid.SelectedItems)
        {
            var circuitTemplateGroup = obj as CircuitTemplateGroup;
            if (circuitTemplateGroup != null)
            {
                list.Add(circuitTemplateGroup);
            }
        }

        if (!list.Any()) return;
        var duplicates = GetConfiguration().Duplicate(list);
        var cvs = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900393));
        CircuitGroupGrid.SelectedItem = duplicates.First();
        CircuitGroupGrid.ScrollIntoView(duplicates.First());
        cvs.View.Refresh();
    }

    /// <summary>
    /// Deletes the selected circuit template groups together with their circuit templates. It also
    /// removes any local circuit templates that the cached FilterCircuitTemplate predicate accepts,
    /// and then saves.
    /// </summary>
    private void DeleteSelectedCircuitGroups(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null) return;
        var list = new List<CircuitTemplateGroup>();
        var groupTemplates = new List<CircuitTemplate>();
        foreach (var obj in CircuitGroupGrid.SelectedItems)
        {
            var circuitTemplateGroup = obj as CircuitTemplateGroup;
            // A group whose CircuitTemplates collection is null adds no templates but is still
            // deleted.
            if (circuitTemplateGroup?.CircuitTemplates != null)
            {
                // ToList copies the group's templates now, so removing the groups later does not
                // change this list.
                groupTemplates.AddRange(circuitTemplateGroup.CircuitTemplates.ToList());
            }

            if (circuitTemplateGroup != null)
            {
                list.Add(circuitTemplateGroup);
            }
        }

        if (!list.Any() || MessageBox.Show(ResourceLookup.GetString(-2065907615), ResourceLookup.GetString(-2065906771), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
        {
            return;
        }

        // Groups are removed first and their templates afterwards. Any exception thrown while
        // removing the templates is caught and ignored, so the later steps and the save still run.
        GetDataContext().CircuitTemplateGroups.RemoveRange(list);
        try
        {
            if (groupTemplates.Any())
            {
                GetDataContext().CircuitTemplates.RemoveRange(groupTemplates);
            }
        }
        catch
        {
        }

        try
        {
            // ToList takes a snapshot of Local, because RemoveRange changes Local and it cannot be
            // changed while being enumerated.
            var ungroupedTemplates = GetDataContext().CircuitTemplates.Local.Where(DelegateCache.circuitTemplateFilter ??= DelegateCache.Instance.FilterCircuitTemplate).ToList();
            if (ungroupedTemplates.Any())
            {
                GetDataContext().CircuitTemplates.RemoveRange(ungroupedTemplates);
            }
        }
        catch
        {
        }

        // The save runs even if either removal block above threw.
        TrySaveChanges();
    }

    /// <summary>
    /// Same picker flow as AddPartsToDeviceTemplate, but for the current circuit template group. No
    /// parts-list text is rebuilt, and only the circuit device view is refreshed.
    /// </summary>
    private void AddPartsToCircuitTemplate(object sender, RoutedEventArgs e)
    {
        CommitAllEdits();
        SetFilterEnabled(true);
        if (GetDataContext() == null) return;
        var window = global::jalnenex.master.Classes.RadWindowHelper.CreatePartSelectionWindow(GetDataContext().DeviceTables.Local.ToObservableCollection(), false);
        window.ShowDialog();
        if (window.DialogResult.GetValueOrDefault() && window.Content is global::jalnenex.master.PartSelectionControl selectionControl)
        {
            var groupContext = new CircuitGroupContext();
            var circuitTemplateDeviceViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900304));
            var circuitTemplateGroupsView = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900393));
            groupContext.circuitTemplateGroup = circuitTemplateGroupsView.View.CurrentItem as CircuitTemplateGroup;
            if (groupContext.circuitTemplateGroup != null)
            {
                var circuitTemplateDevices = new List<CircuitTemplateDevice>();
                foreach (var deviceTable in selectionControl.SelectedDeviceTables)
                {
                    var partContext = new CircuitPartContext();
                    partContext.templateGroupCapture = groupContext;
                    partContext.deviceTable = deviceTable;
                    // A part is skipped when an existing local CircuitTemplateDevice satisfies
                    // MatchesDevice for this device and the captured group.
                    if (!GetDataContext().CircuitTemplateDevices.Local.Any(partContext.MatchesDevice))
                    {
                        var circuitTemplateDevice = new CircuitTemplateDevice
                        {
                            DeviceId = partContext.deviceTable.DeviceId,
                            CircuitTemplateDeviceId = Guid.NewGuid(),
                            CircuitTemplateGroupId = partContext.templateGroupCapture.circuitTemplateGroup.CircuitTemplateGroupId
                        };
                        circuitTemplateDevices.Add(circuitTemplateDevice);
                    }
                }

                if (circuitTemplateDevices.Any())
                {
                    // The rows are only staged here. New rows join the current grid selection, and
                    // the grid scrolls to the first one.
                    GetDataContext().CircuitTemplateDevices.AddRange(circuitTemplateDevices);
                    foreach (var addedDevice in circuitTemplateDevices)
                    {
                        CircuitDeviceGrid.SelectedItems.Add(addedDevice);
                    }

                    CircuitDeviceGrid.ScrollIntoView(circuitTemplateDevices.First());
                }
            }

            circuitTemplateDeviceViewSource.View.Refresh();
        }

        // The filter is switched off again whether the picker was confirmed or cancelled.
        SetFilterEnabled(false);
    }

    /// <summary>
    /// Deletes the selected circuit template devices after confirmation, then saves. It uses the
    /// same prompt strings as RemoveSelectedDeviceTemplateDevices.
    /// </summary>
    private void DeleteSelectedCircuitDevices(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null) return;
        var list = new List<CircuitTemplateDevice>();
        foreach (var obj in CircuitDeviceGrid.SelectedItems)
        {
            var circuitTemplateDevice = obj as CircuitTemplateDevice;
            if (circuitTemplateDevice != null)
            {
                list.Add(circuitTemplateDevice);
            }
        }

        if (!list.Any() || MessageBox.Show(ResourceLookup.GetString(-2065906788), ResourceLookup.GetString(-2065906909), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
        {
            return;
        }

        GetDataContext().CircuitTemplateDevices.RemoveRange(list);
        TrySaveChanges();
    }

    /// <summary>
    /// Stages a new circuit template in the group that is current in the groups view, with label
    /// and name from resources. Circuit report generation and EOL display are on, and the other
    /// flags are off. With no current group, nothing happens.
    /// </summary>
    private void AddCircuit(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null) return;
        var cvs = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900361));
        var cvs2 = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900393));
        var currentItem = cvs2.View.CurrentItem as CircuitTemplateGroup;
        if (currentItem != null)
        {
            var circuitTemplate = new CircuitTemplate
            {
                CircuitTemplateId = Guid.NewGuid(),
                CircuitLabel = ResourceLookup.GetString(-2065906976),
                CircuitName = ResourceLookup.GetString(-2065906956),
                CircuitTemplateGroupId = currentItem.CircuitTemplateGroupId,
                GenerateCircuitReport = true,
                IncludeInDecibelLossReport = false,
                IncludeInDeviceScheduleReport = false,
                LockAddresses = false,
                ShowEol = true,
                TtapWirefill = false
            };
            GetDataContext().CircuitTemplates.Add(circuitTemplate);
            CircuitGrid.SelectedItem = circuitTemplate;
            CircuitGrid.ScrollIntoView(circuitTemplate);
        }
    }

    /// <summary>
    /// Duplicates the circuits selected in CircuitGrid through GetConfiguration().Duplicate, then
    /// selects and scrolls to the first copy and refreshes the circuits view.
    /// </summary>
    private void DuplicateSelectedCircuits(object sender, RoutedEventArgs e)
    {
        CommitAllEdits();
        if (GetDataContext() == null) return;
        var list = new List<CircuitTemplate>();
        foreach (var obj in CircuitGrid.SelectedItems)
        {
            var circuitTemplate = obj as CircuitTemplate;
            if (circuitTemplate != null)
            {
                list.Add(circuitTemplate);
            }
        }

        if (!list.Any()) return;
        var duplicates = GetConfiguration().Duplicate(list);
        var cvs = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900361));
        CircuitGrid.SelectedItem = duplicates.First();
        CircuitGrid.ScrollIntoView(duplicates.First());
        cvs.View.Refresh();
    }

    /// <summary>
    /// Deletes the selected circuit templates after confirmation, then saves.
    /// </summary>
    private void DeleteSelectedCircuits(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null) return;
        var list = new List<CircuitTemplate>();
        foreach (var obj in CircuitGrid.SelectedItems)
        {
            var circuitTemplate = obj as CircuitTemplate;
            if (circuitTemplate != null)
            {
                list.Add(circuitTemplate);
            }
        }

        if (!list.Any() || MessageBox.Show(ResourceLookup.GetString(-2065906818), ResourceLookup.GetString(-2065907016), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
        {
            return;
        }

        GetDataContext().CircuitTemplates.RemoveRange(list);
        TrySaveChanges();
    }

    /// <summary>
    /// Stages a quantity limit for the circuit template that is current in the circuits view. The
    /// limit starts at 0 and the threshold at 1. With no current circuit, nothing happens.
    /// </summary>
    private void AddCircuitLimit(object sender, RoutedEventArgs e)
    {
        var num = 1;
        if (GetDataContext() == null) return;
        var cvs = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900361));
        var currentItem = cvs.View.CurrentItem as CircuitTemplate;
        if (currentItem != null)
        {
            var circuitLimitTemplate = new CircuitLimitTemplate
            {
                CircuitTemplateId = currentItem.CircuitTemplateId,
                LimitTemplateId = Guid.NewGuid(),
                QuantityLimit = decimal.Zero,
                QuantityThreshhold = num
            };
            GetDataContext().CircuitLimitTemplates.Add(circuitLimitTemplate);
            CircuitLimitGrid.SelectedItem = circuitLimitTemplate;
            CircuitLimitGrid.ScrollIntoView(circuitLimitTemplate);
        }
    }

    /// <summary>
    /// Deletes the selected circuit limits after confirmation, then saves.
    /// </summary>
    private void DeleteSelectedCircuitLimits(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null) return;
        var list = new List<CircuitLimitTemplate>();
        foreach (var obj in CircuitLimitGrid.SelectedItems)
        {
            var circuitLimitTemplate = obj as CircuitLimitTemplate;
            if (circuitLimitTemplate != null)
            {
                list.Add(circuitLimitTemplate);
            }
        }

        if (!list.Any() || MessageBox.Show(ResourceLookup.GetString(-2065907006), ResourceLookup.GetString(-2065907199), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
        {
            return;
        }

        GetDataContext().CircuitLimitTemplates.RemoveRange(list);
        TrySaveChanges();
    }

    /// <summary>
    /// EnableEditing shows the search panel and DisableEditing hides it. Neither handler changes
    /// any data.
    /// </summary>
    private void EnableEditing(object sender, RoutedEventArgs e)
    {
        SetSearchPanelVisible(true);
    }

    private void DisableEditing(object sender, RoutedEventArgs e)
    {
        SetSearchPanelVisible(false);
    }
}
