/*
 * Handles the main window's toolbar clicks and the filter callbacks of its CollectionViewSources.
 * Most handlers first check that a data context exists, then ask the user for a file, a
 * confirmation or a selection, change the entity sets or their SystemCompatibilityId bitmasks, and
 * end with TrySaveChanges. Systems are single-bit IDs, and a device's SystemCompatibilityId ORs
 * together the bits of its assigned systems. The filter handlers build master-detail views: each
 * one looks up a master view by resource key and accepts only the items that match that view's
 * CurrentItem. This is why the click handlers refresh the dependent views after edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.Win32;
using jalnenex;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using jalnenex.master;
using Telerik.Windows.Data;
using jalnenex.master.Classes;
using jalnenex.master.Enums;
using Telerik.Windows.Controls;

namespace App;

public sealed partial class MainWindow : Window
  {
    private void ExportDevicesClick(object sender, RoutedEventArgs e) {
        if (this.GetDataContext() == null) {
            return;
        }
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        // The default extension, filter and suggested name come from resource lookups; the filter
        // key is the same one used by every open and save dialog in this class.
        saveFileDialog.DefaultExt = ResourceLookup.bd(-2065907094);
        saveFileDialog.Filter = ResourceLookup.bd(-2065907074);
        saveFileDialog.FileName = ResourceLookup.bd(-2065907114);
        // ShowDialog returns a nullable bool, so a closed or cancelled dialog (null or false)
        // exits without exporting.
        if (saveFileDialog.ShowDialog().GetValueOrDefault()) {
            try {
                // Pending edits are saved first because the export reads through a fresh SQL
                // connection string rather than through the in-memory context, so unsaved rows
                // would be missing from the file.
                this.TrySaveChanges();
                PreviousServer currentServer = ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;
                ExcelHelper.ExportProjectDevices(ServerDataHelper.CreateServerDbSqlClientConnectionString(true, currentServer), saveFileDialog.FileName);
            } catch (Exception ex) {
                // The message shows the full exception, including type and stack, and the early
                // return means the file is not opened after a failed export.
                MessageBox.Show(ResourceLookup.bd(-2065904209) + ex, ResourceLookup.bd(-2065904245), MessageBoxButton.OK);
                return;
            }
            try {
                // Opening the file is in its own try block, so a missing file association is
                // reported separately and is not taken as a failed export.
                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }
    }

    private void ImportDevicesClick(object sender, RoutedEventArgs e) {
        if (this.GetDataContext() == null) {
            return;
        }
        OpenFileDialog openFileDialog = new OpenFileDialog();
        // ValidateNames is turned off, so the dialog does not check the typed file name before
        // returning it.
        openFileDialog.ValidateNames = false;
        openFileDialog.Filter = ResourceLookup.bd(-2065907074);
        openFileDialog.Title = ResourceLookup.bd(-2065904155);
        if (openFileDialog.ShowDialog().GetValueOrDefault()) {
            try {
                // The context field is passed by ref, so the importer can work on it directly; the
                // returned row count is used only for the summary message.
                int importedRows = ExcelHelper.ImportProjectDevices(openFileDialog.FileName, ref this.dataContext);
                // Rows added by the import are saved before the summary is shown. A save failure
                // is shown by the catch below in place of the count.
                this.TrySaveChanges();
                MessageBox.Show(importedRows.ToString() + ResourceLookup.bd(-2065904136), ResourceLookup.bd(-2065904342));
            } catch (Exception ex) {
                MessageBox.Show(ex.ToString(), ResourceLookup.bd(-2065904342));
            }
        }
    }

    private void CloseClick(object sender, RoutedEventArgs e) {
        
        // Any result other than Cancel, such as Yes or No, goes on to report a disconnect.
        MessageBoxResult mbResult = this.ConfirmClose();
        if (mbResult != MessageBoxResult.Cancel)
        {
            RaiseConnectionChanged(false);
        }
    }


    private void ReloadClick(object sender, RoutedEventArgs e) {
        // Rereads the current server connection, so rows are loaded again from the database.
        this.LoadServerConnection();
    }

    private void SaveClick(object sender, RoutedEventArgs e) {
        this.TrySaveChanges();
    }

    private void AddAssemblyPartsClick(object sender, RoutedEventArgs e) {
      // Grid edits are committed first, so the selection window and the new rows see the current
      // values.
      this.CommitAllEdits();
      // The part picker is filled from the devices already loaded in the context, and no database
      // query is made.
      RadWindow partSelectionWindow = RadWindowHelper.CreatePartSelectionWindow(this.GetDataContext().DeviceTables.Local.ToObservableCollection(), true);
      partSelectionWindow.ShowDialog();
      if (!partSelectionWindow.DialogResult.GetValueOrDefault())
        return;
      PartSelectionControl content = partSelectionWindow.Content as PartSelectionControl;
      if (content == null)
        return;
      // Two master-detail views are used: the first supplies the assembly device that receives the
      // parts, and the second lists that assembly's part rows through FilterAssemblyParts.
      CollectionViewSource partDeviceTablesViewSource = (CollectionViewSource) this.FindResource(ResourceLookup.bd(-2065900326));
      CollectionViewSource assemblyPartsTablesViewSource = (CollectionViewSource) this.FindResource(ResourceLookup.bd(-2065900493));
      DeviceTable currentItem = partDeviceTablesViewSource.View.CurrentItem as DeviceTable;
      if (currentItem == null)
        return;
      List<AssemblyPartsTable> assemblyPartsTableList = new List<AssemblyPartsTable>();
      // Each selected device gets SelectedQty separate link rows, each with its own Guid. For
      // example, two devices with quantity 3 give six rows; a quantity of 0 or less gives none.
      foreach (DeviceTable selectedDeviceTable in content.SelectedDeviceTables)
      {
        for (int index = 0; index < content.SelectedQty; ++index)
        {
          AssemblyPartsTable assemblyPartsTable = new AssemblyPartsTable();
          assemblyPartsTable.AssemblyPartsTableId = Guid.NewGuid();
          // The current assembly device is the parent, and the picked device is stored as the
          // sub-part.
          assemblyPartsTable.AssemblyDeviceId = currentItem.DeviceId;
          assemblyPartsTable.SubPartDeviceId = selectedDeviceTable.DeviceId;
          assemblyPartsTableList.Add(assemblyPartsTable);
        }
      }
      if (assemblyPartsTableList.Any<AssemblyPartsTable>())
      {
        // The rows are only added to the context here and no save is made. Selecting and scrolling
        // to them shows the user what was added.
        this.GetDataContext().AssemblyPartsTables.AddRange(assemblyPartsTableList);
        foreach (AssemblyPartsTable assemblyPartsTable in assemblyPartsTableList)
          this.DeviceGrid.SelectedItems.Add(assemblyPartsTable);
        this.DeviceGrid.ScrollIntoView(assemblyPartsTableList.First<AssemblyPartsTable>());
      }
      // Both views are refreshed so their filter callbacks run again and show the new rows.
      partDeviceTablesViewSource.View.Refresh();
      assemblyPartsTablesViewSource.View.Refresh();
    }

    private void RemoveAssemblyPartsClick(object sender, RoutedEventArgs e) {
        if (this.GetDataContext() == null) {
            return;
        }
        List<AssemblyPartsTable> selectedAssemblyPartTables = new List<AssemblyPartsTable>();
        // Only AssemblyPartsTable rows in the grid's selection are collected, and any other
        // selected objects are ignored.
        foreach (object selectedItem in this.GridView20.SelectedItems)
        {
            AssemblyPartsTable assemblyPartsTable = selectedItem as AssemblyPartsTable;
            if (assemblyPartsTable != null)
            {
                selectedAssemblyPartTables.Add(assemblyPartsTable);
            }
        }
        // Nothing happens when no rows are selected or when the user does not answer Yes.
        if (!selectedAssemblyPartTables.Any<AssemblyPartsTable>() || MessageBox.Show(ResourceLookup.bd(-2065904382), ResourceLookup.bd(-2065904319), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The removal is saved at once, unlike the add handler.
        this.GetDataContext().AssemblyPartsTables.RemoveRange(selectedAssemblyPartTables);
        this.TrySaveChanges();
    }

    private void ExportAndOpenFirstReportClick(object sender, RoutedEventArgs e) {
        if (this.GetDataContext() == null) {
            return;
        }
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        saveFileDialog.DefaultExt = ResourceLookup.bd(-2065907094);
        saveFileDialog.Filter = ResourceLookup.bd(-2065907074);
        saveFileDialog.FileName = ResourceLookup.bd(-2065904470);
        if (saveFileDialog.ShowDialog().GetValueOrDefault()) {
            try {
                // Opens the chosen path with its shell-associated program; any failure is shown as
                // the exception message only.
                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }
    }

    private void ExportAndOpenSecondReportClick(object sender, RoutedEventArgs e) {
        if (this.GetDataContext() == null) {
            return;
        }
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        saveFileDialog.DefaultExt = ResourceLookup.bd(-2065907094);
        saveFileDialog.Filter = ResourceLookup.bd(-2065907074);
        saveFileDialog.FileName = ResourceLookup.bd(-2065904496);
        if (saveFileDialog.ShowDialog().GetValueOrDefault()) {
            try {
                // Same flow as the first report handler; only the suggested file name differs.
                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }
    }

    private void ExportAndOpenThirdReportClick(object sender, RoutedEventArgs e) {
        if (this.GetDataContext() == null) {
            return;
        }
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        saveFileDialog.DefaultExt = ResourceLookup.bd(-2065907094);
        saveFileDialog.Filter = ResourceLookup.bd(-2065907074);
        saveFileDialog.FileName = ResourceLookup.bd(-2065904391);
        if (saveFileDialog.ShowDialog().GetValueOrDefault()) {
            try {
                // Same flow as the first report handler; only the suggested file name differs.
                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }
    }

    private void ExportAndOpenFourthReportClick(object sender, RoutedEventArgs e) {
        if (this.GetDataContext() == null) {
            return;
        }
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        saveFileDialog.DefaultExt = ResourceLookup.bd(-2065907094);
        saveFileDialog.Filter = ResourceLookup.bd(-2065907074);
        saveFileDialog.FileName = ResourceLookup.bd(-2065904586);
        if (saveFileDialog.ShowDialog().GetValueOrDefault()) {
            try {
                // Same flow as the first report handler; only the suggested file name differs.
                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }
    }

    private void MergeServerDataClick(object sender, RoutedEventArgs e)
    {
        try
        {
            PreviousServer currentServer = ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;
            // The server names are compared ignoring case under the current culture, so the merge
            // is offered only when the current server is not the local one.
            if (!string.Equals(currentServer.ServerName, ConnectionWindowSettings.LocalServerName, StringComparison.CurrentCultureIgnoreCase))
            {
                // The confirmation defaults to No, so pressing Enter cancels. The server name is
                // placed between the two message parts.
                if (MessageBox.Show(ResourceLookup.bd(-2065904540) + currentServer.ServerName + ResourceLookup.bd(-2065904548),
                    ResourceLookup.bd(-2065903809), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // The current server's connection string is passed first and the local
                    // database's second, and both come from the same helper settings.
                    ServerDataHelper.BulkMergeAndCopyServer(ServerDataHelper.CreateServerDbSqlClientConnectionString(true, currentServer), ServerDataHelper.CreateLocalFirecadDbSqlClientConnectionString(true));
                }
            }
            else
            {
                MessageBox.Show(ResourceLookup.bd(-2065903850), ResourceLookup.bd(-2065903809), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception exception)
        {
            // Any failure, including one during the merge, ends up in this plain message box.
            MessageBox.Show(exception.Message);
        }
    }

    private void ValidateLocalServerClick(object sender, RoutedEventArgs e)
    {
        try
        {
            PreviousServer currentServer = ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;
            // Only a validation that returns without throwing leads to the connection-changed
            // notification with true.
            ServerDataHelper.ValidateLocalServerDatabase(true, currentServer, false);
            RaiseConnectionChanged(true);
        }
        catch (Exception exception)
        {
            MessageBox.Show(ResourceLookup.bd(-2065903978) + exception.Message, ResourceLookup.bd(-2065904119), MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }

    private void DuplicateTemplateClick(object sender, RoutedEventArgs e) {
        this.CommitAllEdits();
        if (this.GetDataContext() == null) {
            return;
        }
        // Only Template items in the selection are duplicated; the configuration returns the
        // copies it made.
        List<Template> templateList = this.GetConfiguration().Duplicate(this.GridView1.SelectedItems.OfType<Template>().ToList());

        // The save is skipped when no copies were made, for example when nothing was selected.
        if (templateList.Any<Template>()) {
            this.TrySaveChanges();
        }
    }

    private void AddSystemClick(object sender, RoutedEventArgs e) {
        if (this.GetDataContext() == null) {
            return;
        }
        // System IDs are powers of two so they can be combined as bit flags. The first system gets
        // 1, and each later one gets double the largest ID, so existing 1, 2 and 4 give a new ID
        // of 8.
        long systemId = 1L;
        // Rows whose SystemId is long.MaxValue are left out of the maximum, because doubling that
        // value would overflow.
        if (this.GetDataContext().SystemsTables.Local.Any<SystemsTable>(x => x.SystemId != long.MaxValue))
            systemId = this.GetDataContext().SystemsTables.Local.Where<SystemsTable>(x => x.SystemId != long.MaxValue).Max<SystemsTable>(x => x.SystemId) * 2L;
        SystemsTable systemsTable = new SystemsTable();
        systemsTable.SystemId = systemId;
        systemsTable.SystemName = ResourceLookup.bd(-2065904099);
        // The new system is only added to the context here and no save is made. It is then
        // selected and scrolled into view so it can be renamed.
        this.GetDataContext().SystemsTables.Add(systemsTable);
        this.GridView21.SelectedItem = systemsTable;
        this.GridView21.ScrollIntoView(systemsTable);
    }

    private void RemoveSystemClick(object sender, RoutedEventArgs e) {
        if (this.GetDataContext() == null) {
            return;
        }
        List<SystemsTable> systemsToRemove = new List<SystemsTable>();
        List<DeviceTable> deviceTableList = new List<DeviceTable>();
        foreach (object selectedItem in this.GridView21.SelectedItems)
        {
            SystemsTable systemsTable = selectedItem as SystemsTable;
            // Rows with SystemId long.MaxValue are never removed.
            if (systemsTable != null && systemsTable.SystemId != long.MaxValue)
            {
                systemsToRemove.Add(systemsTable);
                // Every device whose bitmask shares a bit with a system being removed is collected
                // once, before the user is asked.
                foreach (DeviceTable deviceTable in (IEnumerable<DeviceTable>)this.GetDataContext().DeviceTables)
                {
                    long? compatibilityId = deviceTable.SystemCompatibilityId;
                    long systemId = systemsTable.SystemId;
                    // A null SystemCompatibilityId counts as 0 and so never matches.
                    if ((compatibilityId.GetValueOrDefault() & systemId) != 0L && !deviceTableList.Contains(deviceTable))
                        deviceTableList.Add(deviceTable);
                }
            }
        }
        // The systems and the device bitmasks are changed only after a Yes answer; before that
        // nothing has been modified.
        if (systemsToRemove.Any<SystemsTable>() && MessageBox.Show(ResourceLookup.bd(-2065904022), ResourceLookup.bd(-2065905234), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            this.GetDataContext().SystemsTables.RemoveRange(systemsToRemove);
            foreach (SystemsTable systemsTable in systemsToRemove)
            {
                foreach (DeviceTable deviceTable in deviceTableList)
                {
                    long? compatibilityId1 = deviceTable.SystemCompatibilityId;
                    // The XOR only runs when the bit is set, so it clears the bit and never sets
                    // it. For example, 5 (1|4) with system 4 becomes 1.
                    if ((compatibilityId1.GetValueOrDefault() & systemsTable.SystemId) != 0L)
                    {
                        deviceTable.SystemCompatibilityId ^= systemsTable.SystemId;
                        // A mask that drops to 0 is stored as null, so "no systems" is always null
                        // and never 0. For example, 1 with system 1 gives 0, which is stored as
                        // null.
                        if (deviceTable.SystemCompatibilityId == 0)
                        {
                            deviceTable.SystemCompatibilityId = null;
                        }
                    }
                }
            }
            this.TrySaveChanges();
        }
    }

    private void ImportAndSaveClick(object sender, RoutedEventArgs e)
    {
        if (this.GetDataContext() == null)
            return;
        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.ValidateNames = false;
        openFileDialog.Filter = ResourceLookup.bd(-2065907074);
        openFileDialog.Title = ResourceLookup.bd(-2065904155);
        // A cancelled dialog exits; once a file is chosen, only the pending context changes are
        // saved.
        if (!openFileDialog.ShowDialog().GetValueOrDefault())
            return;
        try
        {
            this.TrySaveChanges();
        }
        catch (Exception ex)
        {
            // Save failures are shown with the full exception text.
            MessageBox.Show(ex.ToString(), ResourceLookup.bd(-2065905280));
        }
    }

    private void AssignSystemToDevicesClick(object sender, RoutedEventArgs e) {
        this.CommitAllEdits();
        if (this.GetDataContext() == null) {
            return;
        }
        // The picker is opened with false as its second argument, while the assembly-parts handler
        // passes true.
        RadWindow selectionWindow = RadWindowHelper.CreatePartSelectionWindow(this.GetDataContext().DeviceTables.Local.ToObservableCollection(), false);
        selectionWindow.ShowDialog();
        if (selectionWindow.DialogResult.GetValueOrDefault()) {
            PartSelectionControl selectionControl = selectionWindow.Content as PartSelectionControl;
            if (selectionControl != null) {
                CollectionViewSource systemsTablesViewSource = (CollectionViewSource) this.FindResource(ResourceLookup.bd(-2065900523));
                CollectionViewSource filteredDeviceTablesViewSource = (CollectionViewSource) this.FindResource(ResourceLookup.bd(-2065900435));
                // The system being assigned is the current item of the systems view; without one,
                // no device is changed.
                SystemsTable systemsTable = systemsTablesViewSource.View.CurrentItem as SystemsTable;
                if (systemsTable != null) {
                    List<DeviceTable> deviceTableList = new List<DeviceTable>();
                    foreach (DeviceTable selectedDeviceTable in selectionControl.SelectedDeviceTables) {
                        long? compatibilityId = selectedDeviceTable.SystemCompatibilityId;
                        // Devices that already have this system's bit are skipped, so they are not
                        // selected again below.
                        if (compatibilityId.HasValue) {
                            compatibilityId = selectedDeviceTable.SystemCompatibilityId;
                            long systemId = systemsTable.SystemId;
                            if ((compatibilityId.GetValueOrDefault() & systemId) != 0L)
                                continue;
                        }
                        // A null mask is taken as 0 before the OR. For example, null with system 4
                        // gives 4, and 3 with system 4 gives 7.
                        selectedDeviceTable.SystemCompatibilityId = selectedDeviceTable.SystemCompatibilityId.GetValueOrDefault() | systemsTable.SystemId;
                        deviceTableList.Add(selectedDeviceTable);
                    }
                    // Newly tagged devices are added to the grid selection and the first one is
                    // scrolled into view. The masks stay unsaved in the context.
                    if (deviceTableList.Any<DeviceTable>()) {
  
                        foreach (DeviceTable assignedDevice in deviceTableList)
                            this.GridView22.SelectedItems.Add(assignedDevice);
                        this.GridView22.ScrollIntoView(deviceTableList.First<DeviceTable>());
                    }
                }
                // The filtered device view is refreshed even when nothing changed, so its filter
                // shows the current masks.
                filteredDeviceTablesViewSource.View.Refresh();
            }
        }
    }

    private void UnassignSystemFromDevicesClick(object sender, RoutedEventArgs e) {
        if (this.GetDataContext() == null) {
            return;
        }
        List<DeviceTable> deviceTableList = new List<DeviceTable>();
        CollectionViewSource systemsTablesViewSource = (CollectionViewSource) this.FindResource(ResourceLookup.bd(-2065900523));
        CollectionViewSource filteredDeviceTablesViewSource = (CollectionViewSource) this.FindResource(ResourceLookup.bd(-2065900435));
        // The system to remove is the current item of the systems view, and the devices come from
        // the grid's selection.
        SystemsTable systemsTable = systemsTablesViewSource.View.CurrentItem as SystemsTable;
        if (systemsTable != null) {
            foreach (object selectedItem in this.GridView22.SelectedItems) {
                DeviceTable selectedDevice = selectedItem as DeviceTable;
                if (selectedDevice != null)
                    deviceTableList.Add(selectedDevice);
            }
            if (deviceTableList.Any<DeviceTable>() && MessageBox.Show(ResourceLookup.bd(-2065905179), ResourceLookup.bd(-2065905394), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                foreach (DeviceTable deviceTable in deviceTableList) {
                    long? compatibilityId1 = deviceTable.SystemCompatibilityId;
                    long systemId = systemsTable.SystemId;
                    // As in RemoveSystemClick, the XOR runs only when the bit is present, and a
                    // mask that becomes 0 is stored as null.
                    if ((compatibilityId1.GetValueOrDefault() & systemId) != 0L) {
                        deviceTable.SystemCompatibilityId ^= systemsTable.SystemId;
                        if (deviceTable.SystemCompatibilityId == 0) {
                            deviceTable.SystemCompatibilityId = null;
                        }
                    }
                }
                // The view is refreshed only after a confirmed change, and the changed masks are
                // not saved here.
                filteredDeviceTablesViewSource.View.Refresh();
            }
        }
    }

    private void SelectionChanged(object sender, SelectionChangeEventArgs e)
    {
    }

    private void FilterDeviceItems(object sender, FilterEventArgs e)
    {
    }

    /// <summary>
    /// Shows only DeviceTable rows whose PartTypeId has a value equal to the Assembly enum value; a
    /// null PartTypeId or a different item type is rejected.
    /// </summary>
    private void FilterPartDevices(object sender, FilterEventArgs e)
    {
        try
        {
            DeviceTable deviceTable = e.Item as DeviceTable;
            int num1;
            if (deviceTable == null)
            {
                num1 = 0;
            }
            else
            {
                int? partTypeId = deviceTable.PartTypeId;
                // The & combines the value check with HasValue, so a null PartTypeId, which
                // GetValueOrDefault reads as 0, can never match.
                num1 = partTypeId.GetValueOrDefault() == (int)PartTypeEnum.Assembly & partTypeId.HasValue ? 1 : 0;
            }
            if (num1 != 0)
            {
                e.Accepted = true;
                return;
            }
        }
        catch (Exception ex)
        {
        }
        // Reached for every non-match and after any exception, so an error rejects the item.
        e.Accepted = false;
    }

    /// <summary>
    /// Keeps only part rows whose AssemblyDeviceId equals the DeviceId of the assembly currently
    /// selected in the part-devices view.
    /// </summary>
    private void FilterAssemblyParts(object sender, FilterEventArgs e) {
        try {
            CollectionViewSource resource = (CollectionViewSource) this.FindResource(ResourceLookup.bd(-2065900326));
            // Before that view exists, or when it has no current DeviceTable, every item is
            // rejected.
            if (resource.View != null) {
                if (resource.View.CurrentItem is DeviceTable deviceTable && e.Item is AssemblyPartsTable assemblyPartsTable && deviceTable.DeviceId == assemblyPartsTable.AssemblyDeviceId) {
                    e.Accepted = true;
                    return;
                }
            }
        } catch (Exception ex) {
        }
        e.Accepted = false;
    }


    /// <summary>
    /// Keeps only limit rows of the circuit template currently selected in the circuit-template
    /// view; with no selection, nothing is shown.
    /// </summary>
    private void FilterCircuitLimitTemplates(object sender, FilterEventArgs e)
    {
        try
        {
            CollectionViewSource resource = (CollectionViewSource)this.FindResource(ResourceLookup.bd(-2065900361));
            if (resource.View != null)
            {
                if (resource.View.CurrentItem is CircuitTemplate currentItem && e.Item is CircuitLimitTemplate circuitLimitTemplate && currentItem.CircuitTemplateId == circuitLimitTemplate.CircuitTemplateId)
                {
                    e.Accepted = true;
                    return;
                }
            }
        }
        catch (Exception ex)
        {
        }
        e.Accepted = false;
    }

    /// <summary>
    /// Keeps only devices whose CircuitTemplateGroupId matches the group currently selected in the
    /// group view.
    /// </summary>
    private void FilterCircuitTemplateDevices(object sender, FilterEventArgs e)
    {
        try
        {
            CollectionViewSource resource = (CollectionViewSource)this.FindResource(ResourceLookup.bd(-2065900393));
            if (resource.View != null)
            {
                if (resource.View.CurrentItem is CircuitTemplateGroup currentItem && e.Item is CircuitTemplateDevice circuitTemplateDevice && currentItem.CircuitTemplateGroupId == circuitTemplateDevice.CircuitTemplateGroupId)
                {
                    e.Accepted = true;
                    return;
                }
            }
        }
        catch (Exception ex)
        {
        }
        e.Accepted = false;
    }

    /// <summary>
    /// Uses the same group view as FilterCircuitTemplateDevices, so changing the group selection
    /// affects both lists once they are refreshed.
    /// </summary>
    private void FilterCircuitTemplates(object sender, FilterEventArgs e)
    {
        try
        {
            CollectionViewSource resource = (CollectionViewSource)this.FindResource(ResourceLookup.bd(-2065900393));
            if (resource.View != null)
            {
                if (resource.View.CurrentItem is CircuitTemplateGroup currentItem && e.Item is CircuitTemplate circuitTemplate && currentItem.CircuitTemplateGroupId == circuitTemplate.CircuitTemplateGroupId)
                {
                    e.Accepted = true;
                    return;
                }
            }
        }
        catch (Exception ex)
        {
        }
        e.Accepted = false;
    }

    /// <summary>
    /// Keeps only devices of the device-type template group that is currently selected; other
    /// items, or no selection, are rejected.
    /// </summary>
    private void FilterDeviceTypeTemplateDevices(object sender, FilterEventArgs e)
    {
        try
        {
            CollectionViewSource resource = (CollectionViewSource)this.FindResource(ResourceLookup.bd(-2065900190));
            if (resource.View != null)
            {
                if (resource.View.CurrentItem is DeviceTypeTemplateGroup currentItem && e.Item is DeviceTypeTemplateDevice typeTemplateDevice && typeTemplateDevice.DeviceTypeTemplateGroupId == currentItem.DeviceTypeTemplateGroupId)
                {
                    e.Accepted = true;
                    return;
                }
            }
        }
        catch (Exception ex)
        {
        }
        e.Accepted = false;
    }

    private void FilterDeviceTypeTemplates(object sender, FilterEventArgs e)
    {
        try
        {
            CollectionViewSource resource = (CollectionViewSource)this.FindResource(ResourceLookup.bd(-2065900190));
            if (resource.View != null)
            {
                if (resource.View.CurrentItem is DeviceTypeTemplateGroup currentItem && e.Item is DeviceTypeTemplate deviceTypeTemplate)
                {
                    // The template's group ID is nullable, so templates with no group never match
                    // any selected group.
                    Guid? typeTemplateGroupId = deviceTypeTemplate.DeviceTypeTemplateGroupId;
                    Guid deviceTypeTemplateGroupId = currentItem.DeviceTypeTemplateGroupId;
                    int num = typeTemplateGroupId.HasValue ? (typeTemplateGroupId.GetValueOrDefault() == deviceTypeTemplateGroupId ? 1 : 0) : 0;
                    if (num != 0)
                    {
                        e.Accepted = true;
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
        }
        e.Accepted = false;
    }

    /// <summary>
    /// Keeps template devices whose TemplateId equals the current template's ID, looked up through
    /// null-conditional steps so a missing resource or view gives null.
    /// </summary>
    private void FilterTemplateDevices(object sender, FilterEventArgs e) {
        try {
            TemplateDevice templateDevice = e.Item as TemplateDevice;
            Guid? currentTemplateId = (((this.FindResource(ResourceLookup.bd(-2065902852)) as CollectionViewSource)?.View?.CurrentItem as Template)?.TemplateId);
            Guid? deviceTemplateId = (templateDevice == null ? new Guid?() : new Guid?(templateDevice.TemplateId));
            // Accepts when both IDs are null or both are equal. So when no template is selected,
            // an item that is not a TemplateDevice is accepted, while every real TemplateDevice is
            // rejected.
            if (currentTemplateId.HasValue == deviceTemplateId.HasValue && (!currentTemplateId.HasValue || currentTemplateId.GetValueOrDefault() == deviceTemplateId.GetValueOrDefault())) {
                e.Accepted = true;
            } else {
                e.Accepted = false;
            }
        } catch (Exception ex) {
            // Unlike the other filters, the exception path sets the rejection itself instead of
            // falling through.
            e.Accepted = false;
        }
    }
}
