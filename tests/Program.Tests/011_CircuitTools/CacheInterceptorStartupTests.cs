using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using CircuitTools.Data;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SytaRa.DependencyInjection;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

[Collection("Cache in the service locator")]
public class CacheInterceptorStartupTests
{
    [Fact]
    public void The_start_hands_the_cache_interceptor_to_each_working_database_context()
    {
        // The start's RegisterFeatures step: once the cache service is there, every working
        // database context opened afterwards invalidates the cache on save.
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration { PreloadAllEntities = false }));
        ServiceLocator.RegisterInstance(new CacheInvalidationService(cache));
        try
        {
            CacheInterceptorProvider.RegisterGlobalInterceptor();
            var options = new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite("Data Source=:memory:").Options;
            using var context = new ConfiguringModel(options);
            var interceptors = context.Configure(options).FindExtension<CoreOptionsExtension>()!.Interceptors;
            Assert.Contains(interceptors!, i => i is CacheInvalidationInterceptor);
        }
        finally
        {
            // Later contexts in other tests get no interceptor again.
            ServiceLocator.RegisterInstance<CacheInvalidationService>(null!);
            CacheInterceptorProvider.Reset();
        }
    }

    /// <summary>Runs the context's own OnConfiguring on its options, without building its model.</summary>
    private sealed class ConfiguringModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        public DbContextOptions Configure(DbContextOptions<WorkingDbModel> given)
        {
            var builder = new DbContextOptionsBuilder<WorkingDbModel>(given);
            OnConfiguring(builder);
            return builder.Options;
        }
    }
}
