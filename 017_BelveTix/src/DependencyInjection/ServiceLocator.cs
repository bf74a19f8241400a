/*
 * Holds one process-wide service container and its configuration behind static properties, so any
 * code can resolve services through GetService or GetRequiredService. Initialize must run before
 * either property is read. It binds options from the configuration, registers drawing, repository,
 * report, quote and design-assistant services plus several token-attaching named HTTP clients, and
 * then builds the provider. A reader-writer lock guards both fields, so readers wait while
 * Initialize or Dispose holds the write lock and then see either no provider or a finished one.
 * Dispose tears the container down so that Initialize can build it again.
 */
using AlriMex.EntityCache.Extensions;
using Duende.AccessTokenManagement;
using SytaRa.Configuration;
using SytaRa.Options;
using SytaRa.Services;
using BelveTix.Data.Interfaces;
using BelveTix.Data.Repositories;
using BelveTix.DesignAssistant.Rules;
using BelveTix.DesignAssistant.Rules.AiAgent;
using BelveTix.DesignAssistant.Rules.Precheck;
using BelveTix.DesignAssistant.Rules.Precheck.Report;
using BelveTix.DesignAssistant.Services;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.IxtaTo;
using BelveTix.RequestQuote.Interfaces;
using BelveTix.RequestQuote.Services;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Circuit;
using BelveTix.Reports.Device;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.AutocadDrawing.Services;

namespace BelveTix.DependencyInjection
{
    public static class ServiceLocator
    {
        /// <summary>
        /// Set only inside Initialize and cleared only by Dispose, both while holding the write
        /// lock on _lock.
        /// </summary>
        private static IServiceProvider _serviceProvider;
        /// <summary>
        /// Assigned just before the provider is built, so after a failed Initialize it can hold a
        /// value while _serviceProvider is still null.
        /// </summary>
        private static IConfiguration _configuration;
        /// <summary>
        /// With NoRecursion, a thread that holds the write lock and then reads ServiceProvider or
        /// Configuration gets a LockRecursionException. For that reason, nothing that runs inside
        /// Initialize's locked section may touch these properties.
        /// </summary>
        private static readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        
        // Diagnostic counters for tracking double-setup issues
        private static int _callCount = 0;
        /// <summary>
        /// Incremented only when a thread gets the write lock and finds that another thread has
        /// already built the provider. This means two Initialize calls overlapped.
        /// </summary>
        private static int _secondCallCount = 0;
        /// <summary>
        /// A separate monitor for the counters, so counting and logging a call never has to wait on
        /// the reader-writer lock.
        /// </summary>
        private static readonly object _diagnosticLock = new object();
        /// <summary>
        /// Null until the first Initialize call. Its presence is what marks every later call as a
        /// repeat, and it is never reset, not even by Dispose.
        /// </summary>
        private static DateTime? _firstCallStartTime = null;
        /// <summary>
        /// Recorded on the first call for diagnostics; nothing else in this class reads it.
        /// </summary>
        private static int _firstCallThreadId = 0;

        public static IServiceProvider ServiceProvider
        {
            get
            {
                // Many threads can hold the read lock at once, but it blocks while Initialize is
                // building. A reader that arrives mid-build waits and then receives the finished
                // provider.
                _lock.EnterReadLock();
                try
                {
                    return _serviceProvider ?? throw new InvalidOperationException("ServiceLocator not initialized. Call Initialize() first.");
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
            // Takes the write lock itself, so Initialize, which already holds that lock, writes
            // the field directly instead of calling this setter.
            internal set
            {
                _lock.EnterWriteLock();
                try
                {
                    _serviceProvider = value;
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        public static IConfiguration Configuration
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    return _configuration ?? throw new InvalidOperationException("ServiceLocator not initialized. Call Initialize() first.");
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
            internal set
            {
                _lock.EnterWriteLock();
                try
                {
                    _configuration = value;
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Builds the container once. Repeat calls are logged and return without changing anything,
        /// and a null configuration throws ArgumentNullException while the provider stays null.
        /// After a failure, a later call can retry.
        /// </summary>
        public static void Initialize(IConfiguration configuration)
        {
            // The thread id appears in every log entry so that interleaved calls from different
            // threads can be told apart.
            var currentThreadId = Thread.CurrentThread.ManagedThreadId;
            
            // Track every call
            lock (_diagnosticLock)
            {
                // Every call is counted, including calls that return early because the provider
                // already exists.
                _callCount++;
                if (!_firstCallStartTime.HasValue)
                {
                    // This is the first call
                    _firstCallStartTime = DateTime.UtcNow;
                    _firstCallThreadId = currentThreadId;
                    Log.Information("[ServiceLocator.Initialize] FIRST CALL - Thread ID: {ThreadId}, Call Count: {CallCount}, Start Time: {StartTime}", 
                        currentThreadId, _firstCallStartTime);
                }
                else
                {
                    // This is a subsequent call
                    var timeSinceFirstCall = DateTime.UtcNow - _firstCallStartTime.Value;
                    var timeMs = timeSinceFirstCall.TotalMilliseconds;
                    Log.Warning("[ServiceLocator.Initialize] SUBSEQUENT CALL - Thread ID: {ThreadId}, Call Count: {CallCount}, Time Since First Call: {TimeMs}ms", 
                        _callCount, currentThreadId, timeMs);
                    // Skipping one frame starts the trace at the caller rather than at Initialize
                    // itself. Passing true adds file and line information when symbols are
                    // available.
                    Log.Warning("[ServiceLocator.Initialize] Call Stack: {Stack}", new StackTrace(1, true));
                }
            }

            // If already initialized, return early
            if (_serviceProvider != null)
            {
                // This fast path reads the field without taking the lock. The same check is
                // repeated once the write lock is held, because another thread may finish building
                // between this check and taking the lock.
                Log.Warning("[ServiceLocator.Initialize] Called when ServiceProvider already exists - Thread ID: {ThreadId}", currentThreadId);
                return;
            }

            // Log start of initialization
            Log.Information("[ServiceLocator.Initialize] Starting initialization - Thread ID: {ThreadId}", currentThreadId);
            // Taken before the lock is requested, so the difference measured after entry is the
            // time spent waiting for the write lock.
            var initStartTime = DateTime.UtcNow;

            _lock.EnterWriteLock();
            try
            {
                var lockEntryTime = DateTime.UtcNow;
                var lockWaitTime = (lockEntryTime - initStartTime).TotalMilliseconds;
                // For example, a thread that waits 25 ms behind another Initialize or a long-held
                // read lock logs a warning; a wait of 10 ms or less stays silent.
                if (lockWaitTime > 10) // Log if lock spent more than 10ms
                {
                    Log.Warning("[ServiceLocator.Initialize] Spent {LockWaitMs}ms waiting for write lock - Thread ID: {ThreadId}", currentThreadId, lockWaitTime);
                }

                // Double-check after acquiring lock (another thread might have set it)
                if (_serviceProvider != null)
                {
                    lock (_diagnosticLock)
                    {
                        _secondCallCount++;
                    }
                    // Returning here still passes through the finally block, which releases the
                    // write lock.
                    Log.Warning("[ServiceLocator.Initialize] DOUBLE INITIALIZATION DETECTED - Second call completed while first was in progress - Thread ID: {ThreadId}, Second Call Count: {SecondCallCount}", 
                        currentThreadId, _secondCallCount);
                    return;
                }

                Log.Information("[ServiceLocator.Initialize] Proceeding with initialization - Thread ID: {ThreadId}", currentThreadId);

                _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

                var services = new ServiceCollection();

                // Add logging
                services.AddDistributedMemoryCache();
                // Adds the client-credentials token service used by the named HTTP clients
                // registered in AddNamedHttpClients. The in-memory IDistributedCache registered
                // just before is there for its use.
                services.AddClientCredentialsTokenManagement();
                services.AddLogging(builder => builder.AddSerilog(Log.Logger));
                // Registered in addition to AddSerilog, so a class can take Serilog's ILogger
                // directly as well as Microsoft's ILogger<T>.
                services.AddSingleton<Serilog.ILogger>(Log.Logger);

                // HTTP client
                var apiUrl = AlriMexApiSettings.ApiUrl.TrimEnd('/');

                // Add API configuration options
                services.Configure<AuthOptions>(configuration);
                // Both option types are bound from the configuration root rather than from a named
                // section.
                services.Configure<UploadOptions>(configuration);

                // Register multi-client registry for AuthorizationCode (primary user client)
                services.AddSingleton<ILicenseClientRegistry, LicenseClientRegistry>();

                // Register S3 upload service
                services.AddSingleton<IPutFileService, S3PutService>();

                // Register drawing extraction services
                services.AddSingleton<IDrawingPropertiesService, DrawingPropertiesService>();
                // Every AddSingleton registration gets one instance per built provider, created on
                // first resolution and disposed with the provider if it is disposable.
                services.AddSingleton<IDrawingEntityService, DrawingEntityService>();
                services.AddSingleton<IDrawingFingerprintService, DrawingFingerprintService>();
                services.AddSingleton<ITitleBlockService, TitleBlockService>();
                services.AddSingleton<IDrawingScaleService, DrawingScaleService>();
                services.AddSingleton<IDrawingZoomService, DrawingZoomService>();

                // Entity cache (ProjectCache, ICacheProvider, label generators)
                services.AddAlriMexEntityCache();

                // Data access services
                services.AddSingleton<IDeviceReportRepository, DeviceReportRepository>();
                services.AddSingleton<ICircuitRepository, CircuitRepository>();
                services.AddSingleton<IEntityRepository, EntityRepository>();
                services.AddSingleton<ICircuitDevicesRepository, CircuitDevicesRepository>();
                services.AddSingleton<ICircuitLimitRepository, CircuitLimitRepository>();
                services.AddSingleton<IChannelTopologyRepository, ChannelTopologyRepository>();
                services.AddSingleton<IBatteryCalcRepository, BatteryCalcRepository>();
                services.AddSingleton<IAnalyticsRepository, AnalyticsRepository>();
                services.AddSingleton<IDeviceLocationRepository, DeviceLocationRepository>();
                services.AddSingleton<IVoltageDropReportRepository, VoltageDropReportRepository>();
                services.AddSingleton<IDecibelLossReportRepository, DecibelLossReportRepository>();
                
                // Out-of-process report client
                services.AddSingleton<BelveTix.Reports.OutOfProcess.IReportWriterClient,
                                      BelveTix.Reports.OutOfProcess.ReportWriterClient>();

                // Report services
                services.AddSingleton<IDeviceLegendReport, DeviceLegendReport>();
                services.AddSingleton<IBillOfMaterialReport, BillOfMaterialReport>();

                // Battery Calc Report services
                services.AddSingleton<IBatteryCalcReport, BatteryCalcReport>();

                // Circuit Point to Point Report services
                services.AddSingleton<ILumpSumReport, LumpSumReport>();
                services.AddSingleton<ILumpSumSummaryReport, LumpSumSummaryReport>();
                services.AddSingleton<IPointToPointReport, PointToPointReport>();
                services.AddSingleton<IPointToPointSummaryReport, PointToPointSummaryReport>();
                services.AddSingleton<IPanelSummaryReport, PanelSummaryReport>();

                // API services
                services.AddSingleton<IDevicesIntegrationApiService, DevicesIntegrationApiService>();

                // AI Analytics services
                services.AddSingleton<IAnalyticsService, AnalyticsService>();

                // Add quote repository and service
                services.AddSingleton<IQuoteRepository, QuoteRepository>();
                services.AddSingleton<IQuoteDataService, QuoteDataService>();
                services.AddSingleton<IQuoteApiService, QuoteApiService>();
                services.AddSingleton<IProviderLogoService, ProviderLogoService>();

                // DesignAssistant services: each new service gets the precheck and agent rules.
                services.AddTransient<IDesignAssistantService>(provider =>
                {
                    // The service is transient, so each resolution builds a new
                    // DesignAssistantService, filling its constructor from the container and then
                    // attaching a new set of rule objects. This factory runs only when the service
                    // is resolved after Initialize has returned, so rules created here can read
                    // ServiceProvider without hitting the write lock.
                    var service = ActivatorUtilities.CreateInstance<DesignAssistantService>(provider);
                    service.RegisterPrecheckRules(CreatePrecheckRules());
                    service.RegisterAgentRules(new IValidationRule[] { new ComplianceAgentRule(), new DesignAgentRule() });
                    return service;
                });

                // Register named HttpClients
                ServiceLocator.AddNamedHttpClients(services, apiUrl);

                // The trailing slashes were trimmed from apiUrl above, so a setting ending in
                // "/v1//" becomes a base address ending in "/v1".
                Log.Information("[ServiceLocator.Initialize] Building ServiceProvider - Thread ID: {ThreadId}", currentThreadId);
                var providerBuildStart = DateTime.UtcNow;
                // The field is assigned directly because this thread holds the write lock.
                // Registrations are not instantiated here; each service is created when it is
                // first resolved.
                _serviceProvider = services.BuildServiceProvider();
                var buildDuration = (DateTime.UtcNow - providerBuildStart).TotalMilliseconds;
                Log.Information("[ServiceLocator.Initialize] ServiceProvider built in {BuildMs}ms - Thread ID: {ThreadId}", buildDuration, currentThreadId);
                
                // Log final state
                lock (_diagnosticLock)
                {
                    // Measured from the first call, so after a failed attempt and a retry this
                    // total includes the time of the earlier calls.
                    var totalTime = (DateTime.UtcNow - _firstCallStartTime.Value).TotalMilliseconds;
                    Log.Information("[ServiceLocator.Initialize] COMPLETE - Total Calls: {TotalCalls}, Second Calls: {SecondCalls}, First Call Total Time: {TotalMs}ms", 
                        _callCount, _secondCallCount, totalTime);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown unchanged. The finally block still releases
                // the lock, and _serviceProvider stays null so a later call can try again.
                Log.Error(ex, "[ServiceLocator.Initialize] EXCEPTION during initialization - Thread ID: {ThreadId}, Exception: {Message}", currentThreadId, ex.Message);
                throw;
            }
            finally
            {
                _lock.ExitWriteLock();
                Log.Information("[ServiceLocator.Initialize] Released write lock - Thread ID: {ThreadId}", currentThreadId);
            }
        }
        /// <summary>
        /// The precheck rules in the order they run: project, circuit and device, electrical, report.
        /// Rules built here resolve their services through the locator.
        /// </summary>
        private static IEnumerable<IValidationRule> CreatePrecheckRules() => new IValidationRule[]
        {
            new ProjectNameAndAddressRule(),
            new OwnerAndOccupantRule(),
            new DesignerInstallerRule(),
            new TitleBlockValidationRule(),
            new DrawingScaleValidationRule(),
            new ClassificationTypesRule(),
            new DeviceLocationRule(),
            new UnconnectedDevicesRule(),
            new DeviceQuantityExceededRule(),
            new RiserDiagramRule(),
            new MaxCircuitLengthExceededRule(),
            new CurrentLimitsExceededRule(),
            new TotalAlarmCurrentExceededRule(),
            new WattLimitsExceededRule(),
            new VoltageDropExceededRule(),
            new MaxDecibelLossExceededRule(),
            new BatteryCapacityExceededRule(),
            new IsolatorSpacingAndBranchLengthRule(),
            new RepeatersInSeriesRule(),
            new ChannelCapsRule(),
            new CommsVoltageDropRule(),
            new DeviceScheduleRule(),
            new DeviceLegendRule(),
            new BillOfMaterialRule(),
            new BatteryCalcRule(),
            new VoltageDropReportsRule(),
            new DecibelLossReportsRule(),
        };

        /// <summary>
        /// Registers seven named clients. Six of them share apiUrl as their base address and
        /// request bearer tokens for the client-credentials client named in the second argument.
        /// The "no-auth" client adds no token and has no base address.
        /// </summary>
        private static void AddNamedHttpClients(IServiceCollection services,string apiUrl)
        {
            services
                .AddClientCredentialsHttpClient("ApiClient", "FireCADV2c", client =>
                {
                    // new Uri throws a UriFormatException for a relative or malformed apiUrl, but
                    // only when the named client is first created, not during Initialize.
                    client.BaseAddress = new Uri(apiUrl);
                })
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                {
                    UseCookies = true
                });

             // Each token-attaching client gets its own primary handler with cookies turned on.
             // Cookies returned by the server are therefore sent back on later requests through
             // that handler, for as long as the HTTP client factory keeps that handler alive.
             services
                .AddClientCredentialsHttpClient("LQ", "FireCADV2c", client =>
                {
                    client.BaseAddress = new Uri(apiUrl);
                })
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                {
                    UseCookies = true
                });

            services
                .AddClientCredentialsHttpClient("RQApi", "FireCADV2c", client =>
                {
                    client.BaseAddress = new Uri(apiUrl);
                })
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                {
                    UseCookies = true
                });
            services
                .AddClientCredentialsHttpClient("IntegrationApi", "FireCADV2c", client =>
                {
                    client.BaseAddress = new Uri(apiUrl);
                })
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                {
                    UseCookies = true
                });
            // Requests through this client carry no token, and because it has no base address
            // callers must pass absolute URIs.
            services.AddHttpClient("no-auth", client => { /* no base address needed here */ });
            services
              .AddClientCredentialsHttpClient("RQApi-Guid", "FireCADV2c", client =>
              {
                  client.BaseAddress = new Uri(apiUrl);
              })
              .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
              {
                  UseCookies = true
              });
            services
              .AddClientCredentialsHttpClient("AdditionalApiClient", "FireCADV2c", client =>
              {
                  client.BaseAddress = new Uri(apiUrl);
              })
              .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
              {
                  UseCookies = true
              });
        }


        /// <summary>
        /// Disposing the provider also disposes the disposable singletons it created. Clearing both
        /// fields afterwards lets a later Initialize build a new container, though that call is
        /// still logged as a subsequent call because the diagnostic state is kept.
        /// </summary>
        public static void Dispose()
        {
            _lock.EnterWriteLock();
            try
            {
                // The fields are cleared only when the provider is disposable. The one built by
                // BuildServiceProvider is disposable, so after Initialize both fields are cleared.
                if (_serviceProvider is IDisposable disposable)
                {
                    disposable.Dispose();
                    _serviceProvider = null;
                    _configuration = null;
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns default(T), null for reference types, when T is not registered. Before
        /// Initialize, or after Dispose, reading the ServiceProvider property throws
        /// InvalidOperationException instead.
        /// </summary>
        public static T GetService<T>() 
        {
            return ServiceProvider.GetService<T>();
        }

        /// <summary>
        /// Like <see cref="GetService{T}"/>, but an unregistered type throws.
        /// </summary>
        public static T GetRequiredService<T>() where T : notnull
        {
            // Before Initialize, the ServiceProvider property throws its own
            // InvalidOperationException before any lookup takes place.
            return ServiceProvider.GetRequiredService<T>();
        }


    }
}
