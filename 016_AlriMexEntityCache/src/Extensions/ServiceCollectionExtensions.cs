using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;

namespace AlriMex.EntityCache.Extensions;

/// <summary>
/// Extension methods for registering cache services with DI container
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Add AlriMex entity cache services to the DI container
    /// </summary>
    public static IServiceCollection AddAlriMexEntityCache(
        this IServiceCollection services,
        Action<CacheConfiguration>? configureOptions = null)
    {
        // Register configuration
        if (configureOptions != null)
        {
            // Only the caller's action configures the options; no defaults are applied beforehand
            // other than the property initializers.
            services.Configure(configureOptions);
        }
        else
        {
            // Registering an empty configure action still sets up the options for
            // CacheConfiguration, so resolving the options gets default values instead of nothing.
            services.Configure<CacheConfiguration>(_ => { });
        }

        // Register cache provider as singleton (shared cache instance)
        services.AddSingleton<ICacheProvider, ProjectCache>();

        // Register ProjectCache directly for cases where concrete type is needed
        services.AddSingleton<ProjectCache>(sp => (ProjectCache)sp.GetRequiredService<ICacheProvider>());

        // Register label generators as transient
        services.AddTransient<IDeviceAddressLabelGenerator, DeviceAddressLabelGenerator>();
        // The concrete type gets its own transient registration, so resolving it directly returns
        // a separate instance from the one resolved through the interface.
        services.AddTransient<DeviceAddressLabelGenerator>(); // Also register concrete type
        services.AddTransient<IWirePathLabelGenerator, WirePathLabelGenerator>();
        services.AddTransient<WirePathLabelGenerator>(); // Also register concrete type

        // Register custom property generators as singleton
        services.AddSingleton<ICustomPropertyLabelGenerator, CustomPropertyLabelGenerator>();
        // This is a second singleton, separate from the interface registration, so the interface
        // and the concrete type each resolve their own instance rather than sharing one.
        services.AddSingleton<CustomPropertyLabelGenerator>();
        services.AddSingleton<IPowerRatingsGenerator, CircuitDevicePowerCalculator>();
        services.AddSingleton<CircuitDevicePowerCalculator>();

        // Register cache invalidation service
        services.AddSingleton<CacheInvalidationService>();

        return services;
    }

    /// <summary>
    /// Add AlriMex entity cache services with custom configuration instance
    /// </summary>
    public static IServiceCollection AddAlriMexEntityCache(
        this IServiceCollection services,
        CacheConfiguration configuration)
    {
        // Each option is copied field by field, so a property added to CacheConfiguration keeps
        // its default here until it is added to this list.
        services.Configure<CacheConfiguration>(config =>
        {
            config.EnableDeviceAddressCaching = configuration.EnableDeviceAddressCaching;
            config.EnableWirePathCaching = configuration.EnableWirePathCaching;
            config.EnableEagerLoading = configuration.EnableEagerLoading;
            config.EnableAutoCacheInvalidation = configuration.EnableAutoCacheInvalidation;
            config.EagerLoadingBatchSize = configuration.EagerLoadingBatchSize;
            config.CacheExpirationMinutes = configuration.CacheExpirationMinutes;
            config.MaxCacheCapacity = configuration.MaxCacheCapacity;
        });

        // The registrations below must stay in step with the other overload, so both entry points
        // give the same set of services.
        services.AddSingleton<ICacheProvider, ProjectCache>();

        // Register ProjectCache directly for cases where concrete type is needed
        services.AddSingleton<ProjectCache>(sp => (ProjectCache)sp.GetRequiredService<ICacheProvider>());

        services.AddTransient<IDeviceAddressLabelGenerator, DeviceAddressLabelGenerator>();
        services.AddTransient<DeviceAddressLabelGenerator>();
        services.AddTransient<IWirePathLabelGenerator, WirePathLabelGenerator>();
        services.AddTransient<WirePathLabelGenerator>();
        services.AddSingleton<ICustomPropertyLabelGenerator, CustomPropertyLabelGenerator>();
        services.AddSingleton<CustomPropertyLabelGenerator>();
        services.AddSingleton<IPowerRatingsGenerator, CircuitDevicePowerCalculator>();
        services.AddSingleton<CircuitDevicePowerCalculator>();
        services.AddSingleton<CacheInvalidationService>();

        return services;
    }

    /// <summary>
    /// Initialize the cache system with database context
    /// Call this after building the service provider
    /// </summary>
    public static async Task InitializeAlriMexCacheAsync(
        this IServiceProvider serviceProvider,
        DbContext dbContext)
    {
        // The cache is a singleton, so this starts the shared instance that every consumer of
        // ICacheProvider sees.
        var cacheProvider = serviceProvider.GetRequiredService<ICacheProvider>();
        // The check makes repeated calls skip loading again. Two concurrent calls can both see
        // false before either finishes, because nothing here prevents that.
        if (!cacheProvider.IsInitialized)
        {
            // The given context is passed to the cache for loading, and the caller keeps control
            // of its lifetime.
            await cacheProvider.InitializeAsync(dbContext);
        }
    }
}
