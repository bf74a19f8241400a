using Serilog;

namespace jalnenex.workingdb;

/// <summary>
/// Static access to cached lookup data held by the working data cache
/// service, which is resolved at runtime and called late-bound.
/// Always fail-safe — exceptions are swallowed and default values
/// are returned so that CacheHelper never crashes the caller.
/// </summary>
public static partial class CacheHelper
{
    /// <summary>
    /// Returns the allowed cable area for a segment.
    /// Returns null when the working cache is not available
    /// or the lookup fails.
    /// </summary>
    public static decimal? GetAllowedCableArea(Guid segmentId)
    {
        try
        {
            dynamic cache = ResolveServiceByName();
            if (cache == null) return null;

            // A missing member on the resolved cache throws a runtime binder exception at this
            // call; the bare catch turns it into null, so these area lookups log nothing.
            dynamic segment = cache.Segments.GetSegment(segmentId);
            return (decimal?)segment.AllowedCableArea;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the total cable area of a segment
    /// from the in-memory cache.
    /// </summary>
    public static decimal? GetTotalCableArea(Guid segmentId)
    {
        try
        {
            dynamic cache = ResolveServiceByName();
            if (cache == null) return null;

            dynamic segment = cache.Segments.GetSegment(segmentId);
            return (decimal?)segment.TotalCableArea;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the DeviceTable row for the specified device.
    /// Returns null when not found or the cache is not loaded.
    /// </summary>
    public static DeviceTable? GetDeviceTable(Guid deviceId)
    {
        try
        {
            dynamic cache = ResolveServiceByName();
            if (cache == null) return null;

            dynamic? entry = cache.Devices.GetDeviceTable(deviceId);
            // The null-conditional on entry makes an unknown device return null instead of
            // throwing, so only real lookup failures reach the warning log.
            return (DeviceTable?)entry?.DeviceTable;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CacheHelper] Failed to get DeviceTable for Id={Id}", deviceId);
            return null;
        }
    }

    /// <summary>
    /// Returns the identity DeviceTable for a device type and the
    /// placed device configuration.
    /// Returns null when deviceTypeId is null, no match is found,
    /// or the cache is not loaded.
    /// </summary>
    public static DeviceTable? GetIdentityDeviceTable(
        Guid?        deviceTypeId,
        DeviceTable? placedDeviceTable)
    {
        try
        {
            // Checked before resolving the cache so a missing type id never costs a service lookup
            // and never logs a warning.
            if (!deviceTypeId.HasValue) return null;

            dynamic cache = ResolveServiceByName();
            if (cache == null) return null;

            // The typed null (DeviceTable?)null would make no difference here; deviceTypeId is
            // passed as a boxed Guid after the HasValue check, so late binding selects the
            // overload at runtime from these argument types.
            return (DeviceTable?)cache.GetIdentityDeviceTable(
                deviceTypeId,
                placedDeviceTable);
        }
        catch (Exception ex)
        {
            Log.Warning(ex,
                "[CacheHelper] GetIdentityDeviceTable: failed for DeviceTypeId={DeviceTypeId}",
                deviceTypeId);
            return null;
        }
    }

    /// <summary>
    /// Returns the effective sub-part DeviceTable for a device type.
    /// Returns null when deviceTypeId is null, no matching DeviceTable exists,
    /// or the cache is not loaded.
    /// </summary>
    public static DeviceTable? GetEffectiveSubPartDeviceTable(Guid? deviceTypeId)
    {
        try
        {
            if (!deviceTypeId.HasValue) return null;

            dynamic cache = ResolveServiceByName();
            if (cache == null) return null;

            // The explicit (DeviceTable?)null cast gives the runtime binder a type for the second
            // argument; an untyped null could match several overloads and fail to bind, which ends
            // in the catch and returns null.
            return (DeviceTable?)cache.GetEffectiveSubPartDeviceTable(
                deviceTypeId,
                (DeviceTable?)null);
        }
        catch (Exception ex)
        {
            Log.Warning(ex,
                "[CacheHelper] GetEffectiveSubPartDeviceTable: failed for DeviceTypeId={DeviceTypeId}",
                deviceTypeId);
            return null;
        }
    }
}
