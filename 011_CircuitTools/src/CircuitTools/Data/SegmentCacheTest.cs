/*
 * Checks that the labels a ProjectCache generates for each segment match the label columns stored
 * on that segment's row in the working database, and times cache-side work against a plain read of
 * the stored columns. TestSegmentLabels loads all segment rows, compares five string pairs per
 * segment through CompareAndLogMismatch into one shared result, then logs a summary and writes a
 * per-segment report through WriteToFile. RunPerformanceComparison times a projected read of the
 * stored columns, then uses TestCacheLabelGeneration to time the cache over the same rows. Both
 * entry points need an initialized ProjectCache and report failures in their result objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Serilog;
using jalnenex.workingdb;
using jalnenex.projectdb;
using AlriMex.Infrastructure.Database;
using CircuitTools.Data;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;

using SytaRa.DependencyInjection;
using jalnenex.Data;

namespace CircuitTools.Data
{
    /// <summary>
    /// Test harness for comparing DynamicCacheEx logic vs database-driven label generation
    /// Runs both systems on the same segments and reports any discrepancies
    /// </summary>
    public static class SegmentCacheTest
    {
        /// <summary>
        /// Main test method - compares all generated labels between cache system and database model
        /// </summary>
        public static SegmentLabelTestResult TestSegmentLabels()
        {
            Log.Information("=================================================");
            Log.Information("Starting Segment Cache Comprehensive Test");
            Log.Information("=================================================");

            // TestDate is captured in local time before any work, so it marks when the run
            // started, not when it finished.
            var result = new SegmentLabelTestResult { TestDate = DateTime.Now };

            try
            {
                // The pattern fails when no ICacheProvider is registered, when the provider is
                // some other type, or when it is not yet initialized; in each case the result
                // comes back with only Error and TestDate set, and the database is never opened.
                if (ServiceLocator.GetService<ICacheProvider>() is not ProjectCache cache || !cache.IsInitialized)
                {
                    result.Error = "ProjectCache not initialized";
                    Log.Error(result.Error);
                    return result;
                }

                Log.Information("Cache initialized: {CachedCount} segments in cache");

                // Get all segments from database
                List<SegmentTable> segments;
                using var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
                
                // The query timeout is applied to the context before the first query, so the
                // full-table read below runs under it.
                DatabaseTimeoutConfig.SetContextTimeout(workingDb, TimeoutType.Query);
                // Rows are read without change tracking since nothing is saved back; the same list
                // drives the comparisons and later the report, so the report covers exactly the
                // segments that were compared.
                segments = workingDb.SegmentTables.AsNoTracking().ToList();
                
                // SegmentsTestedCount counts every row, including rows for which the cache returns
                // no labels; those rows add no comparisons.
                result.SegmentsTestedCount = segments.Count;

                Log.Information($"Testing {segments.Count} segments from database");
                Log.Information("");

                // The stopwatch covers only the comparison loop; logging and file writing after it
                // are not timed.
                var totalStopwatch = Stopwatch.StartNew();

                // Test each segment - compare cached results with database
                foreach (var segment in segments)
                {
                    // Labels are generated fresh from the cache for each segment id; a null return
                    // skips the segment entirely, so it neither adds comparisons nor counts as a
                    // mismatch.
                    var cached = cache.SegmentLabels.GenerateSegmentLabels(segment.SegmentId);
                    
                    if (cached != null)
                    {
                        // Five comparisons are counted per segment with generated labels, one for
                        // each call below; for example 200 such segments give 1000 comparisons.
                        result.PropertyComparisonsCount += 5;
                        
                        // Both sides are coalesced, so a null on either side compares equal to an
                        // empty string instead of counting as a difference.
                        CompareAndLogMismatch(segment.SegmentId, "DynSegmentLabel", 
                            segment.DynSegmentLabel ?? string.Empty, 
                            cached.SegmentLabel ?? string.Empty, 
                            result);
                            
                        CompareAndLogMismatch(segment.SegmentId, "DynConduitLabel", 
                            segment.DynConduitLabel ?? string.Empty, 
                            cached.ConduitLabel ?? string.Empty, 
                            result);
                            
                        CompareAndLogMismatch(segment.SegmentId, "DynLineTypeLabel", 
                            segment.DynLineTypeLabel ?? string.Empty, 
                            cached.LineTypeLabel ?? string.Empty, 
                            result);
                            
                        CompareAndLogMismatch(segment.SegmentId, "DynCableIdQty", 
                            segment.DynCableIdQty ?? string.Empty, 
                            cached.CableIdQty ?? string.Empty, 
                            result);
                            
                        // The stored conduit id is turned into text with ToString before comparing
                        // with the cached string; a null id becomes empty and matches an empty or
                        // null cached value, while any difference in how the two sides format the
                        // id counts as a mismatch.
                        CompareAndLogMismatch(segment.SegmentId, "DynConduitId", 
                            segment.DynConduitId?.ToString() ?? string.Empty, 
                            cached.ConduitId ?? string.Empty, 
                            result);
                    }
                }

                totalStopwatch.Stop();
                result.TotalMilliseconds = totalStopwatch.Elapsed.TotalMilliseconds;
                // Success depends only on the mismatch count, so a run with no segments, or one
                // where the cache returned null for every segment, still reports success.
                result.Success = result.MismatchCount == 0;

                // The summary is logged before the file is written, so it appears even if writing
                // the report fails; WriteToFile catches its own errors and never changes Success.
                LogResults(result);
                WriteToFile(result, segments, cache);
            }
            catch (Exception ex)
            {
                // A failure during the database read or the comparisons ends the run here with
                // Success false; counts gathered before the failure stay in the result.
                result.Error = ex.Message;
                result.Success = false;
                Log.Error(ex, "Segment cache test failed");
            }

            return result;
        }

        /// <summary>
        /// Runs performance benchmark comparing cache vs simulated database trigger speed
        /// </summary>
        public static SegmentPerformanceResult RunPerformanceComparison()
        {
            var result = new SegmentPerformanceResult { TestDate = DateTime.Now };

            try
            {
                // Same guard as in TestSegmentLabels: without an initialized ProjectCache nothing
                // is measured, and the timing and speedup fields are never assigned.
                if (ServiceLocator.GetService<ICacheProvider>() is not ProjectCache cache || !cache.IsInitialized)
                {
                    result.Error = "ProjectCache not initialized";
                    Log.Error(result.Error);
                    return result;
                }

                using var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
                
                DatabaseTimeoutConfig.SetContextTimeout(workingDb, TimeoutType.Query);
                
                List<SegmentTable> segments;
                // The inner try records a measurement failure in DatabaseTriggerResults, so the
                // speedup step below can see it instead of jumping straight to the outer handler.
                try
                {
                    Log.Information("Fetching segments from database...");
                    // This full-row read is not timed; it only supplies the segment ids and the
                    // count that the cache test uses.
                    segments = workingDb.SegmentTables.AsNoTracking().ToList();
                    result.SegmentCount = segments.Count;

                    Log.Information("Running performance comparison on {Count} segments", segments.Count);

                    // Test 1: Simulate database trigger by querying already-calculated values
                    var dbStopwatch = Stopwatch.StartNew();
                    
                    // The timed database side fetches only the five label columns already stored
                    // on the rows, so it measures reading existing values, not computing them.
                    var dbResults = workingDb.SegmentTables
                        .AsNoTracking()
                        .Select(s => new
                        {
                            s.DynSegmentLabel,
                            s.DynConduitLabel,
                            s.DynLineTypeLabel,
                            s.DynCableIdQty,
                            s.DynConduitId
                        })
                        .ToList();
                    
                    dbStopwatch.Stop();

                    // TriggerExecutionMs is fixed at zero and TotalMs equals the query time;
                    // LabelsGenerated assumes five labels per row, so 300 rows give 1500.
                    result.DatabaseTriggerResults = new DatabaseTriggerTestResult
                    {
                        TriggerExecutionMs = 0,
                        LabelQueryMs = dbStopwatch.Elapsed.TotalMilliseconds,
                        LabelsGenerated = dbResults.Count * 5,
                        TotalMs = dbStopwatch.Elapsed.TotalMilliseconds,
                        Success = true
                    };

                    // Test 2: Generate labels from cache
                    result.CacheResults = TestCacheLabelGeneration(cache, segments);
                }
                catch (Exception ex)
                {
                    // CacheResults may never have been assigned when this runs; because Success is
                    // false here, the speedup check below stops at its first operand and never
                    // reads CacheResults.
                    result.DatabaseTriggerResults = new DatabaseTriggerTestResult
                    {
                        Success = false,
                        Error = ex.Message
                    };
                    Log.Error(ex, "Performance test failed");
                }

                // Calculate speedup
                if (result.DatabaseTriggerResults.Success && result.CacheResults.Success)
                {
                    // Speedup is database time divided by cache time; for example 50 ms against 10
                    // ms gives a factor of 5 and 40 ms saved, while a factor below 1 and a
                    // negative saving mean the cache side was slower.
                    double dbTime = result.DatabaseTriggerResults.TotalMs;
                    double cacheTime = result.CacheResults.TotalMs;

                    // A zero cache time would divide by zero, so both speedup fields are left
                    // unset in that case.
                    if (cacheTime > 0)
                    {
                        result.SpeedupFactor = dbTime / cacheTime;
                        result.TimeSavedMs = dbTime - cacheTime;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the inner measurement block, such as creating the context
                // or setting its timeout, reach this handler.
                result.Error = ex.Message;
                Log.Error(ex, "Performance comparison failed");
            }

            return result;
        }

        /// <summary>
        /// Times the cache in two separate passes over the same segments, wire fill calculation
        /// first and label generation second, keeping only elapsed times and a label count. TotalMs
        /// is the sum of both passes, so it includes wire fill work that the database side of the
        /// comparison does not do.
        /// </summary>
        private static CacheTestResult TestCacheLabelGeneration(ProjectCache cache, List<SegmentTable> segments)
        {
            var result = new CacheTestResult();

            Log.Information("Testing cache label generation...");

            try
            {
                // Test wire fill calculation
                var wireFillStopwatch = Stopwatch.StartNew();
                
                foreach (var segment in segments)
                {
                    cache.WireFillCalc.CalculateWireFill(segment.SegmentId);
                }
                
                wireFillStopwatch.Stop();
                result.WireFillCalcMs = wireFillStopwatch.Elapsed.TotalMilliseconds;

                // Test label generation
                var labelStopwatch = Stopwatch.StartNew();
                
                foreach (var segment in segments)
                {
                    var labels = cache.SegmentLabels.GenerateSegmentLabels(segment.SegmentId);
                    if (labels != null)
                    {
                        // Five labels are counted for each non-null result; for example 100
                        // segments with 98 generated results give 490.
                        result.LabelsGenerated += 5;
                    }
                }
                
                labelStopwatch.Stop();
                result.LabelGenerationMs = labelStopwatch.Elapsed.TotalMilliseconds;

                result.TotalMs = result.WireFillCalcMs + result.LabelGenerationMs;
                result.Success = true;
            }
            catch (Exception ex)
            {
                // A failure in either pass marks the whole cache test as failed, which also
                // suppresses the speedup calculation in RunPerformanceComparison; the timing of a
                // pass that already finished stays set.
                result.Success = false;
                result.Error = ex.Message;
                Log.Error(ex, "Cache label generation test failed");
            }

            return result;
        }

        /// <summary>
        /// Writes the summary to the log and lists at most the first twenty mismatch messages; the
        /// full list goes only to the report file.
        /// </summary>
        private static void LogResults(SegmentLabelTestResult result)
        {
            Log.Information("Test Results Summary");
            // Milliseconds are also shown as seconds by dividing by 1000, so 2500 ms is logged as
            // 2.50 s.
            Log.Information("Total Time: {Time:F2}ms ({Seconds:F2}s)", result.TotalMilliseconds, result.TotalMilliseconds / 1000);
            Log.Information("Segments Tested: {Count}", result.SegmentsTestedCount);
            Log.Information("Property Comparisons: {Count}", result.PropertyComparisonsCount);
            Log.Information("Mismatches Found: {Count}", result.MismatchCount);
            Log.Information("");

            if (result.MismatchCount > 0)
            {
                Log.Warning("MISMATCHES DETECTED:");
                foreach (var mismatch in result.Mismatches.Take(20))
                {
                    Log.Warning("  " + mismatch);
                }
                // With 23 mismatches, twenty are listed above and this line reports the remaining
                // 3.
                if (result.Mismatches.Count > 20)
                {
                    Log.Warning($"  ... and {result.Mismatches.Count - 20} more mismatches");
                }
                Log.Warning("");
                Log.Warning("Cache system produces different labels than expected database behavior!");
            }
            else
            {
                Log.Information("✓ No discrepancies found - cache system produces identical labels to database model");
            }
            Log.Information("=================================================");
        }

        /// <summary>
        /// Writes a plain text report to a timestamped file under the local application data
        /// folder: a summary, the full mismatch list, then one block per segment with row fields,
        /// display flags, conduit details, stored fill values, a fresh wire fill calculation,
        /// related previous segment rows and a side-by-side label comparison. Labels and wire fill
        /// are recomputed here, repeating the cache work outside any timing. Any exception is
        /// logged and swallowed, leaving the test result unchanged.
        /// </summary>
        private static void WriteToFile(SegmentLabelTestResult result, List<SegmentTable> segments, ProjectCache cache)
        {
            try
            {
                // The timestamp has one-second resolution, so two runs within the same second get
                // the same path and the later StreamWriter overwrites the earlier file.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string outputPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FireCAD_Working", "jalnenex", $"segment_cache_test_{timestamp}.txt");
                
                var directory = Path.GetDirectoryName(outputPath);
                // CreateDirectory also creates any missing parent folders, so the nested
                // subfolders need no separate handling.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The writer is disposed when the try block ends, which flushes the report; a
                // failure midway can leave a partial file on disk.
                using var writer = new StreamWriter(outputPath);

                writer.WriteLine("FireCAD JALNENEX - Segment Cache ↔ Database Test Results");
                writer.WriteLine("=================================================");
                writer.WriteLine($"Test Date: {result.TestDate}");
                writer.WriteLine($"Segments Tested: {result.SegmentsTestedCount:N0}");
                writer.WriteLine($"Property Comparisons: {result.PropertyComparisonsCount:N0}");
                writer.WriteLine($"Mismatches Found: {result.MismatchCount:N0}");
                writer.WriteLine($"Total Time: {result.TotalMilliseconds:F2}ms ({result.TotalMilliseconds / 1000:F2}s)");
                writer.WriteLine();

                writer.WriteLine("=================================================");
                writer.WriteLine();

                if (result.MismatchCount > 0)
                {
                    writer.WriteLine("MISMATCHES DETECTED:");
                    writer.WriteLine();
                    // Unlike the log summary, every mismatch message is written here with no cap.
                    foreach (var mismatch in result.Mismatches)
                    {
                        writer.WriteLine(mismatch);
                    }
                    writer.WriteLine();
                    writer.WriteLine("=================================================");
                    writer.WriteLine();
                }

                writer.WriteLine("ALL TESTED SEGMENTS (Sorted by Segment ID):");
                writer.WriteLine();

                foreach (var segment in segments)
                {
                    // Both values are recomputed for each segment instead of being reused from the
                    // comparison loop; cached may be null, which the label section at the end of
                    // the block handles.
                    var cached = cache.SegmentLabels.GenerateSegmentLabels(segment.SegmentId);
                    var wireFillResult = cache.WireFillCalc.CalculateWireFill(segment.SegmentId);

                    writer.WriteLine($"Segment ID: {segment.SegmentId}");
                    writer.WriteLine($"Drawing ID: {segment.DrawingId}");
                    writer.WriteLine($"Entity Handle: {segment.EntityHandle}");
                    writer.WriteLine($"Endpoint E1={segment.EntityHandle1}(D:{segment.DrawingId1})");
                    writer.WriteLine($"Endpoint E2={segment.EntityHandle2}(D:{segment.DrawingId2})");
                    writer.WriteLine($"Length: {segment.Length}");
                    // Null flags are printed as false, so the report does not tell a null column
                    // from an explicit false.
                    writer.WriteLine($"  IsVirtual: {segment.IsVirtual ?? false}");
                    writer.WriteLine($"  IsMissing: {segment.IsMissing ?? false}");
                    writer.WriteLine($"  IsErased: {segment.IsErased ?? false}");
                    writer.WriteLine($"  IsLocked: {segment.IsLocked ?? false}");
                    writer.WriteLine();

                    writer.WriteLine("DISPLAY SETTINGS:");
                    writer.WriteLine($"  HideLabel: {segment.HideLabel ?? false}");
                    writer.WriteLine($"  ShowFill: {segment.ShowFill ?? false}");
                    writer.WriteLine($"  ShowWireFill: {segment.ShowWireFill ?? false}");
                    writer.WriteLine($"  ShowConductorCount: {segment.ShowConductorCount ?? false}");
                    writer.WriteLine($"  ShowConduitId: {segment.ShowConduitId ?? false}");
                    writer.WriteLine($"  ShowLength: {segment.ShowLength ?? false}");
                    writer.WriteLine($"  DynamicLabels: {segment.DynUpdateLabel ?? false}");
                    writer.WriteLine();

                    writer.WriteLine("CONDUIT:");
                    writer.WriteLine($"  ID={segment.ConduitId}");
                    // Conduit details are looked up in the cache only when the segment has a
                    // conduit id; if the cache has no entry for that id, only the id line is
                    // written.
                    if (segment.ConduitId.HasValue)
                    {
                        var conduit = cache.Conduits.Get(segment.ConduitId.Value)?.Entity;
                        if (conduit != null)
                        {
                            writer.WriteLine($"  Size: {conduit.Size}");
                            writer.WriteLine($"  Name: {conduit.Name}");
                            writer.WriteLine($"  TotalArea: {conduit.DynTotalArea}");
                        }
                    }
                    writer.WriteLine();

                    if (!string.IsNullOrEmpty(segment.Label))
                    {
                        writer.WriteLine($"CABLE BUILDER LABEL: {segment.Label}");
                        writer.WriteLine();
                    }

                    writer.WriteLine("CABLE/WIRE FILL CALCULATIONS:");
                    writer.WriteLine($"  DynRequiredCableArea: {segment.DynRequiredCableArea}");
                    writer.WriteLine($"  DynConductorCount: {segment.DynConductorCount}");
                    writer.WriteLine($"  DynAllowedCableArea: {segment.DynAllowedCableArea}");
                    writer.WriteLine($"  DynTotalCableArea: {segment.DynTotalCableArea}");

                    // The percentage is computed only when total area is present and positive,
                    // which avoids dividing by zero; for example a required area of 0.5 over a
                    // total of 2.0 prints 25.0%.
                    if (segment.DynTotalCableArea.HasValue && segment.DynTotalCableArea.Value > 0 &&
                        segment.DynRequiredCableArea.HasValue)
                    {
                        decimal percentage = (segment.DynRequiredCableArea.Value / segment.DynTotalCableArea.Value) * 100;
                        writer.WriteLine($"  FILL PERCENTAGE: {percentage:F1}%");
                    }

                    writer.WriteLine();

                    // This section lists the values the cache computes now, directly below the
                    // stored values, so stored and fresh fill figures can be compared by eye.
                    writer.WriteLine("FRESH CALCULATION (DynamicCacheEx):");
                    writer.WriteLine($"  DynRequiredCableArea: {wireFillResult.RequiredCableArea}");
                    writer.WriteLine($"  DynConductorCount: {wireFillResult.ConductorCount}");
                    writer.WriteLine($"  DynAllowedCableArea: {wireFillResult.AllowedCableArea}");
                    writer.WriteLine($"  DynTotalCableArea: {wireFillResult.TotalCableArea}");
                    writer.WriteLine($"  WIRE FILL PERCENTAGE: {wireFillResult.ConduitFillPercentage:F1}%");
                    writer.WriteLine();

                    // Related previous segment rows are found by scanning every cached entry once
                    // per segment, so the cost grows with the number of segments times the number
                    // of previous segments.
                    var pcs = cache.PreviousSegments.GetAll().Where(p => p.Entity.SegmentId == segment.SegmentId).ToList();
                    writer.WriteLine($"PREVIOUS SEGMENTS - pull cards: {pcs.Count}");
                    if (pcs.Any())
                    {
                        // Only the first twenty related rows are detailed; the count line above
                        // still reports the full number.
                        foreach (var pc in pcs.Take(20))
                        {
                            var psg = pc.Entity;
                            writer.WriteLine($"  PC ID: {psg.Id}");
                            writer.WriteLine($"  IsVirtual: {psg.IsVirtual ?? false}");
                            
                            // A related row can reach a circuit directly or through a circuit
                            // device; each path resolves the circuit and then its cable, prints
                            // NULL for a missing circuit name or label, and skips the cable lines
                            // when no cable is found.
                            if (psg.CircuitId.HasValue)
                            {
                                var circuit = cache.Circuits.Get(psg.CircuitId.Value)?.Entity;
                                writer.WriteLine($"    CircuitId: {psg.CircuitId}");
                                writer.WriteLine($"    Circuit Name: {circuit?.CircuitName ?? "NULL"}");
                                writer.WriteLine($"    Circuit Label: {circuit?.CircuitLabel ?? "NULL"}");
                                
                                if (circuit != null && circuit.CableId.HasValue)
                                {
                                    var cable = cache.Cables.Get(circuit.CableId.Value)?.Entity;
                                    if (cable != null)
                                    {
                                        writer.WriteLine($"    Cable: AWG={cable.AWG}, Conductors={cable.Conductors}, Label={cable.Label ?? "NULL"}");
                                        writer.WriteLine($"    NominalOD: {cable.NominalOD}");
                                    }
                                }
                            }
                            
                            if (psg.CircuitDeviceId.HasValue)
                            {
                                var circuitDevice = cache.CircuitDevices.Get(psg.CircuitDeviceId.Value)?.Entity;
                                writer.WriteLine($"    CircuitDeviceId: {psg.CircuitDeviceId}");
                                if (circuitDevice != null)
                                {
                                    // On this path the circuit comes from the device's own circuit
                                    // id, not from the previous segment row.
                                    var circuit = cache.Circuits.Get(circuitDevice.CircuitId)?.Entity;
                                    writer.WriteLine($"    Circuit Name: {circuit?.CircuitName ?? "NULL"}");
                                    writer.WriteLine($"    Circuit Label: {circuit?.CircuitLabel ?? "NULL"}");
                                    
                                    if (circuit != null && circuit.CableId.HasValue)
                                    {
                                        var cable = cache.Cables.Get(circuit.CableId.Value)?.Entity;
                                        if (cable != null)
                                        {
                                            writer.WriteLine($"    Cable: AWG={cable.AWG}, Conductors={cable.Conductors}, Label={cable.Label ?? "NULL"}");
                                            writer.WriteLine($"    NominalOD: {cable.NominalOD}");
                                        }
                                    }
                                }
                            }
                            
                            writer.WriteLine();
                        }

                        if (pcs.Count > 20)
                        {
                            writer.WriteLine($"  ... and {pcs.Count - 20} more pull cards");
                        }
                    }
                    writer.WriteLine();

                    writer.WriteLine("DATABASE TRIGGER LABELS:");
                    // The comparison uses the same coalescing as the test loop, so each Match line
                    // agrees with whether that property was counted as a mismatch.
                    if (cached != null)
                    {
                        WriteComparison(writer, "DynSegmentLabel", segment.DynSegmentLabel ?? string.Empty, cached.SegmentLabel ?? string.Empty);
                        WriteComparison(writer, "DynConduitLabel", segment.DynConduitLabel ?? string.Empty, cached.ConduitLabel ?? string.Empty);
                        WriteComparison(writer, "DynLineTypeLabel", segment.DynLineTypeLabel ?? string.Empty, cached.LineTypeLabel ?? string.Empty);
                        WriteComparison(writer, "DynCableIdQty", segment.DynCableIdQty ?? string.Empty, cached.CableIdQty ?? string.Empty);
                        WriteComparison(writer, "DynConduitId", segment.DynConduitId?.ToString() ?? string.Empty, cached.ConduitId ?? string.Empty);
                    }
                    else
                    {
                        // A segment without generated labels shows this line and no comparisons,
                        // in line with its absence from the mismatch count.
                        writer.WriteLine("Not generated");
                    }

                    writer.WriteLine();
                    writer.WriteLine(new string('=', 100));
                    writer.WriteLine();
                }

                // The closing confirmation is written only when no mismatches were counted;
                // segments without generated labels do not prevent it.
                if (result.MismatchCount == 0)
                {
                    writer.WriteLine();
                    writer.WriteLine("✓ NO DISCREPANCIES FOUND - All segments match expected database behavior");
                }

                Log.Information("Test results written to: " + outputPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to write test results to file");
            }
        }

        /// <summary>
        /// Writes one property's stored and cached values in quotes, so empty strings and
        /// surrounding spaces stay visible, followed by an ordinal equality verdict.
        /// </summary>
        private static void WriteComparison(StreamWriter writer, string propertyName, string dbValue, string calculated)
        {
            string db = dbValue ?? string.Empty;
            string calc = calculated ?? string.Empty;
            // Ordinal comparison matches character codes exactly with no culture rules, so case
            // matters: 'A1' and 'a1' do not match.
            bool match = string.Equals(db, calc, StringComparison.Ordinal);
            
            writer.WriteLine($"  {propertyName}:");
            writer.WriteLine($"    DB (Stored): '{db}'");
            writer.WriteLine($"    Calculated (Cached): '{calc}'");
            writer.WriteLine($"    Match: {(match ? "✓ YES" : "✗ NO")}");
        }

        /// <summary>
        /// Records a mismatch only when the two strings differ ordinally, adding one to
        /// MismatchCount and a message with segment id, property name and both values; equal
        /// strings leave the result untouched. In this class only this method adds to either, so
        /// the count and the list length stay equal.
        /// </summary>
        private static void CompareAndLogMismatch(Guid segmentId, string propertyName, string dbValue, string calculated, SegmentLabelTestResult result)
        {
            string db = dbValue ?? string.Empty;
            string calc = calculated ?? string.Empty;
            
            if (!string.Equals(db, calc, StringComparison.Ordinal))
            {
                result.MismatchCount++;
                result.Mismatches.Add($"{segmentId}: {propertyName} [DB: '{db}' vs Cached: '{calc}']");
            }
        }
    }
}
