using Microsoft.EntityFrameworkCore.Diagnostics;
using AlriMex.EntityCache.Core;
using SytaRa.DependencyInjection;
using CircuitTools.Initialization;
using jalnenex.workingdb;

namespace CircuitTools.Data
{
    /// <summary>
    /// Holds one shared interceptor for all contexts, built lazily from the cache service.
    /// </summary>
    public static class CacheInterceptorProvider
    {
        private static CacheInvalidationInterceptor? _instance;
        private static readonly object _lock = new();
        private static bool _isRegistered = false;

        /// <summary>
        /// Register the cache invalidation interceptor globally for all DbContext instances.
        /// Call this once during application startup.
        /// </summary>
        public static void RegisterGlobalInterceptor()
        {
            StartupDiagnostics.Log("RegisterGlobalInterceptor: Entry");
            
            lock (_lock)
            {
                StartupDiagnostics.Log("RegisterGlobalInterceptor: Checking registration state");
                
                // Repeat calls return here, so the factory is handed to the registry at most once
                // per registration state.
                if (_isRegistered)
                {
                    StartupDiagnostics.Log("RegisterGlobalInterceptor: Already registered, returning");
                    return; // Already registered, don't register again
                }

                StartupDiagnostics.Log("RegisterGlobalInterceptor: Not registered, registering factory...");
                
                // Register a factory that will create the interceptor when first needed
                // This avoids initialization issues during early startup
                DbContextInterceptorRegistry.RegisterInterceptorFactory(GetOrCreateInterceptor);
                
                StartupDiagnostics.Log("RegisterGlobalInterceptor: Factory registered");

                // Mark as registered immediately
                _isRegistered = true;
            }
            
            StartupDiagnostics.Log("RegisterGlobalInterceptor: Exit");
        }
        
        /// <summary>
        /// Get or create the interceptor instance (lazy initialization)
        /// </summary>
        private static IInterceptor? GetOrCreateInterceptor()
        {
            // Lock-free fast path once the instance exists; the second check inside the lock stops
            // two threads from building separate interceptors.
            if (_instance != null)
            {
                return _instance;
            }
            
            lock (_lock)
            {
                if (_instance != null)
                {
                    return _instance;
                }
                
                // Now get the CacheInvalidationService - this should be initialized by now
                var cacheService = ServiceLocator.GetService<CacheInvalidationService>();
                // Nothing is cached on this path, so a later call retries once the service becomes
                // available; until then contexts are configured without invalidation.
                if (cacheService == null)
                {
                    // Return null if not available yet - the DbContext can be configured without the interceptor
                    return null;
                }
                
                _instance = new CacheInvalidationInterceptor(cacheService);
                return _instance;
            }
        }

        /// <summary>
        /// Resets the registration state
        /// </summary>
        internal static void Reset()
        {
            // Clears both fields together so a later registration builds a fresh interceptor. The
            // factory already given to the registry is not removed here.
            lock (_lock)
            {
                _instance = null;
                _isRegistered = false;
            }
        }
    }
}
