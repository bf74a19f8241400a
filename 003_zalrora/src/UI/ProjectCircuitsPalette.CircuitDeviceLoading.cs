/*
 * Loads the devices of the selected circuit from the working database into the palette and keeps
 * the UI in step with that load. Picking a circuit in the combo box stores its id in
 * StaticRuntimeVars.CurrentCircuitId, sets the circuit name and origin warning, then starts
 * refreshes without awaiting them. RefreshCircuitDevicesAsync saves pending edits, replaces the
 * shared _formContext, queries the devices by MasterSequence and rebuilds the device tree through
 * the dispatcher, showing a progress bar while it works. RefreshAllDataSourcesAndCircuitLabels
 * renumbers branches on that tree and saves through the same _formContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using zalrora.Runtime;
using jalnenex.workingdb;
using Circuit = jalnenex.workingdb.Circuit;
using jalnenex.projectdb;
using jalnenex.Data;
using SytaRa.Logging;
using AlriMex.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;
using Telerik.Windows.Controls;

namespace zalrora.UI;

public partial class ProjectCircuitsPalette : UserControl
{
    #region Shared state & lifecycle

    /// <summary>
    /// A superseded refresh throws OperationCanceledException, which the catch below turns into a
    /// silent return so the newer refresh owns the grid and tree.
    /// </summary>
    private async Task RefreshCircuitDevicesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // With no local project file or an unloaded control nothing is queried, but the
            // finally block still hides the progress bar.
            if (Project.LocalProjectFilePath != null && IsLoaded)
            {
                // 1. Show loading indicator
                await Dispatcher.InvokeAsync(() =>
                {
                    ProgressBarGraphPanel2.Visibility = Visibility.Visible;
                    ProgressBarGraph2.IsEnabled = true;
                });

                // 2. Clear UI on UI thread
                await Dispatcher.InvokeAsync(() =>
                {
                    // Clearing first means the previous circuit's devices are not shown while the
                    // new query runs.
                    CircuitDevices = new List<CircuitDevice>();
                    CircuitName = null;
                    RebuildDeviceTree();
                });

                // 3. Stop if this refresh has been superseded
                cancellationToken.ThrowIfCancellationRequested();

                // 4. Recreate context (async version)
                if (_formContext == null)
                {
                    // The context is created lazily on the first refresh;
                    // RefreshAllDataSourcesAndCircuitLabels returns early while it is still null.
                    _formContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                }

                // A long timeout covers both the save of pending edits and the multi-include
                // device query.
                DatabaseTimeoutConfig.SetContextTimeout(_formContext, TimeoutType.Long);
                try
                {
                    // The save runs only when tracked entities changed and is passed the same
                    // token, so a cancelled save lands in the catch below and is logged.
                    if (_formContext.ChangeTracker.HasChanges())
                        await _formContext.SaveChangesAsync(cancellationToken);
                }
                catch (Exception e)
                {
                    ErrorLogger.LogException(e, nameof(ProjectCircuitsPalette));
                }
                // The context is replaced after every refresh so the device query reads fresh rows
                // rather than entities tracked from the previous circuit; a failed save is logged
                // above and its edits are lost with the old context.
                _formContext.Dispose();
                _formContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));

                DatabaseTimeoutConfig.SetContextTimeout(_formContext, TimeoutType.Long);
                // 5. Show loading indicator again
                await Dispatcher.InvokeAsync(() =>
                {
                    ProgressBarGraphPanel2.Visibility = Visibility.Visible;
                    ProgressBarGraph2.IsEnabled = true;
                });

                // 6. Async database queries
                var deviceList = await _formContext.CircuitDevices
                    .Where(cd => cd.CircuitId == StaticRuntimeVars.CurrentCircuitId)
                    .Include(cd => cd.EntitiesTable)
                    .Include(cd => cd.VwCircuitDeviceData)
                    .Include(cd => cd.DeviceTable)
                    .OrderBy(cd => cd.MasterSequence)
                    .ToListAsync(cancellationToken);

                // Each device arrives with its entities, view data and device rows already loaded,
                // ordered by MasterSequence.
                CircuitDevices = deviceList;

                // CircuitName becomes null when no circuit row matches the current id.
                CircuitName = (await _formContext.Circuits.FirstOrDefaultAsync(c => c.CircuitId == StaticRuntimeVars.CurrentCircuitId, cancellationToken))?.DisplayName;

                cancellationToken.ThrowIfCancellationRequested();

                // Populate the label on the UI thread
                await Dispatcher.InvokeAsync(() => RebuildDeviceTree());
            }
        }
        catch (Exception ex)
        {
            // 7. On error, clear grid and tree; a superseded refresh leaves them to the newer one
            if (cancellationToken.IsCancellationRequested)
                return;
            // On any non-cancelled failure the palette falls back to the same empty state as the
            // start of the refresh.
            await Dispatcher.InvokeAsync(() =>
            {
                CircuitDevices = new List<CircuitDevice>();
                CircuitName = null;
                RebuildDeviceTree();
            });
        }
        finally
        {
            // 8. Hide loading indicator
            await Dispatcher.InvokeAsync(() =>
            {
                // This runs on success, failure and cancellation alike.
                ProgressBarGraphPanel2.Visibility = Visibility.Collapsed;
                ProgressBarGraph2.IsEnabled = false;
            });
        }
    }

    private async void MultiColumnComboBox_SelectionChanged(object sender, SelectionChangeEventArgs e)
    {
        MultiColumnComboBox.CloseDropDown();
        CircuitName = null;
        // Both values are cleared first, so a selection that is not a Circuit leaves them empty.
        OriginWarning = null;   // <-- clear before new selection is applied

        if (MultiColumnComboBox.SelectedItem is Circuit selectedCircuit)
        {
            // The device query reads this shared static id, so it must be set before the refreshes
            // start.
            StaticRuntimeVars.CurrentCircuitId = selectedCircuit.CircuitId;
            CircuitName = selectedCircuit?.DisplayName;
            OriginWarning = BuildOriginWarning(selectedCircuit);
        }

        // IMPORTANT: Must be fire-and-forget.
        // This handler runs on the dispatcher; not awaiting the refreshes
        // lets it return immediately.

        try
        {
            // Each refresh start has its own empty catch, so a failure in the first does not stop
            // the second.
            CancelAndRefreshConnectedDevices();
        }
        catch
        {
        }

        try
        {
            CancelAndRefreshCalculatedData();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Nothing is saved when there is no context, the tree is empty, or the selected circuit is
    /// locked.
    /// </summary>
    private async Task RefreshAllDataSourcesAndCircuitLabels()
    {
        try
        {
            if (_formContext == null || DeviceTreeRoots == null || DeviceTreeRoots.Count == 0 || SelectedCircuitIsLocked())
                return;

            // Branch numbers are written onto the tracked device entities, which the save below
            // persists.
            BranchNumbering.ApplyToDevices(DeviceTreeRoots);

            if (_formContext.ChangeTracker.HasChanges())
                await _formContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, nameof(ProjectCircuitsPalette));
        }


    }

    #endregion

    #region Connected Devices

    /// <summary>
    /// Holds one protocol entry: its id, protocol number, polarity flag, sequence, resistance per
    /// kilometre and loop-isolator flag; the nullable fields may be unset.
    /// </summary>
    private struct ProtocolRow
    {
        public Guid? ProtocolId;
        public int? Protocol;
        public bool IsPolarity;
        public int sequence;
        public decimal? ResistanceOhmsPerKm;
        public bool? IsLoopIsolatorProtocol;
    }



    #endregion
}
