using Microsoft.EntityFrameworkCore.Diagnostics;
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Registry for DbContext interceptor factories.
    /// Allows automatic injection of interceptors when DbContext instances are created.
    /// </summary>
    public static class DbContextInterceptorRegistry
    {
        private static readonly List<Func<IInterceptor>> _interceptorFactories
            = new List<Func<IInterceptor>>();

        private static readonly object _lock = new object();

        /// <summary>
        /// Registers a factory function that creates interceptors for each DbContext instance
        /// </summary>
        public static void RegisterInterceptorFactory(Func<IInterceptor> factory)
        {
            if (factory == null)
                throw new ArgumentNullException(nameof(factory));

            lock (_lock)
            {
                // Factories run in the order they were registered. The same factory can be added
                // more than once and then yields duplicate interceptors.
                _interceptorFactories.Add(factory);
            }
        }

        /// <summary>
        /// Creates interceptors from all registered factories
        /// </summary>
        internal static IEnumerable<IInterceptor> CreateInterceptors()
        {
            // Each call returns a new list from fresh factory calls. Holding the lock stops
            // registrations from changing the list while it is being enumerated.
            lock (_lock)
            {
                var interceptors = new List<IInterceptor>();
                foreach (var factory in _interceptorFactories)
                {
                    try
                    {
                        var interceptor = factory();
                        // Factories that throw or return null are skipped, so one faulty factory
                        // does not block the others.
                        if (interceptor != null)
                            interceptors.Add(interceptor);
                    }
                    catch
                    {
                        // Skip if factory throws
                    }
                }
                return interceptors;
            }
        }

        /// <summary>
        /// Clears all registered interceptor factories
        /// </summary>
        internal static void ClearInterceptorFactories()
        {
            lock (_lock)
            {
                _interceptorFactories.Clear();
            }
        }
    }
}
