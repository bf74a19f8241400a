using AlriMex.EntityCache.Core;
using BelveTix.Reports.Device.Models;
using jalnenex.workingdb;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Defines the contract for device report repository operations.
    /// </summary>
    public interface IDeviceReportRepository
    {
        /// <summary>
        /// Gets device data for reports grouped by DeviceId, Description, and SubDescription.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="projectCache">The project cache for device metadata lookup.</param>
        /// <param name="options">The device report query options.</param>
        /// <returns>A list of device report rows.</returns>
        List<DeviceReportRow> GetDevicesForReport(WorkingDbModel db, ProjectCache projectCache, DeviceReportQueryOptions options);

        /// <summary>
        /// Gets assembly component data for reports grouped by DeviceId, Description, and SubDescription.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="projectCache">The project cache for device metadata lookup.</param>
        /// <param name="options">The device report query options.</param>
        /// <returns>A list of device report rows for assembly components.</returns>
        List<DeviceReportRow> GetAssemblyComponentsForReport(WorkingDbModel db, ProjectCache projectCache, DeviceReportQueryOptions options);

        /// <summary>
        /// Gets assembly component data for reports grouped by parent device grouping key.
        /// The key matches the Item column in device data (mapped via GetReportRowGroupingKey).
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="projectCache">The project cache for device metadata lookup.</param>
        /// <param name="options">The device report query options.</param>
        /// <returns>A dictionary mapping parent grouping keys to their assembly components.</returns>
        Dictionary<string, List<DeviceReportRow>> GetAssemblyComponentsByDeviceIdForReport(WorkingDbModel db, ProjectCache projectCache, DeviceReportQueryOptions options,List<string> deviceIds);
    }
}
