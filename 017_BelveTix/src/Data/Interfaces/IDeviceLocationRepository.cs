using jalnenex.workingdb;

namespace BelveTix.Data.Interfaces;

/// <summary>
/// Repository interface for retrieving device location information for Graph API export.
/// </summary>
public interface IDeviceLocationRepository
{
    /// <summary>
    /// Retrieves all addressable devices with their complete location information from the database.
    /// </summary>
    /// <param name="db">Database context containing the data</param>
    /// <param name="drawingGuid">Drawing GUID to filter devices by project</param>
    /// <param name="cancellationToken">Token for cancellation support</param>
    /// <returns>List of addressable devices with complete location information including locations, panels, and addresses</returns>
    List<DeviceLocationInfo> GetAddressableDevicesWithLocationInfo(
        WorkingDbModel db,
        Guid drawingGuid,
        CancellationToken cancellationToken = default);
}
