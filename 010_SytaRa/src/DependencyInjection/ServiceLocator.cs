/*
 * Holds one process-wide dependency-injection provider plus its configuration. Initialize builds
 * it once, ConfigureServices rebuilds it, and Dispose tears it down. A ReaderWriterLockSlim guards
 * both fields: the getters take the read lock, and building or disposing takes the write lock.
 * Every build registers the same services, and the HTTP clients and auth and upload options get
 * their host from AlriMexApiSettings.ApiUrl. Rebuilding after an environment change therefore
 * picks up the new host. A separate dictionary of runtime singletons is checked before the
 * provider on every lookup. Initialize must run before ServiceProvider, Configuration or
 * ConfigureServices is used.
 */
using SytaRa.Configuration;
using SytaRa.Options;
using SytaRa.Services;
using Duende.AccessTokenManagement;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Collections.Concurrent;
using UUIDNext;

namespace SytaRa.DependencyInjection
{
    public static class ServiceLocator
    {
        private static IServiceProvider? _serviceProvider;
        private static IConfiguration? _configuration;
        /// <summary>
        /// NoRecursion means a thread holding the write lock throws LockRecursionException if it
        /// reads ServiceProvider or Configuration. This applies to the configure callback passed to
        /// ConfigureServices.
        /// </summary>
        private static readonly ReaderWriterLockSlim _initLock = new(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Counts every Initialize call, including ignored ones. It is only read and written under
        /// _logLock.
        /// </summary>
        private static int _initCount = 0;
        private static int _initFailedCount = 0;
        private static readonly object _logLock = new();
        private static DateTime? _firstInitTime = null;
        private static int _firstInitThreadId = 0;

        public static IServiceProvider ServiceProvider
        {
            get
            {
                _initLock.EnterReadLock();
                try
                {
                    // Throws both before Initialize and after Dispose.
                    return _serviceProvider ?? throw new InvalidOperationException("Service provider not initialized");
                }
                finally
                {
                    _initLock.ExitReadLock();
                }
            }
        }

        public static IConfiguration Configuration
        {
            get
            {
                _initLock.EnterReadLock();
                try
                {
                    return _configuration ?? throw new InvalidOperationException("Configuration not initialized");
                }
                finally
                {
                    _initLock.ExitReadLock();
                }
            }
        }

        public static void Initialize(IConfiguration configuration)
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;

            // Capture call stack for analysis
            var stackTrace = new System.Diagnostics.StackTrace(1, true);

            // Call bookkeeping is done before any early return, so repeated calls are counted and
            // logged with their stack trace.
            lock (_logLock)
            {
                _initCount++;
                // Only the first call ever sets the start time. This is why _firstInitTime can be
                // dereferenced safely in the stats below.
                if (_firstInitTime == null)
                {
                    _firstInitTime = DateTime.UtcNow;
                    _firstInitThreadId = threadId;
                    Log.Information("[ServiceLocator] First Initialize call from thread {ThreadId} at {Time}", threadId, _firstInitTime);
                }
                else
                {
                    var elapsed = DateTime.UtcNow - _firstInitTime.Value;
                    Log.Warning("[ServiceLocator] Initialize call #{Count} detected from thread {ThreadId} (first call was from thread {FirstThreadId}, elapsed: {Elapsed}ms)",
                        _initCount, threadId, elapsed.TotalMilliseconds);
                    Log.Warning("[ServiceLocator] Call stack:\n{StackTrace}", stackTrace);
                }
            }

            // Fast path without the write lock. A racing second caller is caught again by the
            // check inside the lock.
            if (_serviceProvider != null)
            {
                Log.Warning("[ServiceLocator] Initialize call from thread {ThreadId} - provider already exists, ignoring", threadId);
                return; // Already initialized
            }

            Log.Information("[ServiceLocator] Initialize called from thread {ThreadId} - starting initialization", threadId);
            var startTime = DateTime.UtcNow;

            _initLock.EnterWriteLock();
            try
            {
                var lockAcquired = DateTime.UtcNow;
                var lockWaitTime = (lockAcquired - startTime).TotalMilliseconds;
                // Logs only waits above 10 ms, which means another thread held the lock, for
                // example during a concurrent Initialize.
                if (lockWaitTime > 10)
                {
                    Log.Warning("[ServiceLocator] Write lock wait time: {Time}ms (thread {ThreadId})", lockWaitTime, threadId);
                }

                // Double-check inside lock to prevent race conditions
                if (_serviceProvider != null)
                {
                    lock (_logLock)
                    {
                        _initFailedCount++;
                    }
                    Log.Warning("[ServiceLocator] Initialize called but already completed by another thread (lock contention, thread {ThreadId}, skipped calls: {FailedCount})", threadId, _initFailedCount);
                    return; // Already initialized by another thread
                }

                Log.Information("[ServiceLocator] Inside write lock, starting service registration (thread {ThreadId})", threadId);
                // Runs inside the try, so a null configuration is logged and rethrown like any
                // other failure. It is assigned before the build, so if the build throws,
                // _configuration stays set while _serviceProvider stays null. A later Initialize
                // then retries.
                _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

                var services = new ServiceCollection();
                services.AddSingleton<IConfiguration>(configuration);
                services.AddDistributedMemoryCache();
                services.AddClientCredentialsTokenManagement();
                services.AddLogging(config =>
                {
                    config.AddSerilog(dispose: false);
                });

                // Register auth options and HTTP clients
                var apiUrl = AlriMexApiSettings.ApiUrl.TrimEnd('/');
                services.Configure<AuthOptions>(opts =>
                {
                    opts.Authority = apiUrl;
                });
                services.Configure<UploadOptions>(opts =>
                {
                    opts.ApiHost = apiUrl;
                });
                services.AddSingleton<ILicenseClientRegistry, LicenseClientRegistry>();
                services.AddSingleton<IPutFileService, S3PutService>();
                services.AddSingleton<IFireCADNewsService, FireCADNewsService>();
                AddClientCredentialHttpClients(services, apiUrl);

                Log.Information("[ServiceLocator] Calling BuildServiceProvider (blocking call, thread {ThreadId})", threadId);
                var buildStartTime = DateTime.UtcNow;

                // The provider is published only after it is fully built, and still under the
                // write lock, so readers never see a partial provider.
                _serviceProvider = services.BuildServiceProvider();

                var buildEndTime = DateTime.UtcNow;
                var buildTime = (buildEndTime - buildStartTime).TotalMilliseconds;
                Log.Information("[ServiceLocator] BuildServiceProvider completed in {Time}ms (thread {ThreadId})", buildTime, threadId);

                lock (_logLock)
                {
                    var initTotalTime = (DateTime.UtcNow - _firstInitTime!.Value).TotalMilliseconds;
                    Log.Information("[ServiceLocator] Init stats: {InitCount} total calls, {FailedCount} failed, total time since first: {TotalTime}ms",
                        _initCount, _initFailedCount, initTotalTime);
                }
            }
            catch (Exception ex)
            {
                // The write lock is still released in finally, so a failed Initialize can be
                // retried.
                Log.Error(ex, "[ServiceLocator] Initialization failed in thread {ThreadId}: {Message}", threadId, ex.Message);
                throw;
            }
            finally
            {
                _initLock.ExitWriteLock();
                Log.Information("[ServiceLocator] Write lock released (thread {ThreadId})", threadId);
            }
        }

        /// <summary>
        /// Reconfigures the service provider by rebuilding it with updated settings.
        /// Use this when runtime configuration changes (e.g., environment switch in debug builds)
        /// require new singleton registrations such as HTTP clients with updated base URLs.
        /// </summary>
        /// <param name="configure">Action to configure additional services (or do nothing to just rebuild).</param>
        public static void ConfigureServices(Action<IServiceCollection> configure)
        {
            // Takes the write lock for the whole rebuild, so readers block until the new provider
            // is published.
            _initLock.EnterWriteLock();
            try
            {
                // Both checks throw after Dispose as well as before Initialize.
                if (_serviceProvider == null)
                    throw new InvalidOperationException("Cannot reconfigure services before initial initialization. Use Initialize() first.");
                if (_configuration == null)
                    throw new InvalidOperationException("Configuration not initialized");

                // Keep the old provider for delayed disposal
                var oldProvider = _serviceProvider;

                // Rebuild the service collection with current configuration
                var services = new ServiceCollection();
                services.AddSingleton<IConfiguration>(_configuration);
                services.AddDistributedMemoryCache();
                services.AddClientCredentialsTokenManagement();
                services.AddLogging(config =>
                {
                    config.AddSerilog(dispose: false);
                });

                // Re-reads ApiUrl, so a host changed since the last build applies to the options
                // and HTTP clients in the rebuilt provider.
                var apiUrl = AlriMexApiSettings.ApiUrl.TrimEnd('/');
                services.Configure<AuthOptions>(opts =>
                {
                    opts.Authority = apiUrl;
                });
                services.Configure<UploadOptions>(opts =>
                {
                    opts.ApiHost = apiUrl;
                });
                services.AddSingleton<ILicenseClientRegistry, LicenseClientRegistry>();
                services.AddSingleton<IPutFileService, S3PutService>();
                services.AddSingleton<IFireCADNewsService, FireCADNewsService>();
                // Defaults are registered first and the caller's configure runs after them. With
                // Microsoft DI a single-service lookup returns the last registration, so the
                // caller's registrations override these.
                AddClientCredentialHttpClients(services, apiUrl);

                // Allow caller to add additional services
                configure(services);

                // Build the new provider
                _serviceProvider = services.BuildServiceProvider();

                Log.Information("[ServiceLocator] Service provider reconfigured");

                // Dispose old provider after delay to allow in-flight operations to complete
                if (oldProvider is IDisposable disposableOld)
                {
                    // The old provider is disposed on the thread pool about 100 ms later, outside
                    // the lock. Services resolved from it before the swap may be disposed while
                    // still in use after that delay.
                    Task.Delay(100).ContinueWith(_ => disposableOld.Dispose());
                }
            }
            finally
            {
                _initLock.ExitWriteLock();
            }
        }

        private static void AddClientCredentialHttpClients(IServiceCollection services, string apiUrl)
        {
            // Both named clients share the "api_client" token client, so they attach the same
            // client-credentials token. UseProxy false makes them bypass the system proxy. new Uri
            // runs when a client is created, so a non-absolute host fails at that point rather
            // than at registration.
            services.AddClientCredentialsHttpClient("api_client", "api_client", client =>
            {
                client.BaseAddress = new Uri(apiUrl);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                UseProxy = false
            });

            services.AddClientCredentialsHttpClient("AlriMexAuthClient", "api_client", client =>
            {
                client.BaseAddress = new Uri(apiUrl);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                UseProxy = false
            });

            // No base address is set, so callers pass absolute URLs. The 20-minute timeout is for
            // large file uploads.
            services.AddHttpClient("PutFile", client =>
            {
                client.Timeout = TimeSpan.FromMinutes(20);
            });
        }

        public static void Dispose()
        {
            _initLock.EnterWriteLock();
            try
            {
                // Runtime singletons are disposed before the provider. An exception from one is
                // swallowed so the rest still get disposed.
                lock (_runtimeSingletonLock)
                {
                    foreach (var service in _runtimeSingletons.Values)
                    {
                        if (service is IDisposable disposable)
                        {
                            try { disposable.Dispose(); } catch { /* Cleanup best effort */ }
                        }
                    }
                    _runtimeSingletons.Clear();
                }

                // Unlike the singleton loop, an exception here propagates, leaving the fields as
                // they were. The lock is still released.
                if (_serviceProvider is IDisposable disposableProvider)
                {
                    disposableProvider.Dispose();
                }
                _serviceProvider = null;
                _configuration = null;
            }
            finally
            {
                _initLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Keyed by the generic type argument used at registration, not the instance's runtime
        /// type. For example, RegisterInstance&lt;IFoo&gt;(x) is found by GetService&lt;IFoo&gt;()
        /// but not by GetService&lt;Foo&gt;(). ConfigureServices does not touch these entries.
        /// </summary>
        private static readonly Dictionary<Type, object> _runtimeSingletons = new();
        private static readonly object _runtimeSingletonLock = new();

        /// <summary>
        /// A runtime singleton wins over any provider registration for the same T. Without one, the
        /// lookup falls through to ServiceProvider, which throws if the provider was never built.
        /// </summary>
        public static T? GetService<T>() where T : class
        {
            lock (_runtimeSingletonLock)
            {
                if (_runtimeSingletons.TryGetValue(typeof(T), out var runtimeService))
                    return runtimeService as T;
            }
            return ServiceProvider.GetService<T>() as T;
        }

        /// <summary>
        /// <see cref="GetService{T}"/>, throwing when nothing is registered for T.
        /// </summary>
        public static T GetRequiredService<T>() where T : class =>
            GetService<T>() ?? throw new InvalidOperationException($"No service registered for {typeof(T).Name}.");

        public static void RegisterInstance<T>(T instance) where T : class
        {
            lock (_runtimeSingletonLock)
            {
                // Replaces any earlier instance registered under the same T.
                _runtimeSingletons[typeof(T)] = instance;
            }
        }

        /// <summary>
        /// Same lookup as GetService: the runtime singleton first, then the provider.
        /// </summary>
        public static T? GetServiceWithRuntimeSingletons<T>() where T : class
        {
            lock (_runtimeSingletonLock)
            {
                if (_runtimeSingletons.TryGetValue(typeof(T), out var runtimeService))
                    return runtimeService as T;
            }
            return ServiceProvider.GetService<T>() as T;
        }

    }
}
