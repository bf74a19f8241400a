#region Using Directives
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using jalnenex.Data;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Circuit = jalnenex.workingdb.Circuit;

using AlriMex.Infrastructure.Database;

using SytaRa.Logging;

using Microsoft.EntityFrameworkCore;

using Telerik.Windows.Controls;

using zalrora.Runtime;
using zalrora.UI.Events;

#endregion

namespace zalrora.UI;

/// <summary>
///     Interaction logic for ProjectCircuitsPalette.xaml
/// </summary>
public partial class ProjectCircuitsPalette : UserControl
{
    /// <summary>
    ///     Refresh circuit table data and set the selected circuit to the current circuit.
    /// </summary>
    private void RefreshCircuitList()
    {
        try
        {
            // Nothing is loaded until the control is loaded, a current circuit id has been set and
            // a project file is open; on any of these the existing list and selection are left as
            // they are.
            if (!IsLoaded || StaticRuntimeVars.CurrentCircuitId == Guid.Empty || Project.LocalProjectFilePath == null)
            {
                return;
            }

            Circuits = new List<Circuit>();

            _circuitsContext ??= new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));

            // The context is always disposed and rebuilt, so each refresh sees fresh database rows
            // rather than entities already tracked in Local. The ??= above only guarantees there
            // is something to dispose on the first call.
            _circuitsContext!.Dispose();
            _circuitsContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
            DatabaseTimeoutConfig.SetContextTimeout(_circuitsContext, TimeoutType.Medium);

            // Cleared before loading, so a failure further down leaves no stale name showing.
            CircuitName = null;

            // Circuits and limit types are loaded into the context's Local cache; every lookup
            // below reads Local and sends no further queries.
            _circuitsContext.Circuits.Include(x => x.CircuitLimits).Load();
            _circuitsContext.LimitTypes.Load();

            var currentCircuit = _circuitsContext.Circuits.Local.FirstOrDefault(x => x.CircuitId == StaticRuntimeVars.CurrentCircuitId);

            if (currentCircuit == null)
            {
                // If the stored current id no longer matches a circuit, the first circuit the
                // palette lists is used instead, and it is written back below so the rest of the
                // tool follows the same circuit.
                currentCircuit = _circuitsContext.Circuits.Local.FirstOrDefault(x => x.IsHidden != true);
            }

            if (currentCircuit != null)
            {
                StaticRuntimeVars.CurrentCircuitId = currentCircuit.CircuitId;
            }

            // Only circuits that are not hidden are listed, but the current circuit is chosen
            // from all circuits, so the selected item may not be in the list.
            var filteredCircuits = _circuitsContext.Circuits.Local.Where(c => c.IsHidden != true).ToList();
            // Phantom origins are set on the listed circuits before the list is bound, so a
            // warning built from PhantomOrigin sees the data from this refresh.
            MarkPhantomOrigins(_circuitsContext, filteredCircuits);

            var circuitsWithDisplayNames = filteredCircuits
                .Select(x => new
                {
                    Circuit = x,
                    FormattedName = x.DisplayName
                })
                .ToList();
            // Circuits is a deferred query over the projected list; it is sorted by display name
            // each time it is enumerated.
            Circuits = circuitsWithDisplayNames
                .OrderBy(x => x.FormattedName)
                .Select(x => x.Circuit);

            if (currentCircuit != null)
            {
                // Setting SelectedItem raises the selection-changed handler, which does nothing
                // when the id already equals CurrentCircuitId.
                MultiColumnComboBox.SelectedItem = currentCircuit;
            }
        }
        catch (Exception ex)
        {
        }
    }

#if REPEAT // other version of RefreshCircuitDevicesAsync in ProjectCircuitsPalette.CircuitDeviceLoading.cs (circuit segments this product lacks)
    private async Task RefreshConnectedDevicesListAsync(CancellationToken token)
    {
        #region Update Dataset

        // Segment loading needs a current circuit and the context built by RefreshCircuitList;
        // before the first list refresh there is nothing to load into.
        if (!IsLoaded || StaticRuntimeVars.CurrentCircuitId == Guid.Empty)
        {
            return;
        }

        if (_circuitsContext == null) { return; }

        await ExceptionService.RetryOnTimeoutAsync(async () =>
        {
            // Only this statement is retried on timeout. If the current circuit is not in Local,
            // Entry receives null.
            await _circuitsContext.Entry(_circuitsContext.Circuits.Local.FirstOrDefault(x => x.CircuitId == StaticRuntimeVars.CurrentCircuitId))
                .Collection(j => j.CircuitSegments).LoadAsync(CancellationToken.None);
        });

        // Reads Local, so it covers the segments loaded just above together with any the context
        // already tracked for this circuit.
        foreach (var segment in _circuitsContext.CircuitSegments.Local.Where(a => a.CircuitId == StaticRuntimeVars.CurrentCircuitId))
        {
            // Each segment's devices are loaded with their type, product, location, riser, module
            // and amp records, so later reads of these navigations need no more queries.
            _circuitsContext.Entry(segment).Collection(ab => ab.SegmentDevices).Query()
                .Include(x => x.Device).ThenInclude(y => y!.DeviceType)
                .Include(x => x.Device).ThenInclude(y => y!.DeviceProduct)
                .Include(x => x.Device).ThenInclude(y => y!.LocationRecords)
                .Include(x => x.Device).ThenInclude(y => y!.RiserLocationRecords)
                .Include(x => x.Device).ThenInclude(y => y!.ModuleLocationRecords)
                .Include(x => x.Device).ThenInclude(y => y!.AmpDefaultRecords)
                .Load();

            foreach (var sd in segment.SegmentDevices)
            {
                // Limits are fetched only for segment devices that have none loaded yet, which
                // saves a query per device on later refreshes.
                if (sd.SegmentDeviceLimits.Count == 0)
                {
                    _circuitsContext.Entry(sd).Collection(ab => ab.SegmentDeviceLimits).Load();
                }
            }
        }

        foreach (var loop in _circuitsContext.Circuits.Local.Where(l => l.CircuitId == StaticRuntimeVars.CurrentCircuitId))
        {
            // The device-count limit type is looked up, or created if missing, once for each
            // matching circuit.
            var limitType = _circuitsContext.LimitTypes.FindOrCreate(limitTypeId: LimitType.CircuitDeviceCountLimitTypeId);
            if (limitType == null!) { continue; }

            var circuitLimit = loop.CircuitLimits.FirstOrDefault(l => l.LimitTypeId == limitType.LimitTypeId);
            // A circuit that already has a device-count limit keeps it; the count is only
            // loaded when none exists.
            if (circuitLimit != null) { continue; }

            // A device on several segments counts once. Example: devices A and B on segment 1
            // and B on segment 2 give a count of 2.
            var devicesCount = loop.CircuitSegments.SelectMany(x => x.SegmentDevices).Select(s => s.Device).Distinct().Count();
            loop.LoadDeviceCountLimit(limitType, devicesCount);
        }

        #endregion Update Dataset
    }
#endif

    public void SelectCircuit(Guid circuitId)
    {
        try
        {
            // When Circuits is null or the id is not listed, the selection is cleared to null.
            MultiColumnComboBox.SelectedItem = Circuits?.FirstOrDefault(x => x.CircuitId == circuitId);

        }
        catch (Exception ex)
        {
        }
    }

#if REPEAT // repeat of RefreshAllDataSourcesAndCircuitLabels in ProjectCircuitsPalette.CircuitDeviceLoading.cs
    private async void RefreshAllDataSourcesAndCircuitLabels()
    {
        await ExceptionService.RetryOnTimeoutAsync(async () => { RefreshAllDatasources(); });
    }
#endif

    public void RefreshCircuitLinesCheckBox()
    {
        try
        {
            // May be called from a non-UI thread through CircuitLinesSettingChanged, so the call
            // is re-posted to the dispatcher before any control is touched.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(RefreshCircuitLinesCheckBox);
                return;
            }

            var projectSettings = Settings.SettingsHelper.CurrentProjectSettings;
            // The checkbox can only be changed when a project is open and its settings exist;
            // otherwise it shows unchecked.
            cbDrawCircuitLines.IsEnabled = projectSettings != null && Project.LocalProjectFilePath != null;
            cbDrawCircuitLines.IsChecked = projectSettings?.CircuitLinesRouter ?? false;
        }
        catch (Exception ex)
        {
            //Ignored
        }
    }

    /// <summary>
    /// Static entry point for other code to update the checkbox after the setting changes; it does
    /// nothing when there is no Instance.
    /// </summary>
    public static void CircuitLinesSettingChanged()
    {
        Instance?.RefreshCircuitLinesCheckBox();
    }

    private void CbDrawCircuitLines_OnClick(object sender, RoutedEventArgs e)
    {
        var projectSettings = Settings.SettingsHelper.CurrentProjectSettings;
        // Without settings or an open project, the click is undone by resetting the checkbox from
        // the stored state.
        if (projectSettings == null || Project.LocalProjectFilePath == null)
        {
            RefreshCircuitLinesCheckBox();
            return;
        }

        var isCheckedValue = cbDrawCircuitLines.IsChecked ?? false;
        projectSettings.CircuitLinesRouter = isCheckedValue;
        // One checkbox drives both the router and keep-in-sync flags, so they are always saved
        // with the same value.
        projectSettings.CircuitLinesKeepInSync = isCheckedValue;

        if (!Settings.SettingsHelper.TrySaveProjectSettings(projectSettings, out var error))
        {
            EventsHelper.OnWriteMessageEvent("Error saving project settings: " + error);
        }

        // This message is written even after a failed save, so it reports the checkbox state, not
        // the saved state.
        EventsHelper.OnWriteMessageEvent(isCheckedValue ? "Enabled Circuit Lines" : "Disabled Circuit Lines");
    }

    /// <summary>
    /// Connected devices are loaded before the circuit list is refreshed. async void means callers
    /// cannot await it, and its exceptions are not seen by the retry wrappers that call it.
    /// </summary>
    private async void RefreshAllDatasources()
    {
        await RefreshCircuitDevicesAsync(CancellationToken.None);

        RefreshCircuitList();
    }

    /// <summary>
    ///     Refreshes data that is shared with other UI elements.
    /// </summary>
    private async Task CancelAndRefreshCalculatedData()
    {
        await ExceptionService.RetryOnTimeoutAsync(async () => { RefreshAllDatasources(); });
    }

#if REPEAT // repeat of CancelAndRefreshConnectedDevices and GetAllCircuitDevicesRecursiveAsync in ProjectCircuitsPalette.ConnectedDeviceRefresh.cs
    /// <summary>
    ///     Cancels and refreshes devices connected to the current circuit.
    /// </summary>
    private async Task CancelAndRefreshConnectedDevices()
    {
        await RefreshConnectedDevicesListAsync(CancellationToken.None);

        RefreshCircuitList();
    }

    /// <summary>
    ///     Get connected devices to the current circuit.
    /// </summary>
    private async Task<List<VwCircuitDeviceData>> GetAllCircuitDevicesRecursiveAsync(
        WorkingDbModel dc,
        Guid circuitId,
        CancellationToken token,
        HashSet<Guid>? visitedCircuits = null)
    {
        var results = new List<VwCircuitDeviceData>();
        visitedCircuits ??= new HashSet<Guid>();

        return results;
    }
#endif

    private void ProjectHelper_ControlUpdateRequiredEvent()
    {
        RefreshAllDatasources();
    }

    public string CircuitName
    {
        get => (string)GetValue(CircuitNameProperty);
        set => SetValue(CircuitNameProperty, value);
    }

    public string? OriginWarning
    {
        get => (string)GetValue(OriginWarningProperty);
        set => SetValue(OriginWarningProperty, value);
    }

    /// <summary>
    /// Returns null when the circuit has no phantom origin. The File part is added only when the
    /// origin drawing name is not blank.
    /// </summary>
    private static string BuildOriginWarning(Circuit? circuit)
    {
        var origin = circuit?.PhantomOrigin;
        return origin == null
            ? null
            : $"Origin: {origin.OriginDisplayName}  |  State: {origin.StateText}{(string.IsNullOrWhiteSpace(origin.OriginDrawingName) ? string.Empty : $"  |  File: {origin.OriginDrawingName}")}";
    }

    private static void MarkPhantomOrigins(WorkingDbModel dc, IEnumerable<Circuit> circuits)
    {
        try
        {
            // Phantom circuits are keyed by report circuit id, and each listed circuit is looked
            // up by its own CircuitId.
            var phantomByReportCircuitId = PhantomCircuitHelper.FindPhantomCircuits(dc);
            foreach (var circuit in circuits)
            {
                // Every circuit is reassigned, so a circuit that stopped being a phantom loses its
                // old origin.
                circuit.PhantomOrigin = phantomByReportCircuitId.TryGetValue(circuit.CircuitId, out var phantomOrigin)
                    ? phantomOrigin
                    : null;
            }
        }
        catch (Exception ex)
        {
            // A failure here is logged and leaves some origins unset; it does not stop the list
            // refresh.
            ErrorLogger.LogException(ex, $"{nameof(ProjectCircuitsPalette)}", $"{nameof(MarkPhantomOrigins)}");
        }
    }

    private void ProjectCircuitsPalette_Loaded(object sender, RoutedEventArgs e)
    {
        if (Project.LocalProjectFilePath == null)
        {
            // Without an open project the whole palette is disabled, though the data refresh below
            // still runs and exits early.
            MainGrid.IsEnabled = false;
        }
        else
        {
            MainGrid.IsEnabled = true;
        }

        // Load data
        RefreshAllDatasources();

        // Attach the LostFocus event to close the dropdown when focus is lost.
        MultiColumnComboBox.LostFocus -= MultiColumnComboBox_LostFocus;
        // Removing the handler first keeps it attached only once when Loaded fires again, for
        // example when the palette is docked again.
        MultiColumnComboBox.LostFocus += MultiColumnComboBox_LostFocus;
    }

    private void MultiColumnComboBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Close the dropdown when the combobox loses focus.
        MultiColumnComboBox.CloseDropDown();
    }

    private void ConnectButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }
        // Only true counts as locked; a null IsLocked lets the command run.
        if (circuit.IsLocked == true)
        {
            EventsHelper.OnWriteMessageEvent($"Circuit \"{circuit.DisplayName}\" is locked. Unlock it before running commands.");
            return;
        }

        // The current circuit id is set before the commands are sent so that
        // _AMCIRCUITSCURRENTCIRCUIT picks up this circuit and the next command works on it.
        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCONNECTDEVICES\" )", true, false, false);
    }

    private void DisconnectButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }
        if (circuit.IsLocked == true)
        {
            EventsHelper.OnWriteMessageEvent($"Circuit \"{circuit.DisplayName}\" is locked. Unlock it before running commands.");
            return;
        }

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMDISCONNECTDEVICES\" )", true, false, false);
    }

    private void InsertButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }
        if (circuit.IsLocked == true)
        {
            EventsHelper.OnWriteMessageEvent($"Circuit \"{circuit.DisplayName}\" is locked. Unlock it before running commands.");
            return;
        }

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMINSERTCIRCUITDEVICES\" )", true, false, false);
    }

    private void BtnRefresh_OnClick(object sender, RoutedEventArgs e)
    {
        RefreshAllDataSourcesAndCircuitLabels();
    }

    private void BtnSelectPath_OnClick(object sender, RoutedEventArgs e)
    {
        // Selecting the path only reads the drawing, so it is allowed on a locked circuit.
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSelectCurrentCircuitPathEvent();
    }

    private void BtnUpdateShortestPaths_OnClick(object sender, RoutedEventArgs e)
    {
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }
        if (circuit.IsLocked == true)
        {
            EventsHelper.OnWriteMessageEvent($"Circuit \"{circuit.DisplayName}\" is locked. Unlock it before running commands.");
            return;
        }

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMUPDATECIRCUITSHORTESTPATHS\" )", true, false, false);
    }

    private void BtnResequence_OnClick(object sender, RoutedEventArgs e)
    {
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }
        if (circuit.IsLocked == true)
        {
            EventsHelper.OnWriteMessageEvent($"Circuit \"{circuit.DisplayName}\" is locked. Unlock it before running commands.");
            return;
        }

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMRESEQUENCECIRCUITDEVICES\" )", true, false, false);
    }

    /// <summary>
    /// Mass lock and unlock act on all circuits, so they need neither a selection nor a lock check.
    /// </summary>
    private void BtnLockAll_OnClick(object sender, RoutedEventArgs e)
    {
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMMASSCIRCUITSLOCK\" )", true, false, false);
    }

    private void BtnUnlockAll_OnClick(object sender, RoutedEventArgs e)
    {
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMMASSCIRCUITSUNLOCK\" )", true, false, false);
    }

    private void BtnManageAddresses_OnClick(object sender, RoutedEventArgs e)
    {
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMDEVICEADDRESS\" )", true, false, false);
    }

    private void BtnOverrideSegmentLabel_OnClick(object sender, RoutedEventArgs e)
    {
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
    }

    private void BranchButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }
        if (circuit.IsLocked == true)
        {
            EventsHelper.OnWriteMessageEvent($"Circuit \"{circuit.DisplayName}\" is locked. Unlock it before running commands.");
            return;
        }

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITRELOCATEBRANCH\" )", true, false, false);
    }

    private void BtnProjectCircuitsEditor_OnClick(object sender, RoutedEventArgs e)
    {
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMPROJECTCIRCUITEDITOR\" )", true, false, false);
    }

    private async void BtnDisableLiveCalcuation_OnChecked(object sender, RoutedEventArgs e)
    {
        await ExceptionService.RetryOnTimeoutAsync(async () => { await CancelAndRefreshCalculatedData(); });
    }

    private async void BtnDisableLiveCalcuation_OnUnchecked(object sender, RoutedEventArgs e)
    {
        await ExceptionService.RetryOnTimeoutAsync(async () => { await CancelAndRefreshCalculatedData(); });
    }

    private void BtnOptimize_OnClick(object sender, RoutedEventArgs e)
    {
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }
        if (circuit.IsLocked == true)
        {
            EventsHelper.OnWriteMessageEvent($"Circuit \"{circuit.DisplayName}\" is locked. Unlock it before running commands.");
            return;
        }

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMOPTIMIZECIRCUITS\" )", true, false, false);
    }

    private async void MultiColumnComboBox_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
    {
        // A cleared selection leaves the current circuit as it is.
        if (e.AddedItems.Count == 0) { return; }

        if (e.AddedItems[0] is not Circuit circuit) { return; }

        // No event is raised when the selection already matches, which stops programmatic
        // selection during a refresh from raising it again.
        if (circuit.CircuitId == StaticRuntimeVars.CurrentCircuitId) return;

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;

        EventsHelper.RaiseControlUpdateRequiredEvent();
    }

    private void RelocateBranchButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }
        if (circuit.IsLocked == true)
        {
            EventsHelper.OnWriteMessageEvent($"Circuit \"{circuit.DisplayName}\" is locked. Unlock it before running commands.");
            return;
        }

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMRELOCATEBRANCH\" )", true, false, false);
    }

    private void RemoveBranchButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }
        if (circuit.IsLocked == true)
        {
            EventsHelper.OnWriteMessageEvent($"Circuit \"{circuit.DisplayName}\" is locked. Unlock it before running commands.");
            return;
        }

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITREMOVEBRANCH\" )", true, false, false);
    }

    private void BtnDrawCircuitPath_OnClick(object sender, RoutedEventArgs e)
    {
        if (MultiColumnComboBox.SelectedItem is not Circuit circuit) { return; }
        if (circuit.IsLocked == true)
        {
            EventsHelper.OnWriteMessageEvent($"Circuit \"{circuit.DisplayName}\" is locked. Unlock it before running commands.");
            return;
        }

        StaticRuntimeVars.CurrentCircuitId = circuit.CircuitId;
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMCIRCUITSCURRENTCIRCUIT\" \"\")", true, false, false);
        EventsHelper.OnSendStringToExecuteEvent("(command \"_AMUPDATECIRCUITPATH\" )", true, false, false);
    }

    private async void btnDisableConnectedDeviceListUpdates_Checked(object sender, RoutedEventArgs e)
    {
        await RefreshCircuitDevicesAsync(CancellationToken.None);

        RefreshCircuitList();
        // The flag is read from the button after the refresh, so updates stay on or off to match
        // the checked state whether checking or unchecking triggered it.
        EnableConnectedDeviceUpdates = !(btnDisableConnectedDeviceListUpdates.IsChecked ?? false);
    }

    private async void btnDisableConnectedDeviceListUpdates_Unchecked(object sender, RoutedEventArgs e)
    {
        await RefreshCircuitDevicesAsync(CancellationToken.None);

        RefreshCircuitList();
        EnableConnectedDeviceUpdates = !(btnDisableConnectedDeviceListUpdates.IsChecked ?? false);
    }
}
