using jalnenex.workingdb;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Device.Models;
using AlriMex.EntityCache.Core;

namespace BelveTix.Reports.Device
{
    /// <summary>
    /// Base class for device report services that provides shared functionality for data loading
    /// and assembly component handling.
    /// </summary>
    public class DeviceReportBase
    {
        protected readonly IDeviceReportRepository Repository;
        protected readonly AutocadDrawing.Interfaces.IDrawingFingerprintService Fingerprint;

        protected DeviceReportBase(IDeviceReportRepository repository, AutocadDrawing.Interfaces.IDrawingFingerprintService fingerprint)
        {
            Repository = repository ?? throw new ArgumentNullException(nameof(repository));
            Fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        }

        /// <summary>
        /// Loads the device rows and, when requested, their assembly components.
        /// </summary>
        protected (List<DeviceReportRow> devices, List<DeviceReportRow>? assemblies, Dictionary<string, List<DeviceReportRow>> assembliesByDeviceId) GetReportData(WorkingDbModel db, ProjectCache projectCache, DeviceReportQueryOptions queryOptions, DeviceReportFormattingOptions formattingOptions)
        {
            // Get device data
            var deviceData = Repository.GetDevicesForReport(db, projectCache, queryOptions);

            // Get assembly component data with conditional loading strategy
            List<DeviceReportRow>? assemblyData = null;
            // The dictionary is never null: it stays empty unless interleaved loading runs.
            var assemblyDataByDeviceId = new Dictionary<string, List<DeviceReportRow>>();
            if (formattingOptions.IncludeAssemblyComponents)
            {
                // When components are placed last, the dictionary stays empty and only the flat
                // list is filled. When interleaving, both are filled from the same query.
                if (formattingOptions.PlaceAssemblyComponentsLast)
                {
                    // When placing components last, load them as a separate group (backward compatible)
                    assemblyData = Repository.GetAssemblyComponentsForReport(db, projectCache, queryOptions);
                }
                else
                {
                    // When interleaving, load components for specific devices
                    var deviceIds = deviceData.Select(d => d.EntityHandle).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
                    // If no device has a handle, no component query runs and assemblyData stays
                    // null, even though components were requested.
                    if (deviceIds.Any())
                    {
                        // Handles are deduplicated and blank ones dropped before the lookup, so
                        // the keys are device entity handles.
                        assemblyDataByDeviceId = Repository.GetAssemblyComponentsByDeviceIdForReport(db, projectCache, queryOptions, deviceIds);

                        // Also maintain a flattened list for compatibility with existing formatting logic
                        assemblyData = assemblyDataByDeviceId.Values.SelectMany(components => components).ToList();
                    }
                }
            }

            return (deviceData, assemblyData, assemblyDataByDeviceId);
        }


    }
}
