/*
 * Refreshes the palette's calculation tab for the circuit whose id is in
 * StaticRuntimeVars.CurrentCircuitId. It clears the previous results on the UI thread, opens a
 * working-database context and loads the circuit with its limits, limit types and devices. It then
 * builds a CircuitLimitsSummary through LiveDataHelper and binds it, with the device rows, to the
 * grids. Device rows come from the ProjectCache when that cache is initialized, and from a SQL
 * helper otherwise. UI properties and controls are set inside Dispatcher.InvokeAsync, while the
 * database awaits run outside it.
 */
#nullable disable

using System.Collections;
using System.Windows;
using System.Windows.Controls;
using jalnenex.projectdb;
using jalnenex.SQL;
using jalnenex.workingdb;
using Circuit = jalnenex.workingdb.Circuit;
using AlriMex.EntityCache.CircuitCalculations;
using zalrora;
using AlriMex;
using AlriMex.Assistant.Contract;
using AlriMex.EntityCache.Core;
using AlriMex.Infrastructure.Database;
using SytaRa.DependencyInjection;
using SytaRa.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Licensing;
using Telerik.Windows.Controls;
using Window = System.Windows.Window;
using jalnenex.Data;
using zalrora.Runtime;

namespace zalrora.UI;

public partial class ProjectCircuitsPalette : UserControl
{
    /// <summary>
    /// The token lets a newer refresh cancel this one. A cancelled run exits without touching the
    /// results. The finally block collapses the progress bar on every path, including the early
    /// return.
    /// </summary>
    private async Task UpdateAllTabElementsAsync(CancellationToken token)
    {
        // These flags record which report features the current circuit asks for, and they are set
        // only inside the calculations branch below.
        var updateEveryThing = false;
        var updateConnectivity = false;
        try
        {
            try
            {
                // There is nothing to refresh without a local project file or before the control
                // is loaded. The finally block still runs and collapses the progress bar.
                if (zalrora.Runtime.Project.LocalProjectFilePath == null || !IsLoaded)
                {
                    return;
                }
                // The progress bar is shown before any database work starts.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    this.ProgressBarGraphPanel.Visibility = Visibility.Visible;
                    this.ProgressBarGraph.IsEnabled = true;
                });
                // The previous circuit's rows and summary are cleared and both expanders collapsed
                // first, so an empty or failed load does not leave old results showing.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    this.DynCircuitDeviceDatas = new List<VwCircuitDeviceDataT5>();
                    this.CircuitLimitsSummary = new zalrora.Runtime.CircuitLimitsSummary();
                    if (this.exCalcs != null)
                        this.exCalcs.IsExpanded = false;
                    if (this.exDbLoss != null)
                        this.exDbLoss.IsExpanded = false;
                });
                // Cancellation is checked only here and after the context closes; the awaited
                // loads also receive the token. Any OperationCanceledException lands in the catch
                // below, which leaves the panel to the newer refresh that superseded this one.
                token.ThrowIfCancellationRequested();
                updateEveryThing = false;
                updateConnectivity = false;
                // The context is scoped to this refresh and is disposed before the grids are
                // rebound, so the grids receive in-memory objects rather than queries.
                using (WorkingDbModel context = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    // The long timeout applies to every load below, several of which read whole
                    // tables such as LimitTypes and VwCircuitDeviceDatas.
                    DatabaseTimeoutConfig.SetContextTimeout(context, TimeoutType.Long);

                    // If no row matches the current id, the whole block is skipped and the grids
                    // are bound to the empty list set above.
                    Circuit currentCircuit = await context.Circuits.FirstOrDefaultAsync(p => p.CircuitId == StaticRuntimeVars.CurrentCircuitId, token);

                    if (currentCircuit != null)
                    {
                        // Each load step is preceded by another dispatcher call that keeps the
                        // progress panel visible and enabled.
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            this.ProgressBarGraphPanel.Visibility = Visibility.Visible;
                            this.ProgressBarGraph.IsEnabled = true;
                        });
                        // LoadAsync fills the context's change tracker, so the limits, limit
                        // types, circuit row and devices become available to later queries and
                        // navigation properties on this same context.
                        await context.CircuitLimits.Where(p => p.CircuitId == currentCircuit.CircuitId).LoadAsync(token);
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            this.ProgressBarGraphPanel.Visibility = Visibility.Visible;
                            this.ProgressBarGraph.IsEnabled = true;
                        });
                        await context.LimitTypes.LoadAsync(token);
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            this.ProgressBarGraphPanel.Visibility = Visibility.Visible;
                            this.ProgressBarGraph.IsEnabled = true;
                        });
                        await context.Circuits.Where(p => p.CircuitId == currentCircuit.CircuitId).LoadAsync(token);
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            this.ProgressBarGraphPanel.Visibility = Visibility.Visible;
                            this.ProgressBarGraph.IsEnabled = true;
                        });
                        // Devices are loaded together with their EntitiesTable and DeviceTable
                        // rows through Include.
                        await context.CircuitDevices.Where(p => p.CircuitId == currentCircuit.CircuitId)
                            .Include<CircuitDevice, EntitiesTable>(p => p.EntitiesTable)
                            .Include(p => p.DeviceTable).LoadAsync(token);
                        await context.VwCircuitDeviceDatas.LoadAsync(token);

                        // First throws if Options is empty, and that exception lands in the catch
                        // below, which clears the panel. A null Units is treated as 0.
                        var units = context.Options.First().Units ?? 0;
                        CircuitUnits2 u = CircuitUnits2.Imperial;
                        // Codes 0 to 3 and any unknown code map to Imperial, while 4 to 6 map to
                        // Metric. For example, Units 5 gives Metric and Units 9 gives Imperial.
                        switch (units)
                        {
                            case 0:
                                u = CircuitUnits2.Imperial;
                                break;
                            case 1:
                                u = CircuitUnits2.Imperial;
                                break;
                            case 2:
                                u = CircuitUnits2.Imperial;
                                break;
                            case 3:
                                u = CircuitUnits2.Imperial;
                                break;
                            case 4:
                                u = CircuitUnits2.Metric;
                                break;
                            case 5:
                                u = CircuitUnits2.Metric;
                                break;
                            case 6:
                                u = CircuitUnits2.Metric;
                                break;
                            default:
                                u = CircuitUnits2.Imperial;
                                break;
                        }
                        zalrora.Runtime.CircuitLimitsSummary circuitLimitsSummary = new zalrora.Runtime.CircuitLimitsSummary();
                        // The cache is used only if the registered provider is a ProjectCache that
                        // has finished initializing. Otherwise cachedSummary stays null and is
                        // passed on as null.
                        ProjectCache projectCache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
                        CircuitSummary cachedSummary = null;
                        if (projectCache != null && projectCache.IsInitialized)
                            cachedSummary = projectCache.CircuitSummary.GetCircuitSummary(currentCircuit.CircuitId);
                        // The recursive device list feeds both the per-limit grouping and the
                        // basic summary.
                        List<VwCircuitDeviceData> circuitDevices = await this.GetAllCircuitDevicesRecursiveAsync(context, currentCircuit.CircuitId, token);
                        foreach (var group in circuitDevices.GroupBy(p => p.LimitId).ToList())
                        {
                            // FirstOrDefaultAsync yields null when no limit type matches the
                            // group's LimitId.
                            string name = await context.LimitTypes.Where(p => p.TypeId == group.Key).Select(p => p.TypeName)
                                .FirstOrDefaultAsync(token);
                        }
                        // The basic summary is filled before any optional step, and the later
                        // calls pass the same summary object by ref.
                        LiveDataHelper.GetBasicCircuitSummaryInfo(ref circuitLimitsSummary, currentCircuit, circuitDevices, cachedSummary, (int)u);
                        // Detailed calculations run only when the palette instance enables them
                        // and the circuit is in at least one report. A null
                        // IncludeInDecibelLossReport counts as false.
                        if (ProjectCircuitsPalette.Instance.EnableCalculations && (currentCircuit.GenerateCircuitReport || currentCircuit.IncludeInDecibelLossReport.GetValueOrDefault()))
                        {
                            await this.Dispatcher.InvokeAsync(() =>
                            {
                                this.ProgressBarGraphPanel.Visibility = Visibility.Visible;
                                this.ProgressBarGraph.IsEnabled = true;
                            });
                            if (projectCache != null && projectCache.IsInitialized)
                            {
                                // With the cache, the cached device data is converted to the T5
                                // row type. Without it, the rows are read through DataHelper on
                                // this context.
                                List<VwCircuitDeviceDataT5> cachedDevices = ConvertCircuitDeviceDataToVwT5(projectCache.CircuitDeviceData.GetCircuitDevices(currentCircuit.CircuitId));
                                this.DynCircuitDeviceDatas = await Task.Run<List<VwCircuitDeviceDataT5>>(() => cachedDevices, token);
                            }
                            else
                                this.DynCircuitDeviceDatas = await DataHelper.GetCircuitDeviceDataExtSqlAsync(context, currentCircuit.CircuitId, token);

                            // The summary is passed again with the detailed rows, through the
                            // overload that takes neither the cached summary nor the unit code.
                            LiveDataHelper.GetBasicCircuitSummaryInfo(ref circuitLimitsSummary, currentCircuit, this.DynCircuitDeviceDatas);
                            if (currentCircuit.GenerateCircuitReport)
                            {
                                updateEveryThing = true;
                            }
                            bool? nullable = currentCircuit.IncludeInDecibelLossReport;
                            if (nullable.GetValueOrDefault())
                            {
                                updateConnectivity = true;
                            }
                        }
                        // Lump-sum figures use the same report condition under a separate switch
                        // and draw on the cached summary, which is null when the cache is not
                        // ready.
                        if (ProjectCircuitsPalette.Instance.EnableLumpSumCalculations && (currentCircuit.GenerateCircuitReport || currentCircuit.IncludeInDecibelLossReport.GetValueOrDefault()))
                        {
                            LiveDataHelper.GetBasicCircuitSummaryInfo(ref circuitLimitsSummary, currentCircuit, cachedSummary);
                        }
                        // The summary is published on the UI thread only after every earlier step
                        // succeeds, replacing the empty one set at the start.
                        await this.Dispatcher.InvokeAsync(() => { this.CircuitLimitsSummary = circuitLimitsSummary; });
                    }
                }
                token.ThrowIfCancellationRequested();
                await this.Dispatcher.InvokeAsync(() =>
                {
                    // Both grids are bound to the same list instance.
                    this.RadGridViewVoltageDrop.ItemsSource = this.DynCircuitDeviceDatas;
                    this.RadGridViewPowerLoss.ItemsSource = this.DynCircuitDeviceDatas;
                });
                await this.Dispatcher.InvokeAsync(() =>
                {
                    // ItemsSource is cleared first, so the grid drops its old source before
                    // receiving a fresh one-element array that holds the summary.
                    this.RadCircuitLimitsSummary.ItemsSource = null;
                    this.RadCircuitLimitsSummary.ItemsSource = new object[1]
                    {
                        this.CircuitLimitsSummary
                    };
                });
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, is swallowed here; the panel shows empty
                // results rather than partial ones, unless a newer refresh now owns it.
                if (token.IsCancellationRequested)
                    return;
                // This is the same reset as before the loads: a new empty list and summary, and
                // both expanders collapsed.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    this.DynCircuitDeviceDatas = new List<VwCircuitDeviceDataT5>();
                    this.CircuitLimitsSummary = new zalrora.Runtime.CircuitLimitsSummary();
                    if (this.exCalcs != null)
                        this.exCalcs.IsExpanded = false;
                    if (this.exDbLoss != null)
                        this.exDbLoss.IsExpanded = false;
                });
            }
        }
        finally
        {
            // Because this runs after every exit path, the progress panel is collapsed and
            // disabled whether the refresh succeeded, failed, was cancelled or returned early.
            await this.Dispatcher.InvokeAsync(() =>
            {
                this.ProgressBarGraphPanel.Visibility = Visibility.Collapsed;
                this.ProgressBarGraph.IsEnabled = false;
            });
        }
    }
}
