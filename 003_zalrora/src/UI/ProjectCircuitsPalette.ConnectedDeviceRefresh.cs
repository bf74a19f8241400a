using jalnenex.SQL;
using jalnenex.workingdb;
using zalrora.Helpers;
using AlriMex.EntityCache.CircuitCalculations;
using zalrora.UI;
using zalrora.UI.Events;
using System.Windows.Controls;
using System.Windows.Threading;
using zalrora.Runtime;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace zalrora.UI
{
    public partial class ProjectCircuitsPalette : UserControl
    {
        // Cancel and refresh the connected SD list depending on the current state
        private async void BtnApplySDConfiguration_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The returned task is not awaited, so the try block only covers the synchronous
                // part up to the first await inside the refresh.
                CancelAndRefreshConnectedDevices();
            }
            catch
            {
            }
        }

        private async void BtnRefreshSd_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Guards against a second click starting an overlapping reorder while one is still
            // running.
            if (_isApplyingReorder) return;
            try
            {
                _isApplyingReorder = true;
                await ApplyReorderAsync();
            }
            finally
            {
                // Reset in finally so a failed reorder does not leave the button permanently
                // ignored.
                _isApplyingReorder = false;
            }
        }

        /// <summary>
        /// Get all devices including those from sub-circuits using the same logic as Calculate button
        /// </summary>
        private async Task<List<VwCircuitDeviceData>> GetAllCircuitDevicesRecursiveAsync(
           WorkingDbModel dbContext,
           Guid mainCircuitId,
           CancellationToken cancellationToken = default,
           HashSet<Guid> visited = null)
        {
            // The visited set is shared across the whole recursion, so a circuit reached by two
            // paths contributes its devices only once and cycles between linked circuits end.
            visited ??= new HashSet<Guid>();

            // Prevent infinite recursion
            if (visited.Contains(mainCircuitId))
                return new List<VwCircuitDeviceData>();

            // Marked before any awaits so that recursive calls started below already see this
            // circuit as visited.
            visited.Add(mainCircuitId);

            // 1. Load the main circuit
            var circuit = await dbContext.Circuits
            .FirstOrDefaultAsync(c => c.CircuitId == mainCircuitId, cancellationToken);

            // Falls back to "Unknown" when no circuit row matches the id; the device query below
            // still runs.
            string circuitName = circuit?.CircuitName ?? "Unknown";

            // 2. Load all devices of the circuit (with sub-parts)
            var deviceList = await dbContext.VwCircuitDeviceDatas
                .Where(v => v.CircuitId == mainCircuitId && !v.IsOrigin && !v.IsEol)
                .ToListAsync(cancellationToken);

            // Apply assembly logic to fill SubParts from the JSON-derived view rows.
            DataHelper.ApplyAssemblySubPartOverrides(deviceList);

            List<VwCircuitDeviceData> allDevices = new();
            allDevices.AddRange(deviceList);

            // Check which devices are connected to other circuits
            var circuitDeviceList = await dbContext.CircuitDevices
                .Where(v => v.CircuitId == mainCircuitId && !v.IsOrigin && !v.IsEol)
                .Include(x => x.DeviceTable)
                .ToListAsync(cancellationToken);

            var cache = SytaRa.DependencyInjection.ServiceLocator.GetService<AlriMex.EntityCache.Core.ICacheProvider>() 
                as AlriMex.EntityCache.Core.ProjectCache;

            // A device on this circuit feeds the circuits whose origin it is (by drawing and
            // entity handle); devices with no handle feed none.
            var devicesWithNextId = circuitDeviceList
                .Where(d => !string.IsNullOrEmpty(d.EntityHandle))
                .Select(d => (DeviceId: d.DeviceId, NextCircuitId: d.DrawingId, NextValveId: d.EntityHandle) )
                .ToList();

            foreach (var (DeviceId, NextCircuitId, NextValveId) in devicesWithNextId)
            {
                // Find all circuits with the same origin
                var relatedCircuitIds = cache?.GetCircuitsByOrigin(NextCircuitId, NextValveId)
                    .Where(x => x.CircuitId != mainCircuitId)
                    .Select(x => x.CircuitId)
                    .ToList() ?? new List<Guid>();

                // Load the whole sub-circuit recursively
                foreach (var subCircuitId in relatedCircuitIds)
                {
                    // recursion for each connected circuit
                    var subCircuitDevices = await GetAllCircuitDevicesRecursiveAsync(dbContext, subCircuitId, cancellationToken, visited);
                    // Sub-circuit devices are appended after the main circuit's devices, so the
                    // result keeps main-first, then depth-first order.
                    allDevices.AddRange(subCircuitDevices);
                }
            }

            return allDevices;
        }

        #region Cancellation of calculated data refresh

        /// <summary>
        /// Cancel pending recalculation and refresh the SD of the connected circuit devices
        /// depending on the current configuration
        /// </summary>
        private async Task CancelAndRefreshConnectedDevices()
        {
            // Cancelling the previous source stops a refresh still in flight, so only the newest
            // request completes; the old source is replaced, not disposed.
            if (_ctsCalculatedData != null)
            {
                _ctsCalculatedData.Cancel();
            }

            _ctsCalculatedData = new CancellationTokenSource();
            var token = _ctsCalculatedData.Token;

            // Awaited so the caller sees this refresh finish; an earlier cancelled refresh may
            // still be unwinding at this point.
            await UpdateAllTabElementsAsync(token);
        }
        #endregion Cancellation of calculated data refresh

        #region Context Menu

        #region Refresh
        #region Background Refresh    
        /// <summary>
        /// Refresh calculated fields in background (LineDataGrid fields and labels)
        /// </summary>
        private async void RefreshCalculatedFieldsInBackground()
        {
            try
            {
                await Task.Run(() =>
                {
                    try
                    {
                    }
                    catch (Exception)
                    {
                    }
                });
                // Runs after the background task on the captured UI context, so data sources are
                // refreshed on the UI thread.
                RefreshAllDatasources();
                EventsHelper.OnRefreshDeviceLabelsRequiredEvent(StaticRuntimeVars.CurrentCircuitId);
            }
            catch (Exception)
            {
            }
        }
        #endregion Background Refresh
        #endregion Refresh
        #endregion Context Menu
    }
}
