using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using BelveTix.Data.Interfaces;
using BelveTix.Reports;
using Microsoft.EntityFrameworkCore;

namespace BelveTix.Data.Repositories;

/// <summary>
/// Repository implementation for device location queries.
/// </summary>
public class DeviceLocationRepository : IDeviceLocationRepository
{
  /// <summary>
  /// Initializes a new instance of the DeviceLocationRepository class.
  /// </summary>
  public DeviceLocationRepository()
  {
  }

  /// <inheritdoc/>
  public List<DeviceLocationInfo> GetAddressableDevicesWithLocationInfo(
      WorkingDbModel db,
      Guid drawingGuid,
      CancellationToken cancellationToken = default)
  {
    cancellationToken.ThrowIfCancellationRequested();

    // Get shared ProjectCache for DynDeviceLabel generation
    var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);

    // Eager loading with Include to avoid N+1 queries
    var devices = db.EntitiesTables
        .Where(e => e.DrawingId == drawingGuid)
        .Include(e => e.DeviceTable) // Needed for PartNo, Description
        .Include(e => e.EntityPropertiesTables) // For Location property
        .Include(e => e.DeviceTypes) // For addressable check
        .ThenInclude(dt => dt.LimitType)
        .ToList();

    // Cancellation is checked only between stages, so a query that is already running is not
    // interrupted.
    cancellationToken.ThrowIfCancellationRequested();

    var results = new List<DeviceLocationInfo>();

    foreach (var device in devices)
    {
      // Check if device is addressable using EntitiesTable extension method
      bool isAddressable = device.DeviceTypes.Any(dt => dt.IsAddressableDevice());
      // Only devices with at least one addressable device type are kept, so a device with no
      // device types is always skipped.
      if (!isAddressable)
        continue;

      // Only the first Location property is used; if it is absent, LocationDescription stays null.
      var locationProperty = device.EntityPropertiesTables
          .FirstOrDefault(p => p.EntityPropertyName == ReportConstants.PROP_NAME_LOCATION);

      // Generate DynDeviceLabel using shared ProjectCache
      var deviceLabelData = projectCache.DeviceLabels.GenerateDeviceLabels(
          device.DrawingId,
          device.EntityHandle);

      // DeviceTable may be null, so PartNo, DefaultLayer and Description can each be null.
      results.Add(new DeviceLocationInfo
      {
        DrawingId = device.DrawingId,
        EntityHandle = device.EntityHandle,
        PartNo = device.DeviceTable?.PartNo,
        DeviceLabel = deviceLabelData?.DynDeviceLabel,
        DefaultLayer = device.DeviceTable?.DefaultLayer,
        Description = device.DeviceTable?.Description,
        LocX = device.LocX,
        LocY = device.LocY,
        LocationDescription = locationProperty?.EntityPropertyValue,
        IsAddressable = true
      });
    }

    cancellationToken.ThrowIfCancellationRequested();

    // Sorts by X first and uses Y only to break ties, so devices with the same X are ordered
    // bottom to top by Y. The result is a new list, and an empty drawing yields an empty list.
    return results.OrderBy(r => r.LocX).ThenBy(r => r.LocY).ToList();
  }
}
