namespace AlriMex.EntityCache.CircuitCalculations;

using jalnenex.shared.interfaces;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using FireCAD.Logging;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

#region Public API

/// <summary>
/// Provides comprehensive device data for circuit devices by loading all needed
/// entities from cache in a single operation.
/// </summary>
public partial class CircuitDeviceDataProvider
{
    /// <summary>
    /// Gets device data for all circuit devices in the cache.
    /// </summary>
    public IEnumerable<CircuitDeviceData> GetAllDeviceData()
    {
        // Iteration is deferred, so the cache is read only while the caller enumerates. Changing
        // the cache mid-enumeration may fail, depending on how GetAll is implemented.
        foreach (var circuitDevice in projectCache.CircuitDevices.GetAll())
        {
            var data = GetDeviceData(circuitDevice.Entity.CircuitDeviceId);
            // Devices with no resolvable data are skipped, so the result can hold fewer items than
            // the cache.
            if (data != null)
                yield return data;
        }
    }
}
#endregion
