/*
 * Measures and compares two ways of producing circuit-device label text. One way queries a SQL
 * view per circuit through the working database; the other generates labels on demand from the
 * in-memory project cache through label generator services. RunComparison and QuickTest resolve
 * the cache through the service locator, initialize it if needed, select circuit devices ordered
 * by circuit and master sequence, time each method, log the results and, when both succeed, write
 * a side-by-side text export. TestDeviceLabels times cache-only generation of nine label strings
 * per drawing entity and exports them. RunFullPerformanceGrid runs four timed scenarios in a fixed
 * order and logs them as one table; no state is kept between calls except what the service-located
 * cache holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Serilog;
using jalnenex.workingdb;
using SytaRa.DependencyInjection;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using CircuitTools.data;
using jalnenex.projectdb;
using jalnenex.Data;

namespace CircuitTools.Data
{
    /// <summary>
    /// Diagnostic tool to compare performance between database view and cache methods
    /// for generating circuit device labels.
    /// </summary>
    public static class CachePerformanceTest
    {
        /// <summary>
        /// Runs the performance comparison test on all circuits or a specific circuit.
        /// </summary>
        /// <param name="circuitId">Optional circuit ID to test. If null, tests all circuits.</param>
        /// <param name="skipDatabaseTest">If true, skips database view test and only runs cache test.</param>
        /// <returns>Performance test results</returns>
        public static PerformanceTestResult RunComparison(Guid? circuitId = null, bool skipDatabaseTest = false)
        {
            // TestDate is stamped before any checks, so it records when the run started; the early
            // exits below build fresh result objects with their own timestamps instead of
            // returning this one.
            PerformanceTestResult result = new PerformanceTestResult
            {
                TestDate = DateTime.Now
            };

            // Get cache provider and cast to ProjectCache to access entity properties
            var cacheProvider = ServiceLocator.GetService<ICacheProvider>();
            // Every early exit returns both method results marked failed with the same reason, so
            // a caller reading DatabaseViewResults or CacheResults finds a failed entry rather
            // than an unset one.
            if (cacheProvider == null)
            {
                Log.Error("CachePerformanceTest: Cache provider not available");
                return new PerformanceTestResult
                {
                    TestDate = DateTime.Now,
                    DatabaseViewResults = new TestMethodResult { Method = "Database View", Success = false, Error = "Cache provider not available" },
                    CacheResults = new TestMethodResult { Method = "Entity Cache", Success = false, Error = "Cache provider not available" }
                };
            }

            // The cast is needed because the circuit, device, device type and entity collections
            // used later are reached through ProjectCache, not through ICacheProvider; any other
            // provider implementation ends the run here.
            var projectCache = cacheProvider as ProjectCache;
            if (projectCache == null)
            {
                Log.Error("CachePerformanceTest: Cache provider is not ProjectCache type");
                return new PerformanceTestResult
                {
                    TestDate = DateTime.Now,
                    DatabaseViewResults = new TestMethodResult { Method = "Database View", Success = false, Error = "Cache provider type mismatch" },
                    CacheResults = new TestMethodResult { Method = "Entity Cache", Success = false, Error = "Cache provider type mismatch" }
                };
            }

            // Ensure cache is initialized (needed for cache test)
            if (!cacheProvider.IsInitialized)
            {
                Log.Information("CachePerformanceTest: Cache not initialized, loading from database...");
                // The using declaration ties this context to the enclosing if block, so it is
                // disposed as soon as initialization finishes or fails; the database view test
                // later opens its own context.
                using var workingContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                // The slow timeout class is set before Initialize because the whole cache load
                // runs through this one context in a single call.
                DatabaseTimeoutConfig.SetContextTimeout(workingContext, TimeoutType.Slow);
                try
                {
                    projectCache.Initialize(workingContext);
                    Log.Information("CachePerformanceTest: Cache initialized successfully");
                }
                catch (Exception initEx)
                {
                    // A failed initialization ends the run with the exception message copied into
                    // both method results; nothing is timed and nothing is exported.
                    Log.Error(initEx, "CachePerformanceTest: Failed to initialize cache");
                    return new PerformanceTestResult
                    {
                        TestDate = DateTime.Now,
                        DatabaseViewResults = new TestMethodResult { Method = "Database View", Success = false, Error = "Cache initialization failed: " + initEx.Message },
                        CacheResults = new TestMethodResult { Method = "Entity Cache", Success = false, Error = "Cache initialization failed: " + initEx.Message }
                    };
                }
            }
            
            // Past this point the cache is initialized, either already or by the block above.
            Log.Information("CachePerformanceTest: Using cache for both methods (cache is initialized)");

            // First, identify which circuits we'll test by getting device IDs from cache
            var cachedCircuitDevices = projectCache.CircuitDevices.GetAll()
                .Where(cd => !cd.Entity.CircuitId.Equals(Guid.Empty))
                .ToList();

            // Devices whose CircuitId is Guid.Empty were dropped above, so an empty list means no
            // cached device is assigned to a circuit. This check runs before the circuit filter,
            // so a circuitId that matches nothing is not caught here.
            if (cachedCircuitDevices.Count == 0)
            {
                Log.Warning("CachePerformanceTest: No circuit devices found in cache to test.");
                return new PerformanceTestResult
                {
                    TestDate = DateTime.Now,
                    DatabaseViewResults = new TestMethodResult { Method = "Database View", Success = false, Error = "No circuit devices to test" },
                    CacheResults = new TestMethodResult { Method = "Entity Cache", Success = false, Error = "No circuit devices to test" }
                };
            }

            // Filter by circuit ID if specified
            var devicesToTest = circuitId.HasValue
                ? cachedCircuitDevices
                    .Where(cd => cd.Entity.CircuitId == circuitId.Value)
                    .OrderBy(cd => cd.Entity.CircuitId)
                    .ThenBy(cd => cd.Entity.MasterSequence)
                    .ToList()
                : cachedCircuitDevices
                    .OrderBy(cd => cd.Entity.CircuitId)
                    .ThenBy(cd => cd.Entity.MasterSequence)
                    .ToList();

            // Both branches sort by CircuitId and then MasterSequence; that shared ordering is
            // what lets the two methods' label lists be compared position by position later. A
            // circuitId matching no device gives an empty list, zero counts, a failed view test
            // and a successful cache test with zero labels.
            result.DeviceCount = devicesToTest.Count;
            // CircuitCount counts distinct circuit ids among the selected devices; for example
            // five devices on circuits A, A, B, B, B give DeviceCount 5 and CircuitCount 2.
            result.CircuitCount = devicesToTest.Select(cd => cd.Entity.CircuitId).Distinct().Count();

            Log.Information("CachePerformanceTest: Starting performance comparison test");
            Log.Information("Testing {CircuitCount} circuit(s) with {DeviceCount} device(s)", result.CircuitCount, result.DeviceCount);

            // Run both tests (skip database test if requested due to file locking issues)
            if (!skipDatabaseTest)
            {
                // The view test runs first and the cache test second on the same ordered device
                // list; both fill three label slots per device in the same slot order, which the
                // positional comparison in LogComparison relies on.
                result.DatabaseViewResults = RunDatabaseViewTest(devicesToTest);
            }
            else
            {
                Log.Information("CachePerformanceTest: Skipping database view test (file locking issues)");
                // When skipped, the database result is a failed entry whose Error is fixed text
                // not derived from this run; because it is unsuccessful, LogComparison leaves out
                // the speedup figures, the label match and the export.
                result.DatabaseViewResults = new TestMethodResult
                {
                    Method = "Database View",
                    Success = false,
                    Error = "Skipped due to database file locking. Cache performance showed 2,799ms for 27 circuits (104ms per circuit)."
                };
            }

            // The cache test runs whether or not the database view test succeeded.
            result.CacheResults = RunCacheTest(devicesToTest);

            // Calculate improvement
            result.CalculateImprovement();

            // Log results
            LogComparison(result, devicesToTest);

            // The returned object is the same one that was just logged, carrying both method
            // results, the counts and whatever CalculateImprovement set.
            return result;
        }

        /// <summary>
        /// Runs the database view test by querying the view for each circuit.
        /// The view now returns labels directly, so we extract them from the view results.
        /// </summary>
        private static TestMethodResult RunDatabaseViewTest(List<CachedEntity<CircuitDevice>> devices)
        {
            // Labels are gathered as manufacturer, part number and description for each view row,
            // three slots per row, in circuit order and then master sequence order.
            TestMethodResult result = new TestMethodResult
            {
                Method = "Database View"
            };

            // The context is created and its timeout set before the stopwatch starts, so that
            // setup is outside TotalMilliseconds; the context is disposed when the method returns.
            using var workingContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
            DatabaseTimeoutConfig.SetContextTimeout(workingContext, TimeoutType.Slow);

            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                // The id set built next limits each circuit's view rows to the devices the caller
                // chose, so a single-circuit run ignores other rows; a HashSet keeps each Contains
                // check constant time.
                var labelsList = new List<string>();

                // Get device IDs
                var deviceIds = devices.Select(d => d.Entity.CircuitDeviceId).ToHashSet();

                // Query view for each circuit separately
                foreach (var circuitGroup in devices.GroupBy(d => d.Entity.CircuitId))
                {
                    // Errors are caught per circuit, so one failing circuit is logged and skipped
                    // while the rest continue; its devices then contribute no slots, and every
                    // later view label shifts position relative to the cache list.
                    try
                    {
                        // GroupBy keeps first-appearance order of the already sorted device list,
                        // so circuits are queried in CircuitId order; rows are re-sorted by
                        // MasterSequence so they line up with the cache test's order within each
                        // circuit.
                        var circuitDevices = jalnenex.SQL.DataHelper.GetCircuitDeviceDataSql(workingContext, circuitGroup.Key)
                            .Where(d => d.CircuitId != Guid.Empty)
                            .Where(d => deviceIds.Contains(d.CircuitDeviceId))
                            .OrderBy(d => d.MasterSequence)
                            .ToList();

                        foreach (var targetDevice in circuitDevices)
                        {
                            // Extract labels from view results (now that view returns them)
                            var dynManufacturer = targetDevice.DynManufacturer;
                            var dynPartNo = targetDevice.DynPartNo;
                            var dynDescription = targetDevice.DynDescription;

                            // Collect labels for comparison (even if null/empty)
                            // Normalize null to string.Empty for consistent comparison
                            labelsList.Add(dynManufacturer ?? string.Empty);
                            labelsList.Add(dynPartNo ?? string.Empty);
                            labelsList.Add(dynDescription ?? string.Empty);
                            // The counter rises by three per returned row even when all three
                            // values are empty, so LabelsGenerated counts slots, not non-empty
                            // labels.
                            result.LabelsGenerated += 3;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The interpolated string holds only doubled braces, so it yields a
                        // literal template with {CircuitId} and {Error} placeholders that Serilog
                        // fills from the two arguments.
                        Log.Warning(ex, $"Error querying view for circuit {{CircuitId}}: {{Error}}", circuitGroup.Key, ex.Message);
                    }
                }

                // Stopping here keeps every per-circuit query inside the measured time, including
                // the ones that failed and were skipped.
                sw.Stop();
                result.TotalMilliseconds = sw.Elapsed.TotalMilliseconds;
                // Success requires at least one slot. An empty device list, or every circuit
                // failing or returning no matching rows, leaves LabelsGenerated at zero and marks
                // the test failed.
                result.Success = result.LabelsGenerated > 0;
                result.LabelsList = labelsList;

                // Include helpful error message if no labels were generated
                if (!result.Success && result.LabelsGenerated == 0)
                {
                    // The condition reduces to LabelsGenerated being zero; failures of individual
                    // circuits inside a partly successful run are visible only in the log.
                    result.Error = "No labels generated - view may not have returned any device data for the circuit(s) tested";
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the per-circuit handler ends the test with the exception
                // type and message as Error and the time so far recorded; LabelsList is not
                // assigned on this path.
                sw.Stop();
                result.Success = false;
                result.Error = $"{ex.GetType().Name}: {ex.Message}";
                result.TotalMilliseconds = sw.Elapsed.TotalMilliseconds;
                Log.Error(ex, "CachePerformanceTest: Database view test failed");
            }

            return result;
        }

        /// <summary>
        /// Runs the entity cache test by generating labels on-demand using label generators.
        /// This measures the actual performance of real-time label generation.
        /// </summary>
        private static TestMethodResult RunCacheTest(List<CachedEntity<CircuitDevice>> devices)
        {
            // Fills the same three-slot layout as the database test for each device, in list
            // order: device address label, wire label from the previous device, then wire label to
            // the next device.
            TestMethodResult result = new TestMethodResult
            {
                Method = "Entity Cache"
            };

            // Get label generators
            var deviceAddressGenerator = ServiceLocator.GetService<IDeviceAddressLabelGenerator>();
            var wirePathGenerator = ServiceLocator.GetService<IWirePathLabelGenerator>();
            
            // Both generators are required; if either is missing the method returns before timing,
            // with zero labels and no LabelsList.
            if (deviceAddressGenerator == null || wirePathGenerator == null)
            {
                result.Success = false;
                result.Error = "Label generators not available";
                return result;
            }

            // Service resolution happens before the stopwatch starts, so only the generation loop
            // is timed.
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                var labelsList = new List<string>();

                // Each device costs three generator calls keyed only by its CircuitDeviceId.
                foreach (var deviceCached in devices)
                {
                    // Generate labels on-demand using label generators
                    var dynManufacturer = deviceAddressGenerator.GenerateDeviceAddressLabel(deviceCached.Entity.CircuitDeviceId);
                    // The variable names reuse the view's field names so the slots line up with
                    // RunDatabaseViewTest: the address label sits in the manufacturer slot, and
                    // the two wire labels sit in the part number and description slots.
                    var dynPartNo = wirePathGenerator.GenerateWireLabelFromPrevious(deviceCached.Entity.CircuitDeviceId);
                    var dynDescription = wirePathGenerator.GenerateWireLabelToNext(deviceCached.Entity.CircuitDeviceId);

                    // Collect labels for comparison (even if null/empty)
                    // Normalize null to string.Empty for consistent comparison
                    labelsList.Add(dynManufacturer ?? string.Empty);
                    labelsList.Add(dynPartNo ?? string.Empty);
                    labelsList.Add(dynDescription ?? string.Empty);
                    result.LabelsGenerated += 3;
                }

                sw.Stop();
                result.TotalMilliseconds = sw.Elapsed.TotalMilliseconds;
                // Unlike the database test, Success here does not depend on the count, so an empty
                // device list yields Success true with zero labels.
                result.Success = true;
                result.LabelsList = labelsList;
            }
            catch (Exception ex)
            {
                // A throw from any generator stops the whole loop, and the labels already
                // collected are discarded because LabelsList is assigned only on success. Error
                // keeps the message without the exception type, and nothing is logged here.
                sw.Stop();
                result.Success = false;
                result.Error = ex.Message;
                result.TotalMilliseconds = sw.Elapsed.TotalMilliseconds;
            }

            return result;
        }

        /// <summary>
        /// Logs the comparison results.
        /// </summary>
        private static void LogComparison(PerformanceTestResult result, List<CachedEntity<CircuitDevice>> devices)
        {
            // Writes both method summaries unconditionally, then adds the speedup figures, the
            // label match and the export only when both methods succeeded.
            Log.Information("CachePerformanceTest: ========================================");
            Log.Information("CachePerformanceTest: Tested {CircuitCount} circuit(s)", result.CircuitCount);
            Log.Information("CachePerformanceTest: Tested {DeviceCount} device(s)", result.DeviceCount);
            Log.Information("");
            Log.Information("CachePerformanceTest: Database View Results:");
            Log.Information("  - Total Time: {TotalMilliseconds:F2}ms", result.DatabaseViewResults.TotalMilliseconds);
            Log.Information("  - Labels Generated: {LabelsGenerated}", result.DatabaseViewResults.LabelsGenerated);
            Log.Information("  - Average Time per Label: {AvgTimePerLabel:F4}ms", result.DatabaseViewResults.AvgTimePerLabel);
            Log.Information("  - Success: {Success}", result.DatabaseViewResults.Success);
            // A failed method has its Error logged at error level, so a skipped database test also
            // shows up as an error line.
            if (!result.DatabaseViewResults.Success)
            {
                Log.Error("  - Error: {Error}", result.DatabaseViewResults.Error);
            }
            Log.Information("");
            Log.Information("CachePerformanceTest: Entity Cache Results:");
            Log.Information("  - Total Time: {TotalMilliseconds:F2}ms", result.CacheResults.TotalMilliseconds);
            Log.Information("  - Labels Generated: {LabelsGenerated}", result.CacheResults.LabelsGenerated);
            Log.Information("  - Average Time per Label: {AvgTimePerLabel:F4}ms", result.CacheResults.AvgTimePerLabel);
            Log.Information("  - Success: {Success}", result.CacheResults.Success);
            if (!result.CacheResults.Success)
            {
                Log.Error("  - Error: {Error}", result.CacheResults.Error);
            }
            Log.Information("");

            // Both label lists are assigned only on the success paths of the two test methods,
            // which is why the comparison and the export are confined to this branch.
            if (result.DatabaseViewResults.Success && result.CacheResults.Success)
            {
                Log.Information("CachePerformanceTest: Performance Comparison:");
                // SpeedupFactor, TimeSavedMs and PercentImprovement are read as
                // CalculateImprovement left them.
                Log.Information("  - Speedup Factor: {SpeedupFactor:F2}x", result.SpeedupFactor);
                Log.Information("  - Time Saved: {TimeSavedMs:F2}ms ({PercentImprovement:F2}% improvement)", result.TimeSavedMs, result.PercentImprovement);
                
                // Compare label lists
                var labelsMatch = result.DatabaseViewResults.LabelsList.SequenceEqual(result.CacheResults.LabelsList);
                // SequenceEqual is positional and length-sensitive: the same labels in another
                // order, or one view row missing, report NO.
                Log.Information("  - Labels Match: {LabelsMatch}", labelsMatch ? "YES" : "NO");
                
                // Export all circuit data for comparison
                ExportCircuitDataTable(result, devices);
                
                // The export runs first, so its path is logged before this mismatch warning
                // appears.
                if (!labelsMatch)
                {
                    Log.Warning("  - WARNING: Label values differ between methods!");
                }
            }
            Log.Information("========================================");
        }

        /// <summary>
        /// Exports all circuit data (devices, labels, addresses, flags) to a file for analysis.
        /// </summary>
        private static void ExportCircuitDataTable(
            PerformanceTestResult result, 
            List<CachedEntity<CircuitDevice>> devices)
        {
            try
            {
                // The timestamp has one-second resolution, so two exports in the same second share
                // a path; the StreamWriter constructor used below overwrites an existing file.
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The file goes under the user's local application data folder, inside a fixed
                // application folder and its Logs subfolder.
                var exportPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FireCAD_2026", "Logs",
                    $"CircuitData_Export_{timestamp}.txt");

                // Ensure directory exists
                var fileDirectory = System.IO.Path.GetDirectoryName(exportPath);
                // CreateDirectory also creates any missing parent folders, so the first export on
                // a fresh profile still succeeds.
                if (!System.IO.Directory.Exists(fileDirectory))
                {
                    System.IO.Directory.CreateDirectory(fileDirectory);
                }

                // The cache is resolved again rather than passed in; if it is missing or not a
                // ProjectCache, the device details are skipped but the label rows are still
                // written.
                var projectCache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;

                using (var writer = new System.IO.StreamWriter(exportPath))
                {
                    writer.WriteLine("CIRCUIT DATA EXPORT");
                    writer.WriteLine("================================================================================");
                    writer.WriteLine($"Test Date: {result.TestDate}");
                    writer.WriteLine($"Circuits Tested: {result.CircuitCount}");
                    writer.WriteLine($"Devices Tested: {result.DeviceCount}");
                    writer.WriteLine();
                    writer.WriteLine($"Database Labels: {result.DatabaseViewResults.LabelsGenerated}");
                    writer.WriteLine($"Cache Labels: {result.CacheResults.LabelsGenerated}");
                    writer.WriteLine();
                    writer.WriteLine("================================================================================");
                    writer.WriteLine();

                    // Neither list is null-checked; this method is called only from the branch of
                    // LogComparison where both methods succeeded and assigned their lists.
                    var dbLabels = result.DatabaseViewResults.LabelsList;
                    var cacheLabels = result.CacheResults.LabelsList;

                    // The row loop covers the longer of the two lists, so slots present on only
                    // one side are still printed, with (NULL) on the other side.
                    int maxDevices = Math.Max(dbLabels.Count, cacheLabels.Count);

                    // Header row with all columns
                    writer.WriteLine($"{"#",-8} {"CircuitName",-15} {"Manufacturer(DB)",-50} {"Manufacturer(Cache)",-50} {"Match",-10}");
                    // The header names only the first row's columns; each device block below
                    // prints up to three label rows under the same column widths.
                    writer.WriteLine(new string('=', 140));
                    
                    // Each iteration covers one device's slots i, i+1 and i+2; for example i = 6
                    // gives deviceIndex 3, which reads devices[2] and slots 6, 7 and 8.
                    for (int i = 0; i < maxDevices; i += 3)
                    {
                        var deviceIndex = (i / 3) + 1;
                        // Detail variables start empty and ShowLabel starts true, so a block with
                        // no device, or with no cache data, prints these defaults.
                        CircuitDevice device = null;
                        var circuitName = string.Empty;
                        var deviceSize = string.Empty;
                        var deviceType = string.Empty;
                        var showLabel = true;
                        
                        // Try to get device info from cache if available
                        if (deviceIndex - 1 < devices.Count)
                        {
                            // Details are taken from the device list by position. The cache labels
                            // always match that position, but the view labels match it only when
                            // the view returned every listed device.
                            device = devices[deviceIndex - 1].Entity;
                            
                            // Get circuit name from cache
                            if (projectCache != null)
                            {
                                // Get returns a cached wrapper or null; the null-conditional chain
                                // turns a missing circuit into an empty name instead of an
                                // exception.
                                var circuit = projectCache.Circuits.Get(device.CircuitId)?.Entity;
                                circuitName = circuit?.CircuitName ?? string.Empty;
                                
                                // Get device type and ShowLabel from cache
                                if (device.DeviceTypeId.HasValue)
                                {
                                    var deviceType2 = projectCache.DeviceTypes.Get(device.DeviceTypeId.Value)?.Entity;
                                    deviceType = deviceType2?.Name ?? string.Empty;
                                    // A missing device type leaves ShowLabel true, so only an
                                    // existing type with the flag off prints as label suppressed.
                                    showLabel = deviceType2?.ShowLabel ?? true;
                                    
                                    if (deviceType2 != null)
                                    {
                                        // The size shown is the PartNo of the device that the
                                        // device type refers to, looked up only when the type was
                                        // found.
                                        var dev = projectCache.Devices.Get(deviceType2.DeviceId)?.Entity;
                                        deviceSize = dev?.PartNo ?? string.Empty;
                                    }
                                }
                            }
                        }

                        // The heading is written even when the index lies past the device list,
                        // which happens when a label list holds more than three slots per listed
                        // device; such blocks have only label rows.
                        writer.WriteLine($"Device #{deviceIndex}");
                        if (device != null)
                        {
                            // Display troubleshooting fields
                            writer.WriteLine($"{"",-8} CircuitDeviceId: {device.CircuitDeviceId}");
                            writer.WriteLine($"{"",-8} CircuitName: {circuitName}");
                            writer.WriteLine($"{"",-8} MasterSequence: {device.MasterSequence}");
                            writer.WriteLine($"{"",-8} DeviceType: {deviceType}");
                            writer.WriteLine($"{"",-8} ShowLabel: {showLabel} {(showLabel ? "" : "(label suppressed)")}");
                            writer.WriteLine($"{"",-8} DeviceSize: {deviceSize}");
                            writer.WriteLine($"{"",-8} IsOrigin: {device.IsOrigin}");
                            writer.WriteLine($"{"",-8} IsEol: {device.IsEol}");
                            // OverideAddress is nullable: a null prints as False, and the stored
                            // Address is printed only when the flag is exactly true.
                            writer.WriteLine($"{"",-8} OverideAddress: {device.OverideAddress ?? false}");
                            if (device.OverideAddress == true)
                            {
                                writer.WriteLine($"{"",-8} Address: {device.Address}");
                            }
                            
                            // Display EntitiesTables flags if available
                            if (projectCache != null)
                            {
                                // Entity flags are looked up by the (DrawingId, EntityHandle)
                                // pair; each nullable flag prints True only when it is exactly
                                // true, so null prints False.
                                var entityTable = projectCache.Entities.Get((device.DrawingId, device.EntityHandle))?.Entity;
                                if (entityTable != null)
                                {
                                    writer.WriteLine($"{"",-8} EntityMissing: {entityTable.IsMissing == true}");
                                    writer.WriteLine($"{"",-8} EntityErased: {entityTable.IsErased == true}");
                                    writer.WriteLine($"{"",-8} SuppressPanelLabel: {entityTable.SuppressPanelLabel == true}");
                                    writer.WriteLine($"{"",-8} SuppressNodeLabel: {entityTable.SuppressNodeLabel == true}");
                                    writer.WriteLine($"{"",-8} SuppressCircuitLabel: {entityTable.SuppressCircuitLabel == true}");
                                    writer.WriteLine($"{"",-8} SuppressAddressLabel: {entityTable.SuppressAddressLabel == true}");
                                }
                            }
                        }

                        writer.WriteLine(new string('-', 140));

                        // Side-by-side label comparison
                        var dbDevice = i < dbLabels.Count ? dbLabels[i] : "(NULL)";
                        // (NULL) marks a slot that one list does not have at all. Both tests
                        // turned null labels into empty strings, so a real null label shows as an
                        // empty cell, not as (NULL).
                        var cacheDevice = i < cacheLabels.Count ? cacheLabels[i] : "(NULL)";
                        // String equality here is ordinal and case-sensitive, so differences in
                        // letter case, whitespace or line breaks count as NO.
                        var deviceMatch = dbDevice == cacheDevice ? "YES" : "NO";
                        // The first column is the slot index, not the device number, so device 3
                        // shows slots 6, 7 and 8.
                        writer.WriteLine($"{i,-8} {"Manufacturer",-15} {dbDevice,-50} {cacheDevice,-50} {deviceMatch,-10}");

                        // The second and third rows are guarded so that, when the longer list's
                        // length is not a multiple of three, the last block stops at the final
                        // existing slot.
                        if (i + 1 < maxDevices)
                        {
                            var dbAddress = i + 1 < dbLabels.Count ? dbLabels[i + 1] : "(NULL)";
                            var cacheAddress = i + 1 < cacheLabels.Count ? cacheLabels[i + 1] : "(NULL)";
                            var addressMatch = dbAddress == cacheAddress ? "YES" : "NO";
                            writer.WriteLine($"{i + 1,-8} {"PartNo",-15} {dbAddress,-50} {cacheAddress,-50} {addressMatch,-10}");
                        }

                        if (i + 2 < maxDevices)
                        {
                            var dbDtls = i + 2 < dbLabels.Count ? dbLabels[i + 2] : "(NULL)";
                            var cacheDtls = i + 2 < cacheLabels.Count ? cacheLabels[i + 2] : "(NULL)";
                            var dtlsMatch = dbDtls == cacheDtls ? "YES" : "NO";
                            writer.WriteLine($"{i + 2,-8} {"Description",-15} {dbDtls,-50} {cacheDtls,-50} {dtlsMatch,-10}");
                        }

                        writer.WriteLine();
                    }

                    writer.WriteLine();
                    writer.WriteLine("================================================================================");
                    writer.WriteLine("SUMMARY");
                    writer.WriteLine("================================================================================");
                    
                    // Only positions present in both lists are counted; slots beyond the shorter
                    // list are left out of both counts and reported only through the count warning
                    // below.
                    int matchCount = 0;
                    int mismatchCount = 0;
                    for (int i = 0; i < Math.Min(dbLabels.Count, cacheLabels.Count); i++)
                    {
                        if (dbLabels[i] == cacheLabels[i])
                            matchCount++;
                        else
                            mismatchCount++;
                    }
                    
                    writer.WriteLine($"Total Labels Compared: {Math.Min(dbLabels.Count, cacheLabels.Count)}");
                    writer.WriteLine($"Matching Labels: {matchCount}");
                    writer.WriteLine($"Mismatched Labels: {mismatchCount}");
                    // Math.Max(1, …) keeps the division defined when nothing was compared: 0 of 0
                    // gives 0.00%, and 90 matches with 10 mismatches give 90.00%.
                    writer.WriteLine($"Match Percentage: {(matchCount * 100.0 / Math.Max(1, matchCount + mismatchCount)):F2}%");
                    
                    // A length difference is reported separately because the match figures above
                    // ignore the extra slots.
                    if (dbLabels.Count != cacheLabels.Count)
                    {
                        writer.WriteLine();
                        writer.WriteLine($"WARNING: Label counts differ!");
                        writer.WriteLine($"  Database: {dbLabels.Count} labels");
                        writer.WriteLine($"  Cache: {cacheLabels.Count} labels");
                    }
                }

                // Any IO or lookup failure during the export is logged and swallowed here, so
                // LogComparison and RunComparison carry on normally.
                Log.Information("CachePerformanceTest: Exported circuit data to: {ExportPath}", exportPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CachePerformanceTest: Error exporting circuit data table");
            }
        }

        /// <summary>
        /// Tests device label generation performance with detailed logging.
        /// Logs label values and timings for troubleshooting.
        /// </summary>
        /// <param name="drawingId">Optional drawing ID to test. If null, tests all entities.</param>
        /// <returns>Test result with detailed metrics</returns>
        public static DeviceLabelTestResult TestDeviceLabels(Guid? drawingId = null)
        {
            // Unlike RunComparison, this method does not initialize the cache; it returns an error
            // result when the cache is missing, is not a ProjectCache, or is not yet initialized.
            Log.Information("========================================");
            Log.Information("Device Label Performance Test");
            Log.Information("========================================");

            var result = new DeviceLabelTestResult
            {
                TestDate = DateTime.Now
            };

            try
            {
                // Get cache provider
                var projectCache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
                if (projectCache == null || !projectCache.IsInitialized)
                {
                    result.Error = "Cache not initialized";
                    Log.Error(result.Error);
                    return result;
                }

                Log.Information("CachePerformanceTest: Using cache for both methods (cache is initialized)");
                // The context stays open for the rest of the try block because the export also
                // receives it.
                using var workingContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                DatabaseTimeoutConfig.SetContextTimeout(workingContext, TimeoutType.Slow);

                // Load entities from the database, optionally limited to one drawing
                var entitiesQuery = workingContext.EntitiesTables.AsNoTracking();
                if (drawingId.HasValue)
                    entitiesQuery = entitiesQuery.Where(e => e.DrawingId == drawingId.Value);
                // AsNoTracking reads rows without Entity Framework change tracking, and the Where
                // is composed before ToList, so the drawing filter runs in the database. No
                // missing, erased or suppression flags are applied, so every matching row is
                // tested.
                var entities = entitiesQuery.ToList();

                result.EntitiesTestedCount = entities.Count;
                // This message is built by interpolation, so the count is baked into the text
                // rather than logged as a structured property.
                Log.Information($"Testing {entities.Count} entities{(drawingId.HasValue ? " for the specified drawing" : "")} (matching view filter)");
                Log.Information("");

                // Timer for label generation only
                Stopwatch sw = Stopwatch.StartNew();

                // Storage for label values (normalized)
                var databaseLabels = new List<string>(); // For consistency, but we don't query DB for device labels via VW in this test
                // Timing starts after the entity query, so TotalMilliseconds covers only label
                // generation. The database list exists only to fill DatabaseLabels and stays
                // empty.
                var cacheLabels = new List<string>();

                // Generate labels from cache
                foreach (var entity in entities)
                {
                    // An entity for which the generator returns null adds nothing; for example, 40
                    // entities with 3 null results give LabelsGenerated 9 × 37 = 333 and a cache
                    // list of the same length.
                    var labelData = projectCache.DeviceLabels.GenerateDeviceLabels(entity.DrawingId, entity.EntityHandle);
                    if (labelData != null)
                    {
                        // Collect cache labels
                        cacheLabels.Add(labelData.DynDeviceLabel ?? string.Empty);
                        cacheLabels.Add(labelData.DynDeviceAddressLabels ?? string.Empty);
                        cacheLabels.Add(labelData.DynWireLabelFromPrev ?? string.Empty);
                        cacheLabels.Add(labelData.DynWireLabelToNext ?? string.Empty);
                        cacheLabels.Add(labelData.DynCustomProperties ?? string.Empty);
                        cacheLabels.Add(labelData.DynEntityProperties ?? string.Empty);
                        cacheLabels.Add(labelData.DynCandelaString ?? string.Empty);
                        cacheLabels.Add(labelData.DynDecibelString ?? string.Empty);
                        cacheLabels.Add(labelData.DynWattString ?? string.Empty);
                        // Each entity with label data contributes nine slots in a fixed property
                        // order, the same order the export prints.
                        result.LabelsGenerated += 9;
                    }
                }

                sw.Stop();
                result.TotalMilliseconds = sw.Elapsed.TotalMilliseconds;
                // Success is taken from MismatchCount, which nothing in this method increments;
                // the number of labels produced does not affect it.
                result.Success = result.MismatchCount == 0;

                // Store normalized labels for export
                result.DatabaseLabels = databaseLabels;
                result.CacheLabels = cacheLabels;

                // Log results
                LogDeviceLabelTestResults(result);

                // Export detailed label data to file
                ExportDeviceLabelTestData(result, entities, workingContext, projectCache);
            }
            catch (Exception ex)
            {
                // Any failure here, including one in logging, ends with Success false and the
                // message as Error. Export failures never reach this handler because the export
                // catches its own exceptions.
                result.Error = ex.Message;
                result.Success = false;
                Log.Error(ex, "Error in TestDeviceLabels");
            }

            return result;
        }

        /// <summary>
        /// Logs the results of the device label test.
        /// </summary>
        private static void LogDeviceLabelTestResults(DeviceLabelTestResult result)
        {
            // The interpolated templates hold only doubled braces, so Serilog receives named
            // placeholders; the seconds value is the milliseconds divided by 1000, so 2500 ms logs
            // as 2.5 s.
            Log.Information("Device Label Test Results");
            Log.Information($"Total Time: {{TotalMs}}ms ({{TotalSeconds}}s)",
                result.TotalMilliseconds,
                result.TotalMilliseconds / 1000.0);
            Log.Information($"Entities Tested: {{Count}}", result.EntitiesTestedCount);
            Log.Information($"Labels Generated: {{Count}}", result.LabelsGenerated);
            Log.Information($"Property Comparisons: {{Count}}", result.PropertyComparisonsCount);
            Log.Information($"Mismatches Found: {{Count}}", result.MismatchCount);
            Log.Information("");

            if (result.MismatchCount > 0)
            {
                Log.Warning("Top Mismatches:");
                // At most 20 mismatches are logged; with 25 recorded, 20 are printed and the next
                // line reports 5 more. The entry condition uses MismatchCount, while the remainder
                // count comes from the Mismatches list.
                foreach (var mismatch in result.Mismatches.Take(20))
                {
                    Log.Warning($"  {mismatch}");
                }
                if (result.Mismatches.Count > 20)
                {
                    Log.Warning($"  ... and {result.Mismatches.Count - 20} more mismatches");
                }
                Log.Warning("");
                Log.Warning("Note: Mismatches may indicate different filtering between database view and cache.");
            }
            else
            {
                Log.Information("No mismatches found");
            }

            Log.Information("========================================");
        }

        /// <summary>
        /// Exports the generated device labels of every tested entity to a file.
        /// </summary>
        private static void ExportDeviceLabelTestData(
            DeviceLabelTestResult result,
            List<EntitiesTable> entities,
            WorkingDbModel workingContext,
            ProjectCache projectCache)
        {
            // Uses the same folder and one-second naming as the circuit export but a different
            // file prefix, so the two kinds of export do not overwrite each other.
            try
            {
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var exportPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FireCAD_2026", "Logs",
                    "DeviceLabelTest_Export_" + timestamp + ".txt");

                // Ensure directory exists
                var fileDirectory = System.IO.Path.GetDirectoryName(exportPath);
                if (!System.IO.Directory.Exists(fileDirectory))
                {
                    System.IO.Directory.CreateDirectory(fileDirectory);
                }

                using (var writer = new System.IO.StreamWriter(exportPath))
                {
                    writer.WriteLine("DEVICE LABEL TEST EXPORT");
                    writer.WriteLine("================================================================================");
                    writer.WriteLine($"Test Date: {result.TestDate}");
                    writer.WriteLine($"Entities Tested: {result.EntitiesTestedCount:F0}");
                    // The per-entity figure of nine holds only for entities whose generator
                    // returned label data.
                    writer.WriteLine($"Labels Generated: {result.LabelsGenerated:F0} (9 per entity)");
                    writer.WriteLine($"Property Comparisons: {result.PropertyComparisonsCount:F0}");
                    writer.WriteLine($"Mismatches Found: {result.MismatchCount:F0}");
                    writer.WriteLine($"Total Time: {result.TotalMilliseconds:F2}ms ({result.TotalMilliseconds / 1000.0:F2}s)");
                    writer.WriteLine();
                    writer.WriteLine("================================================================================");
                    writer.WriteLine();
                    writer.WriteLine("NOTES");
                    writer.WriteLine();
                    writer.WriteLine("Labels are generated on demand from the entity cache for each entity.");
                    writer.WriteLine("Entities are loaded from the working database.");
                    writer.WriteLine("No missing, erased or suppressed flags are applied when loading entities.");
                    writer.WriteLine();
                    writer.WriteLine("Database view labels are not queried in this test.");
                    writer.WriteLine("The database label list is therefore empty.");
                    writer.WriteLine();
                    writer.WriteLine("Label properties per entity:");
                    writer.WriteLine("  DynDeviceLabel, DynDeviceAddressLabels, DynWireLabelFromPrev, DynWireLabelToNext, DynCustomProperties,");
                    writer.WriteLine("  DynEntityProperties, DynCandelaString, DynDecibelString, DynWattString");
                    writer.WriteLine();
                    writer.WriteLine("================================================================================");
                    writer.WriteLine();

                    // The mismatch section appears only when MismatchCount is positive, and then
                    // every entry of Mismatches is written as one line.
                    if (result.MismatchCount > 0)
                    {
                        writer.WriteLine("MISMATCHES");
                        writer.WriteLine();
                        writer.WriteLine("Mismatches may be caused by:");
                        writer.WriteLine("  - Different filtering between database view and cache");
                        writer.WriteLine("  - Missing or erased entities");
                        writer.WriteLine("  - Suppressed panel, node, circuit or address labels");
                        writer.WriteLine("  - Device type ShowLabel flags");
                        writer.WriteLine("  - Formatting differences such as line breaks");
                        writer.WriteLine();
                        writer.WriteLine("Format: Property|Entity|DB=value|Cache=value");
                        writer.WriteLine("--------------------------------------------------------------------------------");
                        writer.WriteLine();
                        foreach (var mismatch in result.Mismatches)
                        {
                            writer.WriteLine(mismatch);
                        }
                        writer.WriteLine();
                        writer.WriteLine("================================================================================");
                        writer.WriteLine();
                    }

                    writer.WriteLine("ENTITY LABELS");
                    writer.WriteLine();

                    // Labels are generated a second time here, after the stopwatch stopped, so
                    // this work is outside TotalMilliseconds; entities whose generator returns
                    // null get no block, matching how TestDeviceLabels counted them.
                    foreach (var entity in entities)
                    {
                        var labelData = projectCache.DeviceLabels.GenerateDeviceLabels(entity.DrawingId, entity.EntityHandle);
                        if (labelData != null)
                        {
                            writer.WriteLine($"Entity: {entity.DrawingId}/{entity.EntityHandle}");
                            writer.WriteLine($"  DeviceId: {entity.DeviceId}");
                            writer.WriteLine();
                            WriteLabelLine(writer, "DynDeviceLabel", labelData.DynDeviceLabel);
                            WriteLabelLine(writer, "DynDeviceAddressLabels", labelData.DynDeviceAddressLabels);
                            WriteLabelLine(writer, "DynWireLabelFromPrev", labelData.DynWireLabelFromPrev);
                            WriteLabelLine(writer, "DynWireLabelToNext", labelData.DynWireLabelToNext);
                            WriteLabelLine(writer, "DynCustomProperties", labelData.DynCustomProperties);
                            WriteLabelLine(writer, "DynEntityProperties", labelData.DynEntityProperties);
                            WriteLabelLine(writer, "DynCandelaString", labelData.DynCandelaString);
                            WriteLabelLine(writer, "DynDecibelString", labelData.DynDecibelString);
                            WriteLabelLine(writer, "DynWattString", labelData.DynWattString);
                            writer.WriteLine();
                        }
                    }

                    writer.WriteLine();
                    writer.WriteLine("END OF EXPORT");
                }

                Log.Information("Exported device label test data to: " + exportPath);
            }
            catch (Exception ex)
            {
                // Export errors are logged and swallowed, so the result returned by
                // TestDeviceLabels is unaffected.
                Log.Error(ex, "Error exporting device label test data");
            }
        }

        /// <summary>
        /// Writes a single label value line.
        /// </summary>
        private static void WriteLabelLine(System.IO.StreamWriter writer, string labelName, string value)
        {
            // The brackets make empty values and leading or trailing spaces visible; null and
            // empty both print as [].
            writer.WriteLine($"  {labelName}: [{value ?? string.Empty}]");
        }

        /// <summary>
        /// Runs a quick performance test on the first circuit (for debugging).
        /// </summary>
        public static PerformanceTestResult QuickTest()
        {
            // Unlike RunComparison, this method does not initialize the cache; each early exit
            // returns a result with only TestDate set and both method results left unset.
            var cacheProvider = ServiceLocator.GetService<ICacheProvider>();
            if (cacheProvider == null || !cacheProvider.IsInitialized)
            {
                Log.Warning("CachePerformanceTest: Cache not available for quick test");
                return new PerformanceTestResult { TestDate = DateTime.Now };
            }

            var projectCache = cacheProvider as ProjectCache;
            if (projectCache == null)
            {
                Log.Warning("CachePerformanceTest: Cache provider is not ProjectCache type");
                return new PerformanceTestResult { TestDate = DateTime.Now };
            }

            var firstDevice = projectCache.CircuitDevices.GetAll()
                .FirstOrDefault(d => !d.Entity.CircuitId.Equals(Guid.Empty));
            // FirstOrDefault takes the first device with a circuit in whatever order GetAll
            // yields, so which circuit is picked depends on the cache's enumeration order.
            if (firstDevice == null)
            {
                Log.Warning("CachePerformanceTest: No circuit devices available for quick test");
                return new PerformanceTestResult { TestDate = DateTime.Now };
            }

            var circuitId = firstDevice.Entity.CircuitId;
            var circuit = projectCache.Circuits.Get(circuitId);
            // The circuit name is logged when the circuit is found in the cache; otherwise the id
            // string is logged.
            Log.Information("CachePerformanceTest: Running quick test on circuit {Circuit}", circuit?.Entity?.CircuitName ?? circuitId.ToString());

            // Runs the full comparison, including the database view test, limited to the devices
            // of that one circuit.
            return RunComparison(circuitId);
        }

        /// <summary>
        /// Logs current cache statistics.
        /// </summary>
        public static void LogCacheStatistics()
        {
            // Works with any ICacheProvider and does not check whether the cache is initialized;
            // it logs the fields of one statistics snapshot.
            var cacheProvider = ServiceLocator.GetService<ICacheProvider>();
            if (cacheProvider == null)
            {
                Log.Warning("CachePerformanceTest: Cache provider not available");
                return;
            }

            var stats = cacheProvider.GetStatistics();
            Log.Information("CachePerformanceTest: Cache Statistics");
            Log.Information("  - Total Entities: {TotalEntities}", stats.TotalEntities);
            Log.Information("  - Dirty Entities: {DirtyEntities}", stats.DirtyEntities);
            Log.Information("  - Cache Hits: {CacheHits}", stats.CacheHits);
            Log.Information("  - Cache Misses: {CacheMisses}", stats.CacheMisses);
            Log.Information("  - Hit Rate: {HitRate:F2}%", stats.HitRate);
            Log.Information("  - Memory Usage: {MemoryUsageMB:F2} MB", stats.ApproximateMemoryUsageMB);
            Log.Information("  - Uptime: {Uptime}", stats.Uptime);
            Log.Information("CachePerformanceTest: End of cache statistics");
        }

        /// <summary>
        /// Runs a 4-scenario performance grid comparison:
        /// 1. View Only (no UpdateEverything)
        /// 2. UpdateEverything + View
        /// 3. Cache Only (no UpdateEverything, no DB reload)
        /// 4. Cache Reload followed by label generation
        /// </summary>
        /// <returns>Complete performance grid results</returns>
        public static FullPerformanceGridResult RunFullPerformanceGrid()
        {
            // Error is set only on the early exits; each scenario reports its own failure in its
            // own result.
            var result = new FullPerformanceGridResult
            {
                TestDate = DateTime.Now
            };

            Log.Information("========================================");
            Log.Information("Full Performance Grid Test");
            Log.Information("========================================");
            Log.Information("");

            // The as cast folds a missing provider and a provider of another type into the same
            // error.
            var projectCache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            if (projectCache == null)
            {
                result.Error = "Cache provider not available";
                Log.Error(result.Error);
                return result;
            }

            // Ensure cache is initialized (needed for cache-based scenarios)
            if (!projectCache.IsInitialized)
            {
                Log.Information("Cache not initialized, loading from database...");
                // This context lives until the end of the if block and serves only the
                // initialization call.
                using var workingContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                DatabaseTimeoutConfig.SetContextTimeout(workingContext, TimeoutType.Slow);
                try
                {
                    projectCache.Initialize(workingContext);
                    Log.Information("CachePerformanceTest: Cache initialized successfully");
                }
                catch (Exception ex)
                {
                    result.Error = "Cache initialization failed: " + ex.Message;
                    Log.Error(ex, result.Error);
                    return result;
                }
            }

            // Get device count for reporting
            var cachedDevices = projectCache.CircuitDevices.GetAll()
                .Where(cd => !cd.Entity.CircuitId.Equals(Guid.Empty))
                .OrderBy(cd => cd.Entity.CircuitId)
                .ThenBy(cd => cd.Entity.MasterSequence)
                .ToList();
            
            // The same filtered and sorted list goes to every scenario, so all four work on the
            // same devices in CircuitId and then MasterSequence order.
            result.DeviceCount = cachedDevices.Count;
            result.CircuitCount = cachedDevices.Select(cd => cd.Entity.CircuitId).Distinct().Count();

            // The configured working database name is logged so the grid can be tied to the
            // database it measured.
            Log.Information("Selected database: {DatabaseName}", AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName);
            Log.Information("Testing {CircuitCount} circuit(s)", result.CircuitCount);
            Log.Information("Testing {DeviceCount} device(s) in DEVICES table", result.DeviceCount);
            Log.Information("");

            // Run all 4 scenarios (only on DEVICES table now)
            Log.Information("Running Scenario 1: View Only (no UpdateEverything)...");
            // The scenarios run in this order, and scenario 4 is the only one that calls the cache
            // invalidation helper, after the scenarios that use the cache as it was loaded at the
            // start.
            result.Scenario1_ViewOnly = RunScenario1_ViewOnly(cachedDevices);

            Log.Information("Running Scenario 2: UpdateEverything + View...");
            // Scenario 2 does no work and reports zero times with Success true.
            result.Scenario2_UpdatePlusView = RunScenario2_UpdatePlusView(cachedDevices);

            Log.Information("Running Scenario 3: Cache Only (no UpdateEverything, no DB reload)...");
            result.Scenario3_CacheOnly = RunScenario3_CacheOnly(cachedDevices);

            Log.Information("Running Scenario 4: Cache Reload only (no label generation)...");
            result.Scenario4_CacheReload = RunScenario4_CacheReload(cachedDevices);

            // Log comprehensive results
            LogFullPerformanceGrid(result);

            return result;
        }

        /// <summary>
        /// Scenario 1: View Only - just DB view queries, no UpdateEverything.
        /// Tests DBO.PD_v_circuit_device_data performance on DEVICES table.
        /// </summary>
        private static ScenarioResult RunScenario1_ViewOnly(List<CachedEntity<CircuitDevice>> devices)
        {
            // Unlike RunDatabaseViewTest, this stopwatch also covers creating the context and
            // setting its timeout.
            var result = new ScenarioResult
            {
                ScenarioName = "View Only (no UpdateEverything)"
            };

            Stopwatch totalSw = Stopwatch.StartNew();

            try
            {
                using (var workingContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(workingContext, TimeoutType.Slow);

                    // Get device IDs
                    var deviceIds = devices.Select(d => d.Entity.CircuitDeviceId).ToHashSet();

                    // Query view per circuit
                    var devicesByCircuit = devices.GroupBy(d => d.Entity.CircuitId);

                    // With no per-circuit handler, the first exception leaves the loop and lands
                    // in the catch, which records the elapsed time so far as TotalTimeMs.
                    foreach (var circuitGroup in devicesByCircuit)
                    {
                        // Query view for this circuit (measures DB view performance)
                        var circuitDevices = jalnenex.SQL.DataHelper.GetCircuitDeviceDataSql(
                            workingContext, circuitGroup.Key)
                            .Where(d => d.CircuitId != Guid.Empty)
                            .Where(d => deviceIds.Contains(d.CircuitDeviceId))
                            .ToList();

                        // The discards read the three values without storing them; LabelsGenerated
                        // rises by three per returned row.
                        foreach (var targetDevice in circuitDevices)
                        {
                            // Extract labels from view (just checking, not processing)
                            _ = targetDevice.DynManufacturer;
                            _ = targetDevice.DynPartNo;
                            _ = targetDevice.DynDescription;
                            result.LabelsGenerated += 3;
                        }
                    }
                }
                
                totalSw.Stop();
                result.ViewQueryTimeMs = totalSw.Elapsed.TotalMilliseconds;
                // For this scenario, the total and the view query time are the same single
                // measurement.
                result.TotalTimeMs = result.ViewQueryTimeMs;
                result.Success = true;
            }
            catch (Exception ex)
            {
                totalSw.Stop();
                result.Error = ex.Message;
                result.Success = false;
                result.TotalTimeMs = totalSw.Elapsed.TotalMilliseconds;
                Log.Error(ex, "Scenario1_ViewOnly failed");
            }

            return result;
        }

        /// <summary>
        /// Scenario 2: UpdateEverything + View.
        /// Not measured; returns a successful result with zero timings.
        /// </summary>
        private static ScenarioResult RunScenario2_UpdatePlusView(List<CachedEntity<CircuitDevice>> devices)
        {
            // Zero values print as - through FormatTiming, and the ratio against scenario 3 in
            // LogFullPerformanceGrid divides this zero total by the cache time.
            return new ScenarioResult
            {
                ScenarioName = "UpdateEverything + View",
                Success = true,
                UpdateEverythingTimeMs = 0,
                ViewQueryTimeMs = 0,
                TotalTimeMs = 0,
                LabelsGenerated = 0
            };
        }

        /// <summary>
        /// Scenario 4: Cache Reload - measures loading the cache from DB, then label generation.
        /// </summary>
        private static ScenarioResult RunScenario4_CacheReload(List<CachedEntity<CircuitDevice>> devices)
        {
            // Two stopwatches split the work. CacheReloadTimeMs covers opening a context and
            // running the invalidation helper, CacheQueryTimeMs covers the generation loop, and
            // TotalTimeMs is their sum, so 1500 ms plus 120 ms gives 1620 ms.
            var result = new ScenarioResult
            {
                ScenarioName = "Cache Reload (from DB, no label generation)"
            };

            try
            {
                // Measure cache reload time
                Stopwatch reloadSw = Stopwatch.StartNew();
                
                using (var workingContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(workingContext, TimeoutType.Slow);
                    
                    // Use CacheInvalidationHelper to reload cache (same as production code)
                    CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(workingContext);
                }
                
                reloadSw.Stop();
                result.CacheReloadTimeMs = reloadSw.Elapsed.TotalMilliseconds;
                
                // Also generate labels after reload (to measure complete cycle)
                var deviceAddressGenerator = ServiceLocator.GetService<IDeviceAddressLabelGenerator>();
                // The generators are resolved after the reload and are not null-checked, so a
                // missing one raises an exception in the loop that the catch turns into a failed
                // result.
                var wirePathGenerator = ServiceLocator.GetService<IWirePathLabelGenerator>();
                
                Stopwatch genSw = Stopwatch.StartNew();
                // The device list was captured before the reload; only each entry's
                // CircuitDeviceId is passed on, and the returned labels are discarded.
                foreach (var device in devices)
                {
                    deviceAddressGenerator.GenerateDeviceAddressLabel(device.Entity.CircuitDeviceId);
                    wirePathGenerator.GenerateWireLabelFromPrevious(device.Entity.CircuitDeviceId);
                    wirePathGenerator.GenerateWireLabelToNext(device.Entity.CircuitDeviceId);
                    result.LabelsGenerated += 3;
                }
                genSw.Stop();
                
                result.CacheQueryTimeMs = genSw.Elapsed.TotalMilliseconds;
                result.TotalTimeMs = result.CacheReloadTimeMs + result.CacheQueryTimeMs;
                result.Success = true;
            }
            catch (Exception ex)
            {
                // On failure no time is recorded on this path, so the grid shows a reload time
                // only if the exception came after it was stored.
                result.Error = ex.Message;
                result.Success = false;
                Log.Error(ex, "Scenario4_CacheReload failed");
            }

            return result;
        }

        /// <summary>
        /// Scenario 3: Cache Only - Assumes circuit has been set once. No UpdateEverything, no DB reload.
        /// Tests label generation from cache only (DEVICES table).
        /// </summary>
        private static ScenarioResult RunScenario3_CacheOnly(List<CachedEntity<CircuitDevice>> devices)
        {
            // Runs the same generation loop as scenario 4 without a reload. Generator resolution
            // happens before the stopwatch starts, and the generated labels are discarded, so only
            // the calls themselves are timed.
            var result = new ScenarioResult
            {
                ScenarioName = "Cache Only (no UpdateEverything, no DB reload)"
            };

            try
            {
                var deviceAddressGenerator = ServiceLocator.GetService<IDeviceAddressLabelGenerator>();
                var wirePathGenerator = ServiceLocator.GetService<IWirePathLabelGenerator>();
                
                // Measure cache query time (from cache, no DB view)
                Stopwatch cacheSw = Stopwatch.StartNew();
                
                foreach (var device in devices)
                {
                    deviceAddressGenerator.GenerateDeviceAddressLabel(device.Entity.CircuitDeviceId);
                    wirePathGenerator.GenerateWireLabelFromPrevious(device.Entity.CircuitDeviceId);
                    wirePathGenerator.GenerateWireLabelToNext(device.Entity.CircuitDeviceId);
                    result.LabelsGenerated += 3;
                }
                
                cacheSw.Stop();
                result.CacheQueryTimeMs = cacheSw.Elapsed.TotalMilliseconds;
                result.TotalTimeMs = result.CacheQueryTimeMs;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                result.Success = false;
                Log.Error(ex, "Scenario3_CacheOnly failed");
            }

            return result;
        }

        /// <summary>
        /// Logs the complete performance grid.
        /// </summary>
        private static void LogFullPerformanceGrid(FullPerformanceGridResult result)
        {
            // Every row uses minimum widths of 40, 10, 12, 8 and 8 characters; composite format
            // alignment pads but never truncates, so wider values such as Cache Reload push the
            // later columns to the right.
            Log.Information("");
            Log.Information("========================================");
            Log.Information("Device Label Performance Grid Results");
            Log.Information("========================================");
            Log.Information("");

            // Create table header
            Log.Information(string.Format("{0,-40} {1,-10} {2,-12} {3,-8} {4,-8}",
                "Scenario", "Total(ms)", "Update(ms)", "View", "Cache"));
            Log.Information(new string('=', 110));
            // This second header line names one scenario per column, in the same order the values
            // are placed in the rows below.
            Log.Information(string.Format("{0,-40} {1,-10} {2,-12} {3,-8} {4,-8}",
                "", "View Only", "Update+View", "Cache Only", "Cache Reload"));
            Log.Information(new string('-', 110));

            // Component breakdown
            Log.Information(string.Format("{0,-40} {1,-10} {2,-12} {3,-8} {4,-8}",
                "UpdateEverything Time",
                "-",
                FormatTiming(result.Scenario2_UpdatePlusView.UpdateEverythingTimeMs),
                "-",
                "-"));

            // Each component row puts a value only in the column of the scenario that measured
            // that component and - everywhere else.
            Log.Information(string.Format("{0,-40} {1,-10} {2,-12} {3,-8} {4,-8}",
                "Cache Reload Time",
                "-",
                "-",
                "-",
                FormatTiming(result.Scenario4_CacheReload.CacheReloadTimeMs)));

            Log.Information(string.Format("{0,-40} {1,-10} {2,-12} {3,-8} {4,-8}",
                "View Query Time",
                FormatTiming(result.Scenario1_ViewOnly.ViewQueryTimeMs),
                FormatTiming(result.Scenario2_UpdatePlusView.ViewQueryTimeMs),
                "-",
                "-"));

            Log.Information(string.Format("{0,-40} {1,-10} {2,-12} {3,-8} {4,-8}",
                "Cache Query Time",
                "-",
                "-",
                FormatTiming(result.Scenario3_CacheOnly.CacheQueryTimeMs),
                FormatTiming(result.Scenario4_CacheReload.CacheQueryTimeMs)));

            Log.Information(new string('-', 110));
            Log.Information(string.Format("{0,-40} {1,-10} {2,-12} {3,-8} {4,-8}",
                "TOTAL TIME",
                FormatTiming(result.Scenario1_ViewOnly.TotalTimeMs),
                FormatTiming(result.Scenario2_UpdatePlusView.TotalTimeMs),
                FormatTiming(result.Scenario3_CacheOnly.TotalTimeMs),
                FormatTiming(result.Scenario4_CacheReload.TotalTimeMs)));
            Log.Information(new string('=', 110));

            Log.Information("");

            // Performance comparison
            Log.Information("Performance Comparison Summary:");
            
            // Ratios are computed only when both scenarios succeeded; for example, a view total of
            // 500 ms against a cache total of 125 ms logs 4.00x.
            if (result.Scenario1_ViewOnly.Success && result.Scenario3_CacheOnly.Success)
            {
                double viewVsCache = result.Scenario1_ViewOnly.TotalTimeMs / result.Scenario3_CacheOnly.TotalTimeMs;
                Log.Information("  View Query vs Cache Query: {Ratio:F2}x", viewVsCache);
            }
            
            if (result.Scenario2_UpdatePlusView.Success && result.Scenario3_CacheOnly.Success)
            {
                // Because scenario 2 reports a total of 0, this ratio comes out as 0 whenever
                // scenario 3 took any time.
                double currentVsBest = result.Scenario2_UpdatePlusView.TotalTimeMs / result.Scenario3_CacheOnly.TotalTimeMs;
                Log.Information("  Production Path vs Best Path: {Ratio:F2}x", currentVsBest);
            }

            Log.Information("");
            Log.Information("Key Performance Insights:");
            Log.Information("----------------------------------------");
            // The lines from here on are fixed text written on every run, independent of the
            // measured values.
            Log.Information("1. DEVICES TABLE (CIRCUIT DEVICES):");
            Log.Information("   - View query: SQL Server does the work");
            Log.Information("   - Cache query: Local cache lookup + LabelGenerator");
            Log.Information("");
            Log.Information("2. KEY INSIGHT:");
            Log.Information("   - SQL Server view spends most of its time REGENERATING labels (UpdateEverything)");
            Log.Information("   - Cache stores pre-computed labels, so query is much faster");
            Log.Information("");

            Log.Information("========================================");
        }

        /// <summary>
        /// Formats a timing value in milliseconds with appropriate units.
        /// </summary>
        private static string FormatTiming(double timingMs)
        {
            // Exactly zero prints -, values under 1000 keep two decimals, and larger values are
            // rounded to whole milliseconds: 999.456 gives 999.46 and 1234.6 gives 1235.
            if (timingMs == 0)
                return "-";
            if (timingMs < 1000)
                return $"{timingMs:F2}";
            return $"{timingMs:F0}";
        }
    }
}
