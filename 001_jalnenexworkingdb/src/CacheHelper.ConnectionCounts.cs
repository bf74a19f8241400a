

namespace jalnenex.workingdb;

/// <summary>
/// Cache helper for connection count querying without creating circular dependencies
/// </summary>
public static partial class CacheHelper
{
    /// <summary>
    /// Get circuit connection count from cache directly without going through DevicesRepository
    /// </summary>
    /// <param name="circuitId">Circuit ID</param>
    /// <returns>Connection count, returns 0 if no cache or circuit doesn't exist</returns>
    public static int GetCircuitConnectionCount(Guid circuitId)
    {
        try
        {
            var doc = ResolveServiceByName();
            if (doc == null) return 0;
            
            // The context type is found by its assembly-qualified name at run time, so this
            // assembly needs no compile-time reference to it; if the type or assembly cannot be
            // loaded, the lookup yields null and the count falls back to 0.
            var contextType = Type.GetType("jalnenex.workingdb.Context.AutoCadContext, belvetix");
            if (contextType == null) return 0;
            
            // The second constructor argument is passed as null; the constructor must accept the
            // resolved object plus one nullable argument, or the call throws and the catch returns
            // 0.
            var autoCadContext = Activator.CreateInstance(contextType, doc, null);
            if (autoCadContext == null) return 0;
            
            // The method is found by name only, so a second public overload with this name would
            // make the lookup throw, which also ends as 0.
            var method = contextType.GetMethod("GetCircuitConnectionCount");
            if (method == null) return 0;
            
            var result = method.Invoke(autoCadContext, new object[] { circuitId });
            // A non-int result, including null, is reported as 0, so callers cannot tell a failure
            // from a real zero count.
            return result is int count ? count : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Get device type connection count from cache directly without going through DevicesRepository
    /// </summary>
    /// <param name="drawingId">Drawing ID</param>
    /// <param name="entityHandle">Entity Handle</param>
    /// <returns>Connection count, returns 0 if no cache or device doesn't exist</returns>
    public static int GetDeviceTypeConnectionCount(Guid? drawingId, string entityHandle)
    {
        try
        {
            // A missing drawing or an empty handle returns 0 before any context work is done.
            if (!drawingId.HasValue || string.IsNullOrEmpty(entityHandle))
                return 0;
                
            var doc = ResolveServiceByName();
            if (doc == null) return 0;
            
            var contextType = Type.GetType("jalnenex.workingdb.Context.AutoCadContext, belvetix");
            if (contextType == null) return 0;
            
            var autoCadContext = Activator.CreateInstance(contextType, doc, null);
            if (autoCadContext == null) return 0;
            
            var method = contextType.GetMethod("GetDeviceTypeConnectionCount");
            if (method == null) return 0;
            
            var result = method.Invoke(autoCadContext, new object[] { drawingId, entityHandle });
            return result is int count ? count : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Get device type node (content) by assembly configuration ID
    /// </summary>
    /// <param name="assemblyConfigurationId">Assembly configuration ID</param>
    /// <returns>Device type node string, empty string if not found</returns>
    public static string GetDeviceTypeNode(Guid? assemblyConfigurationId)
    {
        try
        {
            if (!assemblyConfigurationId.HasValue)
                return string.Empty;

            var cache = ResolveServiceByName();
            if (cache == null) return string.Empty;

            // Find matching device type (by AssemblyConfiguration)
            var deviceType = cache.DeviceTypes.TryGetValue(assemblyConfigurationId.Value);
            if (deviceType == null) return string.Empty;

            // A found entry whose value or node is null still yields an empty string, never null.
            return deviceType.Value?.Node ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
