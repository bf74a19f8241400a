using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.Extensions;
using AlriMex.EntityCache.LabelGenerators;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CircuitTools
{
    /// <summary>
    /// Complete integration example showing how to use FireCAD.EntityCache
    /// with multi-context architecture, stored procedures, and deferred save.
    /// This demonstrates the entity graph approach where stored procedures
    /// invalidate affected entities.
    /// </summary>
    public class MultiContext_IntegrationExample
    {
        /// <summary>
        /// These three fields stay null until ConfigureServices and then OpenProjectAsync have run.
        /// Every public method checks the one it needs, so the call order is enforced at run time.
        /// </summary>
        private IServiceProvider? _serviceProvider;
        private ICacheProvider? _cache;
        private CacheInvalidationService? _invalidationService;

        /// <summary>
        /// Example: Configure DI services (for console apps, tests, etc.)
        /// In Revit add-in, this would be done in Bootstrapper.cs
        /// </summary>
        public void ConfigureServices()
        {
            var services = new ServiceCollection();

            // Add FireCAD.EntityCache services
            services.AddFireCADEntityCache(options =>
            {
                // Project context with commit-time invalidation. Deferred save is off here, so the
                // hooked SaveChangesAsync calls below write straight to the working database.
                options.ContextType = CacheContextType.Project;
                options.AutoInvalidateOnTransactionCommit = true;
                options.EnableDeferredSave = false; // Usually disabled for PM (auto-save as part of project)
                options.EnableLabelGeneration = true;
                options.EnableDiagnostics = true;
            });

            // Calling ConfigureServices again builds a new provider and replaces this one. The
            // cache and invalidation service already resolved from the old provider are kept.
            _serviceProvider = services.BuildServiceProvider();

            Console.WriteLine("? Services configured");
        }

        /// <summary>
        /// Example: Opening a PM/SM project
        /// Scenario: User opens Fire Detection project in Revit
        /// </summary>
        public async Task OpenProjectAsync()
        {
            if (_serviceProvider == null)
                throw new InvalidOperationException("Call ConfigureServices first");

            try
            {
                // The working database context lives only for the duration of InitializeAsync.
                // After the context is disposed, the cache keeps the loaded entities in memory.
                using (var workingDb = new WorkingDbModel(
                    WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    // Get cache provider via DI
                    _cache = _serviceProvider.GetRequiredService<ICacheProvider>();
                    // This field is assigned only here, so the update and invalidation methods
                    // cannot run until a project has been opened.
                    _invalidationService = _serviceProvider.GetRequiredService<CacheInvalidationService>();

                    Console.WriteLine("?? Opening project and building cache...");

                    // This loads Circuits, Devices, Wires from database into memory
                    await _cache.InitializeAsync(workingDb);

                    // Cache is ready for use
                    var stats = _cache.GetStatistics();
                    Console.WriteLine($"? Project opened: {stats.TotalEntities:N0} entities cached in {stats.Uptime.TotalSeconds:F2} seconds");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"? Failed to open project: {ex.Message}");
                // The exception is rethrown after logging so callers still see the failure. _cache
                // may already be assigned even though initialisation did not complete.
                throw;
            }
        }

        /// <summary>
        /// Example: Device modification with cache invalidation
        /// Scenario: User changes the branch number of a device
        /// </summary>
        public async Task UpdateDeviceBranchNumberAsync(Guid deviceId, int newBranchNo)
        {
            if (_invalidationService == null)
                throw new InvalidOperationException("Call OpenProjectAsync first");

            // Each update opens its own short-lived context. Neither context nor hook outlives the
            // method.
            using var workingDb = new WorkingDbModel(
                WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));

            // Hook DbContext to track changes (for deferred save)
            using var _ = _invalidationService.HookDbContext(workingDb);

            // FindAsync returns null for an unknown id. In that case nothing is changed, nothing
            // is saved and nothing is printed.
            var device = await workingDb.CircuitDevices.FindAsync(deviceId);
            if (device != null)
            {
                Console.WriteLine($"Device {deviceId}: branch number {device.BranchNo} -> {newBranchNo}");

                device.BranchNo = newBranchNo;

                // The change is written only when SaveChangesAsync runs. Setting BranchNo alone
                // leaves the database and the cache untouched.
                await workingDb.SaveChangesAsync();

                Console.WriteLine("? Branch number updated and cache marked as dirty");
            }
        }

        /// <summary>
        /// Example 1: Entity graph modification with cache invalidation
        /// Scenario: User changes circuit name in PM window
        /// </summary>
        public async Task UpdateCircuitAsync(Guid circuitId, string newCircuitName)
        {
            if (_invalidationService == null)
                throw new InvalidOperationException("Call OpenProjectAsync first");

            using var workingDb = new WorkingDbModel(
                WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));

            // Hook DbContext to track changes (for deferred save)
            using var _ = _invalidationService.HookDbContext(workingDb);

            // An unknown circuit id is ignored silently, the same way as in the device update.
            var circuit = await workingDb.Circuits.FindAsync(circuitId);
            if (circuit != null)
            {
                circuit.CircuitName = newCircuitName;

                await workingDb.SaveChangesAsync();

                Console.WriteLine($"? Circuit name updated and cache marked as dirty");
            }
        }

        /// <summary>
        /// Example 2: Querying the working database
        /// Scenario: Get all devices in a circuit
        /// </summary>
        public async Task<List<CircuitDevice>> GetCircuitDevicesAsync(Guid circuitId)
        {
            using var workingDb = new WorkingDbModel(
                WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));

            // This query reads the database directly, not the cache, so it reflects the latest
            // saved state. A circuit with no devices yields an empty list, not null.
            var devices = await workingDb.CircuitDevices
                .Where(d => d.CircuitId == circuitId)
                .ToListAsync();

            return devices;
        }

        /// <summary>
        /// Example 3: Using label generators with cached data
        /// Scenario: Generate E-codes and W-codes for all devices in a circuit
        /// </summary>
        public void GenerateDeviceLabelsForCircuit(Guid circuitId)
        {
            if (_serviceProvider == null || _cache == null)
                throw new InvalidOperationException("Call OpenProjectAsync first");

            var addressGenerator = _serviceProvider.GetRequiredService<IDeviceAddressLabelGenerator>();
            var wireGenerator = _serviceProvider.GetRequiredService<IWirePathLabelGenerator>();

            // Get devices from cache
            var projectCache = _cache as AlriMex.EntityCache.Core.ProjectCache;
            var allDevices = projectCache?.CircuitDevices.GetAll();
            // Devices are sorted by DeviceNo so the labels print in device order along the
            // circuit.
            var circuitDevices = allDevices?
                .Where(d => d.Entity.CircuitId == circuitId)
                .OrderBy(d => d.Entity.DeviceNo)
                .ToList();

            Console.WriteLine($"?? Generating labels for circuit {circuitId}");
            Console.WriteLine(new string('=', 80));

            if (circuitDevices != null)
            {
                foreach (var device in circuitDevices)
                {
                    // These calls use cached data - very fast!
                    var eCode = addressGenerator.GenerateDeviceAddressLabel(device.Entity.CircuitDeviceId);
                    // The wire labels to the previous and next device are asked for separately for
                    // each device. Between two neighbours, one device's outgoing wire and the next
                    // device's incoming wire are both printed.
                    var wFrom = wireGenerator.GenerateWireLabelFromPrevious(device.Entity.CircuitDeviceId);
                    var wTo = wireGenerator.GenerateWireLabelToNext(device.Entity.CircuitDeviceId);

                    Console.WriteLine($"Device {device.Entity.CircuitDeviceId}:");
                    Console.WriteLine($"  Address: {eCode}");
                    Console.WriteLine($"  Wire In: {wFrom}");
                    Console.WriteLine($"  Wire Out: {wTo}");
                    Console.WriteLine($"  Dirty: {device.IsDirty}");
                    Console.WriteLine();
                }
            }
        }

        /// <summary>
        /// Example 4: Bulk modification with single cache invalidation
        /// Scenario: Mark multiple devices as EOL
        /// </summary>
        public async Task BulkUpdateDevicesAsync(List<Guid> deviceIds, bool isEol)
        {
            if (_invalidationService == null)
                throw new InvalidOperationException("Call OpenProjectAsync first");

            using var workingDb = new WorkingDbModel(
                WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));

            // Hook context for deferred invalidation
            using var _ = _invalidationService.HookDbContext(workingDb);

            // Both counts printed here and after the save are taken from the list passed in. They
            // include ids that were not found.
            Console.WriteLine($"?? Updating {deviceIds.Count} devices...");

            // Update all devices
            foreach (var deviceId in deviceIds)
            {
                // Each device is only modified inside the loop. The single SaveChangesAsync after
                // the loop writes all of them at once, and an empty list still reaches that call.
                var device = await workingDb.CircuitDevices.FindAsync(deviceId);
                if (device != null)
                {
                    device.IsEol = isEol;
                }
            }

            // Single SaveChanges call ? single cache invalidation event
            await workingDb.SaveChangesAsync();

            Console.WriteLine($"? Updated {deviceIds.Count} devices, cache invalidated");
        }

        /// <summary>
        /// Example 5: Stored procedure invalidation
        /// Scenario: Stored procedure updates columns we can't track directly
        /// </summary>
        public void InvalidateCacheAfterStoredProcedure(string procedureName)
        {
            if (_invalidationService == null)
                throw new InvalidOperationException("Call OpenProjectAsync first");

            Console.WriteLine("?? Invalidating cache for stored procedure: " + procedureName + "...");

            // This is for changes made outside EF Core change tracking, which the hooked contexts
            // cannot observe.
            _invalidationService.InvalidateFromStoredProcedure(procedureName);

            Console.WriteLine("? Cache invalidated");
        }

        /// <summary>
        /// Example 6: Checking cache health (read-only)
        /// Scenario: Verify that circuit device was invalidated after label generation
        /// </summary>
        public void VerifyCacheInvalidation(Guid deviceId)
        {
            if (_serviceProvider == null || _cache == null)
                throw new InvalidOperationException("Call OpenProjectAsync first");

            // Create a new instance (transient scope)
            var addressGenerator = _serviceProvider.GetRequiredService<IDeviceAddressLabelGenerator>();

            // Get cached entity
            var projectCache = _cache as AlriMex.EntityCache.Core.ProjectCache;
            // Get returns null when the device is not cached, and then nothing is printed.
            var cached = projectCache?.CircuitDevices.Get(deviceId);

            if (cached != null)
            {
                Console.WriteLine($"Device {deviceId}");
                Console.WriteLine($"  IsDirty: {cached.IsDirty}");
                // An entity with no reasons prints an empty list after the colon.
                Console.WriteLine($"  DirtyReasons: {string.Join(", ", cached.DirtyReasons)}");

                // Query again
                var label = addressGenerator.GenerateDeviceAddressLabel(deviceId);
                Console.WriteLine($"  E-Code: {label}");
            }
        }

        /// <summary>
        /// Example 7: Performance monitoring
        /// Scenario: Check cache statistics for diagnostics panel
        /// </summary>
        public void ShowCacheStatistics()
        {
            // Unlike the other methods, this one prints a notice and returns instead of throwing,
            // so a diagnostics panel can call it at any time.
            if (_cache == null)
            {
                Console.WriteLine("Call OpenProjectAsync first");
                return;
            }

            var stats = _cache.GetStatistics();

            Console.WriteLine("?? Cache Statistics");
            Console.WriteLine(new string('=', 60));
            Console.WriteLine("Entity cache:");
            Console.WriteLine($"Total Entities:            {stats.TotalEntities,10:N0} entities");
            Console.WriteLine($"Dirty Entities:            {stats.DirtyEntities,10:N0} entities");
            // HitRate is printed as stored, with two decimals. It is not scaled, so it is expected
            // to already be a percentage.
            Console.WriteLine($"Cache Hit Rate:            {stats.HitRate,10:F2} %");
            Console.WriteLine($"Memory Usage:              {stats.ApproximateMemoryUsageMB,10:F2} MB");
            Console.WriteLine($"Uptime:                    {stats.Uptime.TotalMinutes,10:F2} minutes");
            Console.WriteLine();
        }

        /// <summary>
        /// Complete workflow example - simulating a full Revit session
        /// </summary>
        public async Task CompleteWorkflowExampleAsync()
        {
            // This catch logs the error and swallows it, so a failure in OpenProjectAsync, which
            // rethrows, ends the workflow without reaching the caller.
            try
            {
                Console.WriteLine("=== FireCAD.EntityCache Complete Workflow Example ===\n");

                // 1. Configure services (usually done in Bootstrapper)
                ConfigureServices();

                // 2. Open project
                await OpenProjectAsync();

                // Steps 3 to 5 print only their headings. The matching methods need ids and are
                // not called here.
                Console.WriteLine("Step 3: Generate Device Labels");

                Console.WriteLine("\nStep 4: Update Circuit");

                Console.WriteLine("Step 5: Verify Cache Invalidation");

                // 6. Show statistics
                Console.WriteLine("Step 6: Performance Statistics");
                ShowCacheStatistics();

                Console.WriteLine("=== Workflow complete ===");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\n? Error: {ex.Message}");
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Clean up resources
        /// </summary>
        public void CloseProject()
        {
            // The explicit IDisposable cast throws if the provider does not implement it. Setting
            // _cache to null afterwards makes a second call do nothing. _invalidationService is
            // left assigned.
            if (_cache != null)
            {
                ((IDisposable)_cache).Dispose();
                _cache = null;
                Console.WriteLine("? Project closed, cache disposed");
            }
        }
    }
}
