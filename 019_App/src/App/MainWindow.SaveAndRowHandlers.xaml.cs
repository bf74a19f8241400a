/*
 * Runs the main window's save pipeline, its grid upkeep, its server connection and theme handling,
 * and the add, copy and delete commands for conduits, templates, template devices, devices and
 * cables, all against the Entity Framework context returned by GetDataContext. The usual path is
 * CommitAllEdits, which pushes any cell still being edited into the tracked entities, then
 * TrySaveChanges, which stamps audit fields on DeviceTable entries, calls SaveChanges and rebinds
 * every grid. Connection state is shared through the static connectionChangedHandlers delegate,
 * which is changed lock-free with Interlocked.CompareExchange and raised with true or false after
 * connecting, disconnecting or exiting. Add handlers create entities with fresh Guid keys, then
 * select and scroll to them. Delete handlers ask for confirmation before removing anything.
 */
using jalnenex.master;
using jalnenex.master.Classes;
using jalnenex.master.Controls;
using jalnenex.master.Enums;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace App
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// refresh the rad grids
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefreshTemplatesView(object sender, EventArgs e)
        {
            (FindResource(ResourceLookup.bd(-2065900435)) as CollectionViewSource).View.Refresh();
        }
        /// <summary>
        /// Refreshes this view so its sort and filter run again. Unlike the refresh handlers below,
        /// it does not commit grid edits first, so a value still in an open cell is not yet part of
        /// the data being re-sorted.
        /// </summary>
        private void RefreshDeviceTypesView(object sender, EventArgs e)
        {
            (FindResource(ResourceLookup.bd(-2065900493)) as CollectionViewSource).View.Refresh();
        }
        /// <summary>
        /// Commits the edits in every grid before refreshing both views, so a value still being
        /// typed in a cell is in its entity when the views re-evaluate their sort and filter.
        /// </summary>
        private void RefreshAllViews(object sender, EventArgs e)
        {
            CommitAllEdits();
            (FindResource(ResourceLookup.bd(-2065900066)) as CollectionViewSource).View.Refresh();
            (FindResource(ResourceLookup.bd(-2065900227)) as CollectionViewSource).View.Refresh();
        }
        /// <summary>
        /// Same pattern as above: commit first, then refresh, so the refreshed view reflects the
        /// latest cell edits.
        /// </summary>
        private void RefreshConduitsView(object sender, EventArgs e)
        {
            CommitAllEdits();
            (FindResource(ResourceLookup.bd(-2065900214)) as CollectionViewSource).View.Refresh();
        }
        /// <summary>
        /// Both views are looked up before either is refreshed. The first view is refreshed before
        /// the second, the same order as the lookups.
        /// </summary>
        private void RefreshTwoViews(object sender, EventArgs e)
        {
            CommitAllEdits();
            CollectionViewSource circuitTemplatesViewSource = FindResource(ResourceLookup.bd(-2065900361)) as CollectionViewSource;
            CollectionViewSource circuitTemplateDevicesViewSource = FindResource(ResourceLookup.bd(-2065900304)) as CollectionViewSource;
            circuitTemplatesViewSource.View.Refresh();
            circuitTemplateDevicesViewSource.View.Refresh();
        }
        /// <summary>
        /// Returns false only when committing, stamping, saving or rebinding throws. It returns
        /// true when there is no context, when the window is read-only (after a warning), when
        /// nothing changed, and after a successful save, so true does not by itself mean data was
        /// written.
        /// </summary>
        private Boolean TrySaveChanges()
        {
            // With no open context there is nothing to persist, and this case is reported as
            // success.
            if (GetDataContext() == null)
            {
                return true;
            }
            try
            {
                // Edits must be committed before HasChanges is checked. Otherwise a change still
                // sitting in an editing cell is not yet tracked and could be skipped by this save.
                CommitAllEdits();
                // In read-only mode nothing is written. The pending changes stay in the context
                // and the user gets a warning.
                if (!IsReadOnly)
                {
                    if (GetDataContext().ChangeTracker.HasChanges())
                    {
                        // Only DeviceTable entries get audit stamps. Each stamp is the Windows
                        // domain name, a separator and the user name, plus the local time.
                        // Modified entries get the edit fields and Added entries get the creation
                        // fields; Unchanged and Deleted entries are left alone. For example, a new
                        // device from AddDevice is in the Added state here, so only CreatedByUser
                        // and CreatedDateTime are set.
                        foreach (var item in GetDataContext().ChangeTracker.Entries<DeviceTable>())
                        {
                            if (item.State == EntityState.Modified)
                            {
                                item.Entity.EditiedByUser = Environment.UserDomainName + ResourceLookup.bd(-2065899869) + Environment.UserName;
                                item.Entity.LastEditDateTime = DateTime.Now;
                            }
                            if (item.State == EntityState.Added)
                            {
                                item.Entity.CreatedByUser = Environment.UserDomainName + ResourceLookup.bd(-2065899869) + Environment.UserName;
                                item.Entity.CreatedDateTime = DateTime.Now;
                            }
                        }
                        // The grids are rebound only after SaveChanges succeeds, so they re-read
                        // the saved state. If SaveChanges throws, the catch below runs and the
                        // grids keep their current binding.
                        GetDataContext().SaveChanges();
                        RebindAllGrids();
                    }
                }
                else
                {
                    MessageBox.Show(ResourceLookup.bd(-2065899861), ResourceLookup.bd(-2065902842), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The exception message and a fixed suffix are shown to the user. The false result
                // is the only way a caller can tell that the save did not happen.
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine(ex.Message + ResourceLookup.bd(-2065899782));
                MessageBox.Show(ResourceLookup.bd(-2065899837) + stringBuilder.ToString(), ResourceLookup.bd(-2065902842), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
        }
        /// <summary>
        /// Calls CommitEdit on each of the 21 grids in a fixed order. If any call throws, the grids
        /// after it are not committed and the exception is dropped, so callers never see a failure
        /// from here. A new grid has to be added here, in RebindAllGrids and in
        /// SetSearchPanelVisible.
        /// </summary>
        private void CommitAllEdits()
        {
            try
            {
                GridView1.CommitEdit();
                GridView2.CommitEdit();
                DeviceTablesGrid.CommitEdit();
                CableGrid.CommitEdit();
                ConduitsGrid.CommitEdit();
                CategoryGrid.CommitEdit();
                GridView10.CommitEdit();
                GridView7.CommitEdit();
                GridView8.CommitEdit();
                BlockDefinitionGrid.CommitEdit();
                DeviceTemplateGrid.CommitEdit();
                GridView12.CommitEdit();
                DeviceGrid.CommitEdit();
                CircuitLimitGrid.CommitEdit();
                CircuitGrid.CommitEdit();
                CircuitDeviceGrid.CommitEdit();
                CircuitGroupGrid.CommitEdit();
                GridView19.CommitEdit();
                GridView20.CommitEdit();
                GridView21.CommitEdit();
                GridView22.CommitEdit();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Rebinds the same 21 grids in the same order, so they re-read their sources after a save.
        /// As in CommitAllEdits, an exception stops the remaining rebinds and is dropped.
        /// </summary>
        private void RebindAllGrids()
        {
            try
            {
                GridView1.Rebind();
                GridView2.Rebind();
                DeviceTablesGrid.Rebind();
                CableGrid.Rebind();
                ConduitsGrid.Rebind();
                CategoryGrid.Rebind();
                GridView10.Rebind();
                GridView7.Rebind();
                GridView8.Rebind();
                BlockDefinitionGrid.Rebind();
                DeviceTemplateGrid.Rebind();
                GridView12.Rebind();
                DeviceGrid.Rebind();
                CircuitLimitGrid.Rebind();
                CircuitGrid.Rebind();
                CircuitDeviceGrid.Rebind();
                CircuitGroupGrid.Rebind();
                GridView19.Rebind();
                GridView20.Rebind();
                GridView21.Rebind();
                GridView22.Rebind();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Shows or hides the search panel on every grid in the shared list. There is no try/catch
        /// here, so an exception reaches the caller.
        /// </summary>
        private void SetSearchPanelVisible(bool visible)
        {
            GridView1.ShowSearchPanel = visible;
            GridView2.ShowSearchPanel = visible;
            DeviceTablesGrid.ShowSearchPanel = visible;
            CableGrid.ShowSearchPanel = visible;
            ConduitsGrid.ShowSearchPanel = visible;
            CategoryGrid.ShowSearchPanel = visible;
            GridView10.ShowSearchPanel = visible;
            GridView7.ShowSearchPanel = visible;
            GridView8.ShowSearchPanel = visible;
            BlockDefinitionGrid.ShowSearchPanel = visible;
            DeviceTemplateGrid.ShowSearchPanel = visible;
            GridView12.ShowSearchPanel = visible;
            DeviceGrid.ShowSearchPanel = visible;
            CircuitLimitGrid.ShowSearchPanel = visible;
            CircuitGrid.ShowSearchPanel = visible;
            CircuitDeviceGrid.ShowSearchPanel = visible;
            CircuitGroupGrid.ShowSearchPanel = visible;
            GridView19.ShowSearchPanel = visible;
            GridView20.ShowSearchPanel = visible;
            GridView21.ShowSearchPanel = visible;
            GridView22.ShowSearchPanel = visible;
        }
        /// <summary>
        /// Nothing happens if ConfirmClose returns Cancel. If the process has arguments beyond the
        /// executable path (element 0 of GetCommandLineArgs), elements 1 and 2 are taken as server
        /// and database names, trimmed, and validated with Windows authentication, with no dialog
        /// shown. Otherwise the modal connection dialog is shown.
        /// </summary>
        private void LoadServerConnection()
        {
            try
            {
                if (ConfirmClose() != MessageBoxResult.Cancel)
                {
                    string[] commandLineArgs = Environment.GetCommandLineArgs();
                    if (commandLineArgs.Count() > 1)
                    {
                        PreviousServer prevServer = new PreviousServer
                        {
                            ServerName = commandLineArgs[1].Trim(ResourceLookup.bd(-2065899925).ToCharArray()),
                            DatabaseName = commandLineArgs[2].Trim(ResourceLookup.bd(-2065899925).ToCharArray()),
                            AuthConnectionType = ConnectionTypeEnum.WindowsAuth
                        };
                        ServerDataHelper.ConnectionWindowSettingsInstance.ValidateTempServer(prevServer);
                        ServerDataHelper.ConnectionWindowSettingsInstance.LastServerName = prevServer.ServerName;
                    }
                    else
                    {
                        Window window = new SQLConnectionControl();
                        window.ShowDialog();
                    }
                    // The event's argument depends only on whether a current server is set after
                    // validation or the dialog, not on how the dialog was closed.
                    if (ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer == null)
                    {
                        RaiseConnectionChanged(dataConnectionSetup: false);
                    }
                    else
                    {
                        RaiseConnectionChanged(dataConnectionSetup: true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the steps above is shown to the user. In that case the connection
                // event is not raised.
                MessageBox.Show(ResourceLookup.bd(-2065899917) + ex.Message, ResourceLookup.bd(-2065901142), MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
            }
        }
        /// <summary>
        /// Lock-free subscription. The method reads the field, builds the combined delegate, and
        /// CompareExchange installs it only if the field still holds what was read. If another
        /// thread changed it in between, the loop retries with the new value. Example: two threads
        /// both read null; the first installs its handler, the second's exchange returns that
        /// handler instead of null, so it loops and combines with it.
        /// </summary>
        internal static void AddConnectionChangedHandler(ConnectionChangedHandler handler)
        {
            ConnectionChangedHandler current = connectionChangedHandlers;
            ConnectionChangedHandler previous;
            do
            {
                previous = current;
                ConnectionChangedHandler combined = (ConnectionChangedHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref connectionChangedHandlers, combined, previous);
            }
            while (current != previous);
        }
        /// <summary>
        /// Lock-free removal with the same retry loop as AddConnectionChangedHandler.
        /// Delegate.Remove returns the list unchanged when the handler is not in it, and returns
        /// null when the last handler is removed.
        /// </summary>
        internal static void RemoveConnectionChangedHandler(ConnectionChangedHandler handler)
        {
            ConnectionChangedHandler current = connectionChangedHandlers;
            ConnectionChangedHandler previous;
            do
            {
                previous = current;
                ConnectionChangedHandler remaining = (ConnectionChangedHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref connectionChangedHandlers, remaining, previous);
            }
            while (current != previous);
        }
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        /// <summary>
        /// The field is copied to a local first, so a removal on another thread between the null
        /// check and the call cannot make it null. Handlers run synchronously on the calling
        /// thread, in the order they were combined.
        /// </summary>
        private static void RaiseConnectionChanged(Boolean dataConnectionSetup)
        {
            ConnectionChangedHandler handler = connectionChangedHandlers;
            handler?.Invoke(dataConnectionSetup);
        }
        /// <summary>
        /// Binds the theme list, subscribes to CurrentChanged, then moves the current item to the
        /// entry whose ThemeValue matches the active theme, ignoring case. Because the subscription
        /// comes first, the initial move fires the handler and re-applies the same theme. If no
        /// entry matches, FirstOrDefault returns null, the current item becomes null and the
        /// handler returns early.
        /// </summary>
        private void OnThemesLoaded(object sender, RoutedEventArgs e)
        {
            CollectionViewSource collectionViewSource = FindResource(ResourceLookup.bd(-2065901182)) as CollectionViewSource;
            collectionViewSource.Source = Themes.ThemesList;
            collectionViewSource.View.CurrentChanged += delegate
            {
                if (collectionViewSource.View.CurrentItem == null)
                {
                    return;
                }
                // An item that is not a Themes instance is treated as an error and throws, instead
                // of being silently skipped.
                Themes selectedTheme = (collectionViewSource.View.CurrentItem as Themes) ?? throw new Exception(ResourceLookup.bd(-2065899937));
                ThemeManager.Theme = selectedTheme.ThemeValue;
            };
            collectionViewSource.View.MoveCurrentTo(Themes.ThemesList.FirstOrDefault((Themes x) => x.ThemeValue.Equals(ThemeManager.Theme, StringComparison.CurrentCultureIgnoreCase)));
        }
        private void OnEmptyRoutedEvent(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Cancels clipboard operations on cells of combo box columns. Cells in any other column
        /// type are left to the grid's default handling.
        /// </summary>
        private void OnClipboardCellCancel(object sender, GridViewCellClipboardEventArgs e)
        {
            if (e.Cell.Column is GridViewComboBoxColumn)
            {
                e.Cancel = true;
            }
        }
        private void OnGridKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }
        /// <summary>
        /// The new conduit starts with default text values and a zero inner diameter. It is only
        /// added to the context here and is written when TrySaveChanges runs later.
        /// </summary>
        private void AddConduit(object sender, RoutedEventArgs e)
        {
            if (GetDataContext() == null)
            {
                return;
            }
            ConduitTable newConduit = new ConduitTable
            {
                Name = ResourceLookup.bd(-2065899568),
                Description = ResourceLookup.bd(-2065899625),
                InnerDiameterIn = 0m,
                Size = ResourceLookup.bd(-2065901073),
                ConduitId = Guid.NewGuid()
            };
            ConduitTable conduit = newConduit;
            GetDataContext().ConduitTables.Add(conduit);
            ConduitsGrid.SelectedItem = conduit;
            ConduitsGrid.ScrollIntoView(conduit);
        }
        /// <summary>
        /// Each selected conduit gets a clone with a new Guid and a suffix appended to its name;
        /// the other fields are copied. The clones are not selected afterwards, and AddRange is
        /// skipped when nothing was selected.
        /// </summary>
        private void CopyConduits(object sender, RoutedEventArgs e)
        {
            if (GetDataContext() == null)
            {
                return;
            }
            List<ConduitTable> list = new List<ConduitTable>();
            foreach (object selectedItem in ConduitsGrid.SelectedItems)
            {
                ConduitTable conduit = selectedItem as ConduitTable;
                list.Add(new ConduitTable
                {
                    ConduitId = Guid.NewGuid(),
                    Name = conduit.Name + ResourceLookup.bd(-2065901863),
                    Description = conduit.Description,
                    InnerDiameterIn = conduit.InnerDiameterIn,
                    Size = conduit.Size
                });
            }
            if (list.Any())
            {
                GetDataContext().ConduitTables.AddRange(list);
            }
        }
        /// <summary>
        /// Removal needs a non-empty selection and a Yes answer, and it is saved at once. The
        /// informational message in the else branch appears both when nothing is selected and when
        /// the user answers No.
        /// </summary>
        private void DeleteConduits(object sender, RoutedEventArgs e)
        {
            if (GetDataContext() == null)
            {
                return;
            }
            List<ConduitTable> list = new List<ConduitTable>();
            foreach (object selectedItem in ConduitsGrid.SelectedItems)
            {
                ConduitTable conduit = selectedItem as ConduitTable;
                list.Add(conduit);
            }
            if (list.Any() && MessageBox.Show(ResourceLookup.bd(-2065901070), ResourceLookup.bd(-2065901257), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                GetDataContext().ConduitTables.RemoveRange(list);
                TrySaveChanges();
            }
            else
            {
                MessageBox.Show(ResourceLookup.bd(-2065901290), ResourceLookup.bd(-2065901257), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        /// <summary>
        /// The selection dialog is built over the context's local DeviceTables. After OK, links are
        /// created from each chosen device to the current template. Devices already linked to that
        /// template in the local set are skipped, including links that are added but not yet saved.
        /// </summary>
        private void AddTemplateDevices(object sender, RoutedEventArgs e)
        {
            CommitAllEdits();
            if (GetDataContext() == null)
            {
                return;
            }
            List<TemplateDevice> list = null;
            RadWindow selectionWindow = RadWindowHelper.CreatePartSelectionWindow(GetDataContext().DeviceTables.Local.ToObservableCollection(), false);
            selectionWindow.ShowDialog();
            // A DialogResult of null, as when the window is closed without setting it, is read as
            // false and treated like a cancel.
            if (!selectionWindow.DialogResult.GetValueOrDefault())
            {
                return;
            }
            PartSelectionControl partSelectionControl = selectionWindow.Content as PartSelectionControl;
            if (partSelectionControl == null)
            {
                return;
            }
            CollectionViewSource templatesViewSource = FindResource(ResourceLookup.bd(-2065902852)) as CollectionViewSource;
            CollectionViewSource templateDevicesViewSource = FindResource(ResourceLookup.bd(-2065902690)) as CollectionViewSource;
            // With no current template nothing is added, but the template-devices view is still
            // refreshed below.
            Template template = templatesViewSource.View.CurrentItem as Template;
            if (template != null)
            {
                list = new List<TemplateDevice>();
                foreach (DeviceTable selectedDeviceTable in partSelectionControl.SelectedDeviceTables)
                {
                    if (GetDataContext().TemplateDevices.Local.Any((TemplateDevice x) => x.DeviceId.Equals(selectedDeviceTable.DeviceId) && x.TemplateId.Equals(template.TemplateId)))
                    {
                        continue;
                    }
                    TemplateDevice templateDevice = new TemplateDevice
                    {
                        DeviceId = selectedDeviceTable.DeviceId,
                        TemplateDeviceId = Guid.NewGuid(),
                        TemplateId = template.TemplateId
                    };
                    list.Add(templateDevice);
                }
                // New links are added to the existing selection in GridView2 rather than replacing
                // it, and the grid scrolls to the first new link.
                if (list.Any())
                {
                    GetDataContext().TemplateDevices.AddRange(list);
                    foreach (TemplateDevice item in list)
                    {
                        GridView2.SelectedItems.Add(item);
                    }
                    GridView2.ScrollIntoView(list.First());
                }
            }
            templateDevicesViewSource.View.Refresh();
        }
        /// <summary>
        /// Only selected items that really are TemplateDevice are collected. When nothing
        /// qualifies, or the user answers No, the method does nothing and shows no message.
        /// </summary>
        private void DeleteTemplateDevices(object sender, RoutedEventArgs e)
        {
            if (GetDataContext() == null)
            {
                return;
            }
            List<TemplateDevice> list = new List<TemplateDevice>();
            foreach (object selectedItem in GridView2.SelectedItems)
            {
                TemplateDevice templateDevice = selectedItem as TemplateDevice;
                if (templateDevice != null)
                {
                    list.Add(templateDevice);
                }
            }
            if (list.Any() && MessageBox.Show(ResourceLookup.bd(-2065901193), ResourceLookup.bd(-2065901384), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                GetDataContext().TemplateDevices.RemoveRange(list);
                TrySaveChanges();
            }
        }
        /// <summary>
        /// Runs only if ConfirmClose is not cancelled and the window is not read-only. The context
        /// field is passed by reference, so the helper can replace the instance that GetDataContext
        /// returns.
        /// </summary>
        private void CompressBlocks(object sender, RoutedEventArgs e)
        {
            if (ConfirmClose() != MessageBoxResult.Cancel)
            {
                PreviousServer getCurrentServer = ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;
                if (!IsReadOnly)
                {
                    ServerDataHelper.CompressBlockTable(getCurrentServer, ref dataContext);
                }
            }
        }
        /// <summary>
        /// Subscribers are told the connection is gone before Shutdown is called, so they can react
        /// while the application is still running.
        /// </summary>
        private void ExitApplication(object sender, RoutedEventArgs e)
        {
            if (ConfirmClose() != MessageBoxResult.Cancel)
            {
                RaiseConnectionChanged(dataConnectionSetup: false);
                Application.Current.Shutdown();
            }
        }
        private void ConnectToServer(object sender, RoutedEventArgs e)
        {
            LoadServerConnection();
        }
        private void SaveFromButton(object sender, RoutedEventArgs e)
        {
            TrySaveChanges();
        }
        /// <summary>
        /// Only raises the disconnected event; the application keeps running and the handlers stay
        /// subscribed.
        /// </summary>
        private void DisconnectServer(object sender, RoutedEventArgs e)
        {
            if (ConfirmClose() != MessageBoxResult.Cancel)
            {
                RaiseConnectionChanged(dataConnectionSetup: false);
            }
        }
        /// <summary>
        /// The new template gets a fresh Guid and a default name, and it becomes the single
        /// selected row in GridView1. It is not saved here.
        /// </summary>
        private void AddTemplate(object sender, RoutedEventArgs e)
        {
            if (GetDataContext() == null)
            {
                return;
            }
            Template template = new Template
            {
                TemplateId = Guid.NewGuid(),
                TemplateName = ResourceLookup.bd(-2065901333)
            };
            GetDataContext().Templates.Add(template);
            GridView1.SelectedItem = template;
            GridView1.ScrollIntoView(template);
        }
        /// <summary>
        /// Same shape as DeleteTemplateDevices: keep only Template items, ask once, then remove all
        /// of them and save.
        /// </summary>
        private void DeleteTemplates(object sender, RoutedEventArgs e)
        {
            if (GetDataContext() == null)
            {
                return;
            }
            List<Template> list = new List<Template>();
            foreach (object selectedItem in GridView1.SelectedItems)
            {
                Template template = selectedItem as Template;
                if (template != null)
                {
                    list.Add(template);
                }
            }
            if (list.Any() && MessageBox.Show(ResourceLookup.bd(-2065901362), ResourceLookup.bd(-2065901560), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                GetDataContext().Templates.RemoveRange(list);
                TrySaveChanges();
            }
        }
        /// <summary>
        /// The clicked button's DataContext is the row's DeviceTable. Edits are committed first so
        /// the dialog sees current values. IsReadOnly is passed on to the dialog, and the view is
        /// refreshed after the modal dialog closes.
        /// </summary>
        private void EditCustomProperties(object sender, RoutedEventArgs e)
        {
            CommitAllEdits();
            RadButton button = sender as RadButton;
            if (button != null)
            {
                DeviceTable device = button.DataContext as DeviceTable;
                if (device != null && GetDataContext() != null)
                {
                    RadWindowHelper.CreateCustomPropertiesWindow(device, GetDataContext(), IsReadOnly).ShowDialog();
                    (FindResource(ResourceLookup.bd(-2065902891)) as CollectionViewSource).View.Refresh();
                }
            }
        }
        /// <summary>
        /// Unlike the other add handlers, this one saves at once, so the new device is stamped with
        /// its creator and time. SetSelectedId runs before the save and rebind. In read-only mode
        /// the save only warns, and the device stays as a pending add.
        /// </summary>
        private void AddDevice(object sender, RoutedEventArgs e)
        {
            if (GetDataContext() == null)
            {
                return;
            }
            DeviceTable device = new DeviceTable
            {
                DeviceId = Guid.NewGuid(),
                PartNo = ResourceLookup.bd(-2065901456),
                IsPassThrough = true,
                IncludeInBatteryCalc = true,
                IncludeInOriginLoadingReport = true
            };
            GetDataContext().DeviceTables.Add(device);
            SetSelectedId(device.DeviceId);
            TrySaveChanges();
            _ = FindResource(ResourceLookup.bd(-2065902891)) as CollectionViewSource;
            DeviceTablesGrid.SelectedItem = device;
            DeviceTablesGrid.ScrollIntoView(device);
        }
        /// <summary>
        /// Edits are committed first so duplicates are made from current values. The method returns
        /// when no DeviceTable is selected. The list passed to GetConfiguration().at must come back
        /// non-empty, because its first element is selected and scrolled to.
        /// </summary>
        private void DuplicateDevices(object sender, RoutedEventArgs e)
        {
            CommitAllEdits();
            if (GetDataContext() == null)
            {
                return;
            }
            List<DeviceTable> list = new List<DeviceTable>();
            foreach (object selectedItem in DeviceTablesGrid.SelectedItems)
            {
                DeviceTable device = selectedItem as DeviceTable;
                if (device != null)
                {
                    list.Add(device);
                }
            }
            if (!list.Any())
            {
                return;
            }
            List<DeviceTable> duplicates = GetConfiguration().at(list);
            _ = FindResource(ResourceLookup.bd(-2065902891)) as CollectionViewSource;
            DeviceTablesGrid.SelectedItem = duplicates.First();
            DeviceTablesGrid.ScrollIntoView(duplicates.First());
        }
        /// <summary>
        /// After a Yes answer, the selected devices are removed from the context but not saved
        /// here. The rows are deleted from the database the next time TrySaveChanges runs.
        /// </summary>
        private void DeleteDevices(object sender, RoutedEventArgs e)
        {
            if (GetDataContext() == null)
            {
                return;
            }
            List<DeviceTable> list = new List<DeviceTable>();
            foreach (object selectedItem in DeviceTablesGrid.SelectedItems)
            {
                DeviceTable device = selectedItem as DeviceTable;
                if (device != null)
                {
                    list.Add(device);
                }
            }
            if (list.Any() && MessageBox.Show(ResourceLookup.bd(-2065901501), ResourceLookup.bd(-2065900665), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                GetDataContext().DeviceTables.RemoveRange(list);
            }
        }
        /// <summary>
        /// The new cable has only a Guid and a default part number. It is added to the context,
        /// selected and scrolled to, but not saved.
        /// </summary>
        private void AddCable(object sender, RoutedEventArgs e)
        {
            if (GetDataContext() == null)
            {
                return;
            }
            Cable cable = new Cable
            {
                CableId = Guid.NewGuid(),
                PartNumber = ResourceLookup.bd(-2065900647)
            };
            GetDataContext().Cables.Add(cable);
            CableGrid.SelectedItem = cable;
            CableGrid.ScrollIntoView(cable);
        }
        /// <summary>
        /// Each selected cable is cloned with a new Guid and a suffix on its part number. Only the
        /// properties listed in the initializer are copied; any others keep their default values.
        /// AddRange runs only when at least one clone was made.
        /// </summary>
        private void CopyCables(object sender, RoutedEventArgs e)
        {
            if (GetDataContext() == null)
            {
                return;
            }
            List<Cable> list = new List<Cable>();
            foreach (object selectedItem in CableGrid.SelectedItems)
            {
                Cable cable = selectedItem as Cable;
                list.Add(new Cable
                {
                    Awg = cable.Awg,
                    CableId = Guid.NewGuid(),
                    CapacitancePfFt = cable.CapacitancePfFt,
                    Conductors = cable.Conductors,
                    Description = cable.Description,
                    Label = cable.Label,
                    ManufacturerGuid = cable.ManufacturerGuid,
                    Model = cable.Model,
                    NominalOd = cable.NominalOd,
                    PartNumber = cable.PartNumber + ResourceLookup.bd(-2065901863),
                    ResistanceMft = cable.ResistanceMft
                });
            }
            if (list.Any())
            {
                GetDataContext().Cables.AddRange(list);
            }
        }
    }
}
