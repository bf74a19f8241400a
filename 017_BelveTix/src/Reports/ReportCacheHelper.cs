using jalnenex.workingdb;
using AlriMex.EntityCache;
using AlriMex.EntityCache.Core;
using SytaRa.DependencyInjection;

namespace BelveTix.Reports;

/// <summary>
/// Centralized helper for obtaining report cache instances.
/// Ensures consistent cache access patterns across report services.
/// </summary>
public static class ReportCacheHelper
{
    /// <summary>
    /// Gets the registered cache, which must already be initialized.
    /// Throws when no cache is registered or it has not been initialized.
    /// </summary>
    /// <param name="db">The WorkingDbModel the report is generated for.</param>
    /// <returns>An initialized ProjectCache instance.</returns>
    public static ProjectCache GetOrCreateReportCache(WorkingDbModel db)
    {
        // A provider registered under another ICacheProvider type yields null here and is reported
        // as unregistered.
        var coreCache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
        
        if (coreCache == null)
        {
            throw new InvalidOperationException(
                "No cache provider is registered. CacheService must be configured before reports are generated.");
        }

        // An uninitialized cache is refused rather than filled here, so reports never run against
        // a half-built project cache.
        if (!coreCache.IsInitialized)
        {
            throw new InvalidOperationException(
                "Cache is not initialized for this drawing. Re-scan the project before generating reports.");
        }

        return coreCache;
    }

    /// <summary>
    /// Tries to get an existing initialized cache without creating a new one.
    /// Use when cache is optional and reports can work without it.
    /// </summary>
    /// <returns>The cache if available and initialized, null otherwise.</returns>
    public static ProjectCache? TryGetCache()
    {
        var coreCache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
        
        // Returns null both when nothing is registered and when the cache is not yet initialized,
        // so callers cannot tell those two cases apart.
        return coreCache?.IsInitialized == true ? coreCache : null;
    }

}
