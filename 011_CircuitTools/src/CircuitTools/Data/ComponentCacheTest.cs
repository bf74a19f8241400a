/*
 * Runs a cache-only label diagnostic. It first checks that a cache provider is registered and
 * initialized and that both label generators resolve. It then takes up to 100 circuit devices with
 * non-empty ids from the ProjectCache and generates three labels for each under a stopwatch.
 * Counts, timing and up to five sample labels go into a SimpleCacheTestResult, which derives its
 * averages and throughput from those stored values. Any exception raised inside the test becomes a
 * failed result rather than propagating, while ShowCacheStats only logs the provider's statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Serilog;
using CircuitTools;
using CircuitTools.Data;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using SytaRa.DependencyInjection;

namespace CircuitTools.Data
{
    /// <summary>
    /// Simple diagnostic test for ComponentCache label generation
    /// Usage: SimpleCacheTest.TestCacheOnly();
    ///        SimpleCacheTest.ShowCacheStats();
    /// </summary>
    public static class SimpleCacheTest
    {
        /// <summary>
        /// Test label generation using only cached components
        /// </summary>
        public static SimpleCacheTestResult TestCacheOnly()
        {
            // TestDate is set before any check, so even a result that fails early records when the
            // attempt ran.
            var result = new SimpleCacheTestResult
            {
                TestDate = DateTime.Now
            };

            try
            {
                // Get all dependencies
                var cacheProvider = ServiceLocator.GetService<ICacheProvider>();
                // Each failed precondition returns at once with Success false and a message,
                // leaving counts at zero and the sample list empty.
                if (cacheProvider == null)
                {
                    result.Success = false;
                    result.Error = "No cache provider available";
                    return result;
                }

                // An uninitialized cache is rejected before generator lookup, so no labels are
                // attempted against a cache that is not ready.
                if (!cacheProvider.IsInitialized)
                {
                    result.Success = false;
                    result.Error = "Cache is not initialized";
                    return result;
                }

                var deviceAddressGen = ServiceLocator.GetService<IDeviceAddressLabelGenerator>();
                var wireGen = ServiceLocator.GetService<IWirePathLabelGenerator>();

                // Both generators are required because each device calls the address generator
                // once and the wire generator twice.
                if (deviceAddressGen == null || wireGen == null)
                {
                    result.Success = false;
                    result.Error = "Label generators not available";
                    return result;
                }

                // Get cache statistics
                var cacheStats = cacheProvider.GetStatistics();
                // Statistics are captured before any label is generated, so they describe the
                // cache as it stood when the test started.
                result.TotalEntitiesInCache = cacheStats.TotalEntities;
                result.DirtyEntities = cacheStats.DirtyEntities;

                // Get sample circuit devices from cache
                var projectCache = cacheProvider as ProjectCache;
                // The device list comes from ProjectCache.CircuitDevices, so any other provider
                // type fails here even if it is initialized.
                if (projectCache == null)
                {
                    result.Success = false;
                    result.Error = "Cache provider is not ProjectCache type";
                    return result;
                }

                // Get up to 100 circuit devices from cache
                var deviceList = projectCache.CircuitDevices.GetAll()
                    .Where(d => d.Entity.CircuitDeviceId != Guid.Empty)
                    .Take(100)
                    .ToList();

                // Empty-id devices are filtered out before the cap of 100 applies. For example,
                // 120 cached devices with 10 empty ids gives 100 tested, and 40 with 10 empty
                // gives 30.
                result.DevicesTested = deviceList.Count;

                // A cache holding no devices, or only empty-id ones, is reported as a failure
                // rather than as a successful run with zero labels.
                if (result.DevicesTested == 0)
                {
                    result.Success = false;
                    result.Error = "No circuit devices found in cache";
                    return result;
                }

                Log.Information("[SIMPLE_CACHE_TEST] Testing with {Count} devices from cache", result.DevicesTested);

                // Generate labels from cached data only
                var sw = Stopwatch.StartNew();

                // The stopwatch covers only this loop, so the timing excludes dependency lookup
                // and device enumeration.
                foreach (var deviceCached in deviceList)
                {
                    // Generate 3 labels per device
                    var label = deviceAddressGen.GenerateDeviceAddressLabel(deviceCached.Entity.CircuitDeviceId);
                    // The wire toward the previous device and the wire toward the next are
                    // generated as separate calls from the same device id.
                    var wireFrom = wireGen.GenerateWireLabelFromPrevious(deviceCached.Entity.CircuitDeviceId);
                    var wireTo = wireGen.GenerateWireLabelToNext(deviceCached.Entity.CircuitDeviceId);

                    // Three labels are counted per device even when a generator returns null, so
                    // this counts calls made rather than non-empty labels; 100 devices give 300.
                    result.LabelsGenerated += 3;

                    // Capture first 5 samples
                    if (result.SampleLabels.Count < 5)
                    {
                        // Only the first five devices are sampled, and null labels are stored as
                        // empty strings so readers of the samples need no null checks.
                        result.SampleLabels.Add(new SampleLabel
                        {
                            DeviceId = deviceCached.Entity.CircuitDeviceId,
                            DeviceLabel = label ?? string.Empty,
                            WireFrom = wireFrom ?? string.Empty,
                            WireTo = wireTo ?? string.Empty
                        });
                    }
                }

                sw.Stop();
                // This elapsed time feeds the AvgTimePerLabel and LabelsPerSecond values that are
                // logged below.
                result.TotalMilliseconds = sw.Elapsed.TotalMilliseconds;
                result.Success = true;

                // Log summary
                Log.Information("[SIMPLE_CACHE_TEST] ===== Cache Label Generation Test Results =====");
                Log.Information("[SIMPLE_CACHE_TEST] Devices: {Count}", result.DevicesTested);
                Log.Information("[SIMPLE_CACHE_TEST] Labels: {Count}", result.LabelsGenerated);
                Log.Information("[SIMPLE_CACHE_TEST] Total time: {Time:F2}ms", result.TotalMilliseconds);
                Log.Information("[SIMPLE_CACHE_TEST] Avg per label: {Avg:F2}ms", result.AvgTimePerLabel);
                Log.Information("[SIMPLE_CACHE_TEST] Labels/second: {Speed:F0}", result.LabelsPerSecond);
                Log.Information("[SIMPLE_CACHE_TEST] ==============================================");
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Error holds the exception's type name and message; any counts set before the
                // failure stay in the result.
                result.Error = $"{ex.GetType().Name}: {ex.Message}";
                Log.Error(ex, "[SIMPLE_CACHE_TEST] Test failed");
            }

            return result;
        }

        /// <summary>
        /// Show cache statistics to verify cache status
        /// </summary>
        public static void ShowCacheStats()
        {
            // Unlike TestCacheOnly, this does not require initialization; it logs IsInitialized as
            // one of the reported values.
            var cacheProvider = ServiceLocator.GetService<ICacheProvider>();
            if (cacheProvider == null)
            {
                Log.Warning("[CACHE_STATS] No cache provider available");
                return;
            }

            var stats = cacheProvider.GetStatistics();
            Log.Information("[CACHE_STATS] ===== Cache Statistics =====");
            Log.Information("[CACHE_STATS] Is Initialized: {IsInit}", cacheProvider.IsInitialized);
            Log.Information("[CACHE_STATS] Total Entities: {Total}", stats.TotalEntities);
            Log.Information("[CACHE_STATS] Dirty Entities: {Dirty}", stats.DirtyEntities);
            Log.Information("[CACHE_STATS] Cache Hits: {Hits}", stats.CacheHits);
            Log.Information("[CACHE_STATS] Cache Misses: {Misses}", stats.CacheMisses);
            Log.Information("[CACHE_STATS] Hit Rate: {HitRate:F1}%", stats.HitRate);
            Log.Information("[CACHE_STATS] Memory (approx): {Memory:F2}MB", stats.ApproximateMemoryUsageMB);
            Log.Information("[CACHE_STATS] Uptime: {Uptime}", stats.Uptime);
            Log.Information("[CACHE_STATS] ==========================");
        }
    }

    /// <summary>
    /// Results from cache-only label generation test
    /// </summary>
    public class SimpleCacheTestResult
    {
        public DateTime TestDate { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }

        // Cache state
        public int TotalEntitiesInCache { get; set; }
        /// <summary>
        /// Copied from the provider statistics at test start, not recomputed after labels are
        /// generated.
        /// </summary>
        public int DirtyEntities { get; set; }

        // Test execution
        public int DevicesTested { get; set; }
        /// <summary>
        /// Incremented by three per tested device and used as the divisor in both computed rates
        /// below.
        /// </summary>
        public int LabelsGenerated { get; set; }

        // Performance
        public double TotalMilliseconds { get; set; }

        // Sample data
        public List<SampleLabel> SampleLabels { get; set; } = new();

        // Computed properties
        public double AvgTimePerLabel => LabelsGenerated > 0 ? TotalMilliseconds / LabelsGenerated : 0;
        /// <summary>
        /// Labels per millisecond times 1000. For example, 300 labels in 150 ms gives 2000 per
        /// second, and a zero elapsed time yields 0 instead of dividing by zero.
        /// </summary>
        public double LabelsPerSecond => TotalMilliseconds > 0 ? (LabelsGenerated / TotalMilliseconds) * 1000 : 0;
    }
}
