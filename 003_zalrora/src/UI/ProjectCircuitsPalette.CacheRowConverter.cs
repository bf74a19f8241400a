using System.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using jalnenex.workingdb;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Orientation = Telerik.Windows.Controls.Orientation;
using AlriMex.EntityCache;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.CircuitCalculations;
using Telerik.Windows.Data;
using zalrora.Runtime;
using AlriMex;
using SytaRa.DependencyInjection;
using Brush = System.Windows.Media.Brush;

namespace zalrora.UI
{
    /// <summary>
    /// Interaction logic for ProjectCircuitsPalette.xaml
    /// </summary>
    public partial class ProjectCircuitsPalette : UserControl
    {
        /// <summary>
        /// Converts Cache CircuitDeviceData to Database VwCircuitDeviceDataT5
        /// </summary>
        private List<VwCircuitDeviceDataT5> ConvertCircuitDeviceDataToVwT5(
            List<CircuitDeviceData> cacheData)
        {
            // Output keeps the input order and has one row per input row, duplicates included, so
            // the grid sees devices in the same sequence as the cache data.
            var result = new List<VwCircuitDeviceDataT5>();

            // Get cache service for CircuitDevice entity properties
            var cacheService = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            // Without the project cache nothing is converted, so callers get an empty list rather
            // than rows missing the entity-only fields.
            if (cacheService == null)
                return result;

            // Unmatched cache rows are still converted; the LimitId, TypeId, OverrideLength,
            // PrevLength, OverideAddress and Address fields just stay null when no CircuitDevice
            // entity is cached for the id.
            foreach (var cache in cacheData)
            {
                // Get CircuitDevice entity for Limit, Type, Override properties
                var cachedDevice = cacheService.CircuitDevices.Get(cache.CircuitDeviceId);
                var entity = cachedDevice?.Entity;

                var vwData = new VwCircuitDeviceDataT5
                {
                    // Primary fields
                    CircuitDeviceId = cache.CircuitDeviceId,
                    DrawingId = cache.DrawingId,
                    EntityHandle = cache.EntityHandle,
                    DeviceTypeId = cache.DeviceTypeId,
                    Sequence = cache.Sequence,
                    IsOrigin = cache.IsOrigin,
                    IsEol = cache.IsEol,
                    CircuitId = cache.CircuitId,

                    // Fields from CircuitDevice entity (not in CircuitDeviceData cache)
                    LimitId = entity?.LimitId,
                    TypeId = entity?.TypeId,

                    DeviceId = cache.DeviceId,
                    MasterSequence = cache.MasterSequence,

                    OverrideLength = entity?.OverrideLength,
                    PrevLength = entity?.PrevLength,
                    OverideAddress = entity?.OverideAddress,
                    Address = entity?.Address,

                    BranchNo = cache.BranchNo,
                    BranchCircuitDeviceId = cache.BranchCircuitDeviceId,

                    // Dynamic calculation fields
                    DynNominalCircuitVoltage = cache.NominalCircuitVoltage,
                    DynWattString = cache.WattString,
                    DynCandelaString = cache.CandelaString,
                    DynDecibelString = cache.DecibelString,
                    DynManufacturer = cache.Manufacturer,
                    DynPartNo = cache.PartNo,
                    DynDescription = cache.Description,
                    DynExcludeFromReport = cache.ExcludeFromReport,
                    DynExcludeFromRiser = cache.ExcludeFromRiser,
                    DynAddressQty = cache.AddressQuantity,
                    DynLocationString = cache.LocationString,
                    DynBuildingString = cache.BuildingString,
                    DynFloorString = cache.FloorString,
                    DynIsExisting = cache.IsExisting,
                    DynApplySubAddressing = cache.ApplySubAddressing,
                    DynHasWirepathFromPrevious = cache.HasWirepathFromPrevious ? 1 : 0,
                    DynHasWirepathToNext = cache.HasWirepathToNext ? 1 : 0,

                    // Calculated voltage/current fields (from CircuitCalculationEngine)
                    DynWattsAtDevice = cache.WattsAtDevice,
                    DynStandbyCurrentAtDevice = cache.StandbyCurrentAtDevice,
                    DynRequiredCurrentAtDevice = cache.RequiredCurrentAtDevice,
                    DynResistanceFromPrevious = cache.ResistanceFromPrevious,
                    DynVoltageDropFromPrevious = cache.VoltageDropFromPrevious,
                    DynTotalVoltageDrop = cache.TotalVoltageDrop,
                    DynStartVoltage = cache.StartVoltage,
                    DynVoltageAtDevice = cache.VoltageAtDevice
                };

                result.Add(vwData);
            }

            return result;
        }

#if REPEAT // repeat of the tree, menu and refresh members in ProjectCircuitsPalette.xaml.cs, .DeviceTreeEditing.cs, .CircuitListAndToolbar.cs and .CircuitDeviceLoading.cs (another version of them); only the cache-row converter above is built
        /// <summary>
        /// The Delete key here never disconnects anything; it only moves the drawing highlight to
        /// the device upstream of the single selected row.
        /// </summary>
        private void ConnectedDevicesTree_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Auto-repeat is ignored so holding Delete does not walk the highlight several devices
            // up the circuit.
            if (e.IsRepeat)
                return;

            if (e.Key == System.Windows.Input.Key.Delete)
            {
                var targets = RadGridViewConnectedDevices.SelectedItems
                    .OfType<CircuitDeviceNode>()
                    .ToList();

                var dbService = ServiceLocator.GetService<IWorkingDatabaseService>();
                var docKey = (HostApplicationService.Instance.GetActiveDocument() as AutoCADDocument)?.DocKey;

                // When the database service or active AutoCAD document is missing the key is still
                // marked handled below, so the grid never applies its own Delete behaviour.
                if (dbService != null && docKey.HasValue)
                {
                    var engine = CircuitManagementEngine.Instance;
                    var logicalOpsService = ServiceLocator.GetService<ILogicalDatabaseOperationsService>();

                    // Navigation needs exactly one selected row; zero or several selected rows
                    // consume the key and do nothing.
                    if (targets.Count != 1)
                    {
                        e.Handled = true;
                        return;
                    }

                    var deviceToNavigate = targets[0].CircuitDeviceDatabase;

                    // Rows without a database record (ghost rows) cannot be located in the circuit
                    // device list, so they are skipped.
                    if (deviceToNavigate == null)
                    {
                        e.Handled = true;
                        return;
                    }

                    var devices = engine.GetDevicesForCircuit(CircuitName);
                    // A device is matched on both CircuitDeviceId and DrawingId, since the id
                    // alone is only unique within one drawing.
                    var currentIndex = devices.FindIndex(d =>
                        d.CircuitDeviceId == deviceToNavigate.CircuitDeviceId &&
                        d.DrawingId == deviceToNavigate.DrawingId);

                    if (currentIndex >= 0)
                    {
                        // Index 0 is the first device of the circuit and has no upstream
                        // neighbour; for example at index 3 the device at index 2 is highlighted.
                        if (currentIndex > 0)
                        {
                            var upstreamDevice = devices[currentIndex - 1];
                            logicalOpsService.HighLightCircuitDeviceByIdAndDrawingId(
                                upstreamDevice.CircuitDeviceId,
                                upstreamDevice.DrawingId);
                            Debug.WriteLine($"Delete key: Successfully navigated to upstream device {upstreamDevice.DeviceName}");
                        }
                        else
                        {
                            Debug.WriteLine("Delete key pressed - At first device in circuit, no upstream device to navigate to");
                        }
                    }
                    else
                    {
                        Debug.WriteLine("Error: Could not find current device in circuit");
                    }
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Handler is async void, so exceptions from the reorder calls are not observed by the
        /// caller.
        /// </summary>
        private async void ConnectedDevicesTree_OnPreviewDragEnded(
            object sender,
            RadTreeListViewDragEndedEventArgs e)
        {
            // allow the drag to complete and cross-grid drop handlers run first
            await Task.Delay(100);

            // Nothing to reorder when the drag carried no items.
            if (e.Items == null || e.Items.Count == 0)
                return;

            // Rows whose parent device is the parent of a dragged row are excluded, so reparenting
            // and reordering only apply to dragged rows that are not themselves under the dragged
            // parent.
            var allDirectSiblings = new HashSet<CircuitDeviceNode>();
            foreach (var obj in e.Items)
            {
                var dragged = obj as CircuitDeviceNode;
                if (dragged?.Parent is CircuitDeviceNode draggedParent)
                {
                    foreach (var child in draggedParent.Descendents)
                    {
                        if (child is CircuitDeviceNode node)
                            allDirectSiblings.Add(node);
                    }
                }
            }

            foreach (var gridDevice in e.Items)
            {
                var item = gridDevice as CircuitDeviceNode;
                if (item == null || allDirectSiblings.Contains(item))
                    continue;

                var targetParent = RadGridViewConnectedDevices.GetParentNodeInTree(e.DropTargetItem);
                // Moving the node in the tree happens only when the drop target has a
                // different parent; same-parent drops keep the node and just update its order.
                if (targetParent != item.Parent)
                {
                    RadGridViewConnectedDevices.RemoveFromTree(item);
                    RadGridViewConnectedDevices.InsertNodeInTree(targetParent, item, e.DropPosition);
                }

                // Each reorder is awaited in turn so persisted sequences are written one at a
                // time in drag order.
                await UpdateCircuitDeviceOrder(item);
            }

            // The tree is redrawn once after all moves, not after each item.
            RadGridViewConnectedDevices.RefreshTreeView();
        }
        #region RefreshUIControls

        /// <summary>
        /// Set the cacaption on the nominal voltage column header caption
        /// </summary>
        private void SetNominalVoltageHeaderCaption()
        {


            var gridColumn =
                RadGridViewConnectedDevices.Columns.FirstOrDefault(x => x.UniqueName == ar.ys(-2146903812));
            // The header is only renamed when the column with that unique name exists in the grid.
            if (gridColumn != null) gridColumn.Header = $"{AppConstants.NominalVoltage} ({AppConstants.CircuitFunctionality})";
        }
        /// <summary>
        /// Refreshes the list of circuits in the project
        /// </summary>
        public void RefreshCircuitList()
        {

            try
            {
                // The refreshing event is raised before the list is read so listeners can prepare;
                // the refreshed event below is raised even when loading fails.
                BelveTix.Events.RaiseEvent(new ProjectCircuitsRefreshingEvent(), this);
                MultiColumnComboBox.ItemsSource = WorkingDbManager.Instance.CircuitList();
                SetNominalVoltageHeaderCaption();
            }
            catch (Exception e)
            {
                LoggerService.Error(e);
            }

            // The circuit list is read a second time here, so listeners get the list as it is at
            // event time, not necessarily the one bound to the combo box.
            BelveTix.Events.RaiseEvent(new ProjectCircuitsRefreshedEvent(WorkingDbManager.Instance.CircuitList().ToList()), this);
        }

        /// <summary>
        /// Refrsh the contents of the Datagrid containing the list of devices connected to the circuit
        /// </summary>
        private async Task RefreshConnectedDevicesListAsync(CancellationToken cancel = default)
        {
            // Default refresh limits the tree to devices in drawings that currently exist.
            await RefreshConnectedDevicesListAsync(true, cancel);
        }

        private async Task RefreshConnectedDevicesListAsync(bool onlyExistingDrawings,
            CancellationToken cancel = default)
        {
            try
            {
                var deviceListStopWatch = Stopwatch.StartNew();

                // read devices from database and populate grid
                // Now using cache-only for all devices (installed and non-installed)
                cancel.ThrowIfCancellationRequested();
                var nodes = await BuildDeviceTreeFromCacheAsync(onlyExistingDrawings, cancel);
                // The second cancellation check stops a superseded refresh from overwriting the
                // grid with stale nodes after the await.
                cancel.ThrowIfCancellationRequested();

                ApplyDeviceTreeToGrid(nodes);

                deviceListStopWatch.Stop();
                Debug.WriteLine(
                    $"Total elapsed time for refresh connected devices process: {deviceListStopWatch.Elapsed}");

            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers can tell a superseded refresh from a failed
                // one; all other errors are only logged.
                throw;
            }
            catch (Exception ex)
            {
                LoggerService.Error(ex, "Could not refresh connected devices");
            }
        }
        /// <summary>
        /// Rebuild devices list only without changing DB
        /// </summary>
        private void RebuildDeviceTree()
        {
            // Rebuilds synchronously from the cache with no cancellation token, used after pin and
            // unpin changes.
            ApplyDeviceTreeToGrid(BuildDeviceTreeFromCache());
        }

        #endregion

        private async Task CancelAndRefreshConnectedDevices()
        {

            // Any in-flight refresh is cancelled before a new token is created, so only the newest
            // refresh may apply its result.
            if (_ctsConnectedDevices != null)
                _ctsConnectedDevices.Cancel();

            _ctsConnectedDevices = new CancellationTokenSource();
            var token = _ctsConnectedDevices.Token;

            await RefreshConnectedDevicesListAsync(token);
        }
        private CancellationTokenSource? _ctsConnectedDevices = new();

        private async void ConnectedDevicesTree_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                // The refresh task is not awaited, so the try block only catches exceptions thrown
                // before its first await; later failures go unobserved.
                CancelAndRefreshConnectedDevices();
            }
            catch
            {

            }
        }

        private void MenuMoveUp_Click(object sender, RoutedEventArgs e)
        {
            // Get the first selected item; assuming single selection is required.
            var selectedItem = RadGridViewConnectedDevices.SelectedItems?.OfType<CircuitDeviceNode>().FirstOrDefault();
            if (selectedItem == null)
                return;

            // Call move logic to shift the item one position up.
            MoveCircuitDeviceUp(selectedItem);
        }

        private void MenuMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = RadGridViewConnectedDevices.SelectedItems?.OfType<CircuitDeviceNode>().FirstOrDefault();
            if (selectedItem == null)
                return;

            // Call move logic to shift the item one position down.
            MoveCircuitDeviceDown(selectedItem);
        }

        private void MenuMoveToTrunk_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = RadGridViewConnectedDevices.SelectedItems?.OfType<CircuitDeviceNode>().FirstOrDefault();
            if (selectedItem == null)
                return;

            // Call move logic to move the selected item to the trunk (end of the list).
            MoveCircuitDeviceToTrunk(selectedItem);
        }


        /// <summary>
        /// Pinning cancels any pending refresh first so it cannot redraw the tree from data older
        /// than the pin.
        /// </summary>
        private async void MenuPinBranch_Click(object sender, RoutedEventArgs e)
        {
            // Get the selected device (e.g. the tap device the user right-clicked on)
            var selected = RadGridViewConnectedDevices.SelectedItems?
                .OfType<CircuitDeviceNode>().FirstOrDefault();

            if (selected == null)
            {
                MessageBoxService.ShowWarning("No device selected");
                return;
            }

            _ctsConnectedDevices?.Cancel();

            // strip the square brackets to get the plain address
            var rawAddress = selected.Address?.Trim('[', ']') ?? "";
            // Addresses are shown in square brackets; for "[12]" the branch address passed on is
            // "12". An empty or bracket-only address cannot identify a branch.
            if (string.IsNullOrEmpty(rawAddress))
            {
                MessageBoxService.ShowWarning("Selected device has no address - cannot pin branch");
                return;
            }

            var confirm = MessageBoxService.Show(
                $"Pin branch {rawAddress} to its current position?\n\nAny auto-calculated insert position will be overridden.",
                AppName.AppTitle,
                MessageBoxButton.YesNo);

            if (confirm != MessageBoxResult.Yes)
                return;

            // Pinning runs off the UI thread; the tree is rebuilt back on the UI thread after it
            // completes.
            await Task.Run(() =>
            {
                CircuitManagementEngine.Instance.PinBranchPosition(
                    circuitName: CircuitName,
                    branchAddress: rawAddress);
            });

            RebuildDeviceTree();
        }

        private async void MenuUnpinBranch_Click(object sender, RoutedEventArgs e)
        {
            var selected = RadGridViewConnectedDevices.SelectedItems?
                .OfType<CircuitDeviceNode>().FirstOrDefault();

            if (selected == null)
            {
                MessageBoxService.ShowWarning("No device selected");
                return;
            }

            _ctsConnectedDevices?.Cancel();

            var rawAddress = selected.Address?.Trim('[', ']') ?? "";
            if (string.IsNullOrEmpty(rawAddress))
            {
                MessageBoxService.ShowWarning("Selected device has no address - cannot unpin branch");
                return;
            }

            // Unlike pinning, unpinning asks for no confirmation.
            await Task.Run(() =>
            {
                CircuitManagementEngine.Instance.UnpinBranchPosition(
                    circuitName: CircuitName,
                    branchAddress: rawAddress);
            });

            RebuildDeviceTree();
        }

        private void menuZoomTo_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = RadGridViewConnectedDevices.SelectedItems?
                .OfType<CircuitDeviceNode>().FirstOrDefault();
            if (selectedItem == null) return;

            // circuit devices have real Sequence and Address values not available on ghost circuits
            if (selectedItem.CircuitDeviceDatabase == null)
            {
                SelectDevice(selectedItem.Address);
                return;
            }

            var deviceToNavigate = selectedItem.CircuitDeviceDatabase;

            if (_ctsConnectedDevices != null) _ctsConnectedDevices.Cancel();

            // Get the active principal circuit device
            var engine = CircuitManagementEngine.Instance;
            var logicalOpsService = ServiceLocator.GetService<ILogicalDatabaseOperationsService>();

            CircuitDeviceData? activePrincipal = null;
            // The principal lookup and highlight both depend on the logical operations service;
            // without it nothing is highlighted.
            if (logicalOpsService != null)
            {
                activePrincipal = engine.GetActivePrincipalCircuitDevice(
                    deviceToNavigate.CircuitDeviceId,
                    deviceToNavigate.DrawingId,
                    AppService.W);
            }

            // Use active principal if available, else fallback to right-clicked device
            var deviceToSelect = activePrincipal ?? deviceToNavigate;

            if (logicalOpsService != null)
            {
                logicalOpsService.HighLightCircuitDeviceByIdAndDrawingId(
                    deviceToSelect.CircuitDeviceId,
                    deviceToSelect.DrawingId);
            }
        }

        private void menuSelect_Click(object sender, RoutedEventArgs e)
        {
            // for identifying devices that are not connected in the grid
            var selectedItem = RadGridViewConnectedDevices.SelectedItems?.OfType<CircuitDeviceNode>().FirstOrDefault();
            if (selectedItem == null)
                return;

            SelectDevice(selectedItem.Address);
        }

        private async void menuDisconnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selected = RadGridViewConnectedDevices.SelectedItems?
                    .OfType<CircuitDeviceNode>()
                    .ToList();

                if (selected == null || selected.Count == 0)
                    return;

                _ctsConnectedDevices?.Cancel();

                var toRemove = new List<CircuitDeviceNode>();

                foreach (var device in selected)
                {
                    // Terminator rows are never disconnected, even when selected with other
                    // devices.
                    if (device.Terminator)
                        continue;
                    toRemove.Add(device);
                }

                // Selecting only terminators does nothing, not even a warning.
                if (toRemove.Count == 0)
                    return;

                await DisconnectDevicesAsync(toRemove);
            }
            catch (Exception ex)
            {
                // Errors from the async handler are caught here because an async void method would
                // otherwise crash the dispatcher.
                LoggerService.Error(ex);
                MessageBoxService.ShowError(ex.Message);
            }
        }

    #endif
    }
}
