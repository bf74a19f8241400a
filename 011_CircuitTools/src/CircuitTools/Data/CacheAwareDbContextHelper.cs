using System;
using AlriMex.EntityCache.Core;
using SytaRa.DependencyInjection;
using jalnenex.workingdb;
using jalnenex.projectdb;
using AlriMex.Infrastructure.Database;

namespace CircuitTools.Data
{
    /// <summary>
    /// Helper class to create DbContext instances with cache invalidation
    /// </summary>
    public static class CacheAwareDbContextHelper
    {
        /// <summary>
        /// Creates a new WorkingDbModel context with cache invalidation enabled
        /// </summary>
        public static CacheAwareDbContext CreateContext()
        {
            // Create the context with cache invalidation interceptor
            var context = new jalnenex.workingdb.WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));

            // Register with cache invalidation service if available
            IDisposable? disposableToken = null;
            // When no cache service is registered the context still opens, just without
            // invalidation, and the token stays null.
            var cacheService = ServiceLocator.GetService<CacheInvalidationService>();
            if (cacheService != null)
            {
                disposableToken = cacheService.HookDbContext(context);
            }

            // The wrapper owns both objects; callers dispose it rather than the inner context so
            // the hook is released too.
            return new CacheAwareDbContext(context, disposableToken);
        }

        /// <summary>
        /// A wrapper that holds both the context and the invalidation token
        /// </summary>
        public class CacheAwareDbContext : IDisposable
        {
            private readonly WorkingDbModel _dbContext;
            private readonly IDisposable? _invalidationToken;

            internal CacheAwareDbContext(WorkingDbModel dbContext, IDisposable? token)
            {
                _dbContext = dbContext;
                _invalidationToken = token;
            }

            public WorkingDbModel DbContext => _dbContext;

            public void Dispose()
            {
                // The hook is released before the context it watches is disposed; a null token is
                // skipped.
                _invalidationToken?.Dispose();
                _dbContext.Dispose();
            }
        }
    }
}
