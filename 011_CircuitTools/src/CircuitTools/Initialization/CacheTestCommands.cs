/*
 * Registers AutoCAD command-line diagnostics for the in-memory device and segment caches, plus a
 * full cache refresh. The two label commands run a cache-versus-database comparison and print
 * counts and a pass or warning verdict. The two performance commands print timings, and the device
 * one lays them out as a four-scenario table whose cells are formatted by F. ATREFRESH invalidates
 * the data caches through a working-database context, then regenerates wire fill while a two-step
 * progress dialog is shown. Each command writes to the active document's editor, logs through
 * Serilog, and catches any exception so that the error is logged and echoed to the command line.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CircuitTools.Data;
using jalnenex.Dialogs;
using MethodDecorator.Fody.Interfaces;
using Serilog;

[assembly: Autodesk.AutoCAD.Runtime.CommandClass(typeof(CircuitTools.Initialization.CacheTestCommands))]

namespace CircuitTools.Initialization
{
    /// <summary>
    /// Test commands for cache verification and performance testing.
    /// </summary>
    public class CacheTestCommands
    {
        /// <summary>
        /// Runs the device label comparison, then prints its counts and a verdict, or only a
        /// pointer to the logs when no result comes back.
        /// </summary>
        [CommandMethod("ATDIAG_DEVICE_LABELS")]
        public static void ATDIAG_DeviceLabels()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;

                ed.WriteMessage("\n=== Device Label Cache Verification ===\n");
                ed.WriteMessage("This test verifies that cache and database queries produce identical results.\n");
                ed.WriteMessage("Starting test...\n\n");

                Log.Information("Starting device label verification test");

                // Run the label verification test
                var result = CachePerformanceTest.TestDeviceLabels(null);

                // A null result means the test produced nothing to report, so none of the counts
                // below are printed.
                if (result != null)
                {
                    ed.WriteMessage($"\n=== VERIFICATION COMPLETE ===\n");
                    ed.WriteMessage($"\nDevices tested: {result.EntitiesTestedCount:N0}");
                    ed.WriteMessage($"\nTotal comparisons: {result.PropertyComparisonsCount:N0}");
                    ed.WriteMessage($"\nMismatches found: {result.MismatchCount:N0}");
                    // Milliseconds are printed together with seconds, so 2500 ms appears as
                    // "2500.00ms (2.50s)".
                    ed.WriteMessage($"\nTotal time: {result.TotalMilliseconds:F2}ms ({result.TotalMilliseconds / 1000:F2}s)");
                    ed.WriteMessage(string.Empty);

                    // Success needs both the Success flag and zero mismatches. A run that
                    // completes with even one mismatch, or one that fails with no mismatches
                    // counted, falls into the warning branch.
                    if (result.Success && result.MismatchCount == 0)
                    {
                        ed.WriteMessage($"\n✓✓✓ SUCCESS: All cached labels match database queries!\n");
                        ed.WriteMessage($"The cache is producing identical results to direct database access.\n");
                    }
                    else
                    {
                        ed.WriteMessage("\n❌ WARNING: ");
                        ed.WriteMessage($"Found {result.MismatchCount} mismatches!\n");
                        ed.WriteMessage("Review the log for details on which properties don't match.\n");
                        ed.WriteMessage("\nCommon causes:");
                        ed.WriteMessage("\n");
                        ed.WriteMessage("- Text formatting differences (spaces, punctuation)\n");
                        ed.WriteMessage("- Concatenation order issues\n");
                        ed.WriteMessage("- Cache not invalidated after database change\n");
                        ed.WriteMessage("- Query filters (WHERE clauses) not applied identically\n");
                        ed.WriteMessage("\n");
                        ed.WriteMessage("Cache is not producing identical results to database queries.\n");
                    }

                    ed.WriteMessage($"\nCheck File > Show Command history (F2) for detailed logs.\n");
                    ed.WriteMessage($"===========================================\n\n");
                }
                else
                {
                    ed.WriteMessage("\nTest returned null. Check logs for details.\n\n");
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Error during label testing");
                // The editor is fetched again here because the try block's locals are out of scope
                // in the catch.
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\nError: " + ex.Message);
                ed.WriteMessage("\nCheck logs for details.\n\n");
            }
        }

        /// <summary>
        /// Runs the four-scenario device performance grid and prints one table row per measured
        /// step and one column per scenario, followed by speedup summaries and a legend.
        /// </summary>
        [CommandMethod("ATDIAG_DEVICE_PERF")]
        public static void ATDIAG_DevicePerf()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;

                ed.WriteMessage($"========================================\n");
                ed.WriteMessage($"DEVICE CACHE PERFORMANCE DIAGNOSTIC\n");
                ed.WriteMessage($"========================================\n");
                ed.WriteMessage("Compares database view queries with in-memory cache lookups.\n");
                ed.WriteMessage("This may take a while on large projects...\n");
                ed.WriteMessage($"\n");
                Log.Information("Starting device cache performance diagnostic");

                // Run the full performance grid
                var results = CachePerformanceTest.RunFullPerformanceGrid();

                // When the grid reports an error, only that message is shown and the table is
                // skipped. Nothing is logged on this path, because no exception was thrown.
                if (results.Error != null)
                {
                    ed.WriteMessage("\nError: " + results.Error);
                    return;
                }

                ed.WriteMessage($"========================================\n");
                ed.WriteMessage("DEVICE RESULTS\n");
                ed.WriteMessage($"========================================\n");
                ed.WriteMessage($"\nCircuit Count: {results.CircuitCount:N0}");
                ed.WriteMessage($"\nDevice Count: {results.DeviceCount:N0}");
                ed.WriteMessage($"\n");

                // Print results table, one column per scenario
                ed.WriteMessage($"\n{"Measurement",-45} {"Scenario 1",15} {"Scenario 2",15} {"Scenario 3",15} {"Scenario 4",15}");
                // Each table row is a 45-character left-aligned label followed by four
                // right-aligned 15-character cells, which makes 45 + 4 × 16 = 109 characters, so
                // the 110-character rules span it.
                ed.WriteMessage("\n" + new string('=', 110));
                // The second header row names what each scenario column measures.
                ed.WriteMessage($"\n{"",-45} {"(view only)",15} {"(update+view)",15} {"(cache only)",15} {"(cache reload)",15}");
                // Each row below passes 0 for scenarios that do not include that step, so F leaves
                // those cells blank. Update Everything is filled only for scenario 2, Cache Reload
                // only for scenario 4, View Query for scenarios 1 and 2, and Cache Query for
                // scenarios 3 and 4.
                ed.WriteMessage("\n" + new string('-', 110));

                // Update Everything
                ed.WriteMessage($"\n{"Update Everything (circuit update)",-45} " +
                    $"{F(0),15} " +
                    $"{F(results.Scenario2_UpdatePlusView.UpdateEverythingTimeMs),15} " +
                    $"{F(0),15} " +
                    $"{F(0),15}");

                // Cache Reload
                ed.WriteMessage($"\n{"Cache Reload (if needed)",-45} " +
                    $"{F(0),15} " +
                    $"{F(0),15} " +
                    $"{F(0),15} " +
                    $"{F(results.Scenario4_CacheReload.CacheReloadTimeMs),15}");

                // View Query
                ed.WriteMessage($"\n{"View Query (batch db)",-45} " +
                    $"{F(results.Scenario1_ViewOnly.ViewQueryTimeMs),15} " +
                    $"{F(results.Scenario2_UpdatePlusView.ViewQueryTimeMs),15} " +
                    $"{F(0),15} " +
                    $"{F(0),15}");

                // Cache Query
                ed.WriteMessage($"\n{"Cache Query (in-memory)",-45} " +
                    $"{F(0),15} " +
                    $"{F(0),15} " +
                    $"{F(results.Scenario3_CacheOnly.CacheQueryTimeMs),15} " +
                    $"{F(results.Scenario4_CacheReload.CacheQueryTimeMs),15}");

                // The totals row prints each scenario's own TotalTimeMs rather than adding up the
                // rows above it.
                ed.WriteMessage("\n" + new string('-', 110));

                // Total
                ed.WriteMessage($"\n{"Total for all scenarios",-45} " +
                    $"{F(results.Scenario1_ViewOnly.TotalTimeMs),15} " +
                    $"{F(results.Scenario2_UpdatePlusView.TotalTimeMs),15} " +
                    $"{F(results.Scenario3_CacheOnly.TotalTimeMs),15} " +
                    $"{F(results.Scenario4_CacheReload.TotalTimeMs),15}");
                ed.WriteMessage("\n" + new string('=', 110));
                ed.WriteMessage($"\n");

                ed.WriteMessage($"\nKey Takeaways:");
                // A speedup line is printed only when both compared scenarios report Success;
                // otherwise that takeaway is omitted.
                if (results.Scenario1_ViewOnly.Success && results.Scenario3_CacheOnly.Success)
                {
                    // Speedup is the view-only total divided by the cache-only total, so 500 ms
                    // against 20 ms gives 25.0x. These are double divisions, so a zero cache total
                    // gives infinity, or NaN when both totals are zero, instead of throwing.
                    double speedup = results.Scenario1_ViewOnly.TotalTimeMs / results.Scenario3_CacheOnly.TotalTimeMs;
                    ed.WriteMessage($"\n• Cache provides {speedup:F1}x speedup for normal operations (no reload needed)");
                }
                if (results.Scenario2_UpdatePlusView.Success && results.Scenario4_CacheReload.Success)
                {
                    // This divides by the cache reload total, and the same zero-total rule as the
                    // speedup line above applies.
                    double speedup = results.Scenario2_UpdatePlusView.TotalTimeMs / results.Scenario4_CacheReload.TotalTimeMs;
                    // With 800 ms for update plus view and 40 ms for update plus cache reload,
                    // this prints 20.0x.
                    ed.WriteMessage($"\n• Cache provides {speedup:F1}x speedup even with database update + cache reload");
                }
                ed.WriteMessage($"\n");
                ed.WriteMessage("\nScenarios:");
                ed.WriteMessage("\n  1 - View Only: normal operation, batch view query");
                ed.WriteMessage("\n  2 - Update + View: circuit update followed by a view query");
                ed.WriteMessage("\n  3 - Cache Only: single device read from the in-memory cache");
                ed.WriteMessage("\n  4 - Cache Reload: circuit update followed by a cache reload");
                ed.WriteMessage($"\n");
                ed.WriteMessage("\nTimes:");
                // This legend matches F: values under 1000 get two decimals, and 1000 or more are
                // printed as whole numbers with group separators.
                ed.WriteMessage("\n  Values below 1,000 are shown with two decimals");
                // F blanks any cell whose value is exactly 0, so a step that was measured and came
                // out at exactly zero also shows as empty.
                ed.WriteMessage("\n  Empty cells were not measured in that scenario");
                ed.WriteMessage($"\n");
                ed.WriteMessage($"========================================\n");
                ed.WriteMessage("\n\n");
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Error during cache performance diagnostic");
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\nError: " + ex.Message);
                ed.WriteMessage("\nCheck logs for details.\n\n");
            }
        }

        /// <summary>
        /// Follows the same flow as the device label command, but runs the segment comparison and
        /// reports the number of segments tested.
        /// </summary>
        [CommandMethod("ATDIAG_SEGMENT_LABELS")]
        public static void ATDIAG_SegmentLabels()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;

                ed.WriteMessage("\n=== Segment Label Cache Verification ===\n");
                ed.WriteMessage("This test verifies that cache and database queries produce identical results.\n");
                ed.WriteMessage("Starting test...\n\n");

                Log.Information("Starting segment label verification test");

                // Run the segment label verification test
                var result = SegmentCacheTest.TestSegmentLabels();

                if (result != null)
                {
                    ed.WriteMessage($"\n=== VERIFICATION COMPLETE ===\n");
                    ed.WriteMessage($"\nSegments tested: {result.SegmentsTestedCount:N0}");
                    ed.WriteMessage($"\nTotal comparisons: {result.PropertyComparisonsCount:N0}");
                    ed.WriteMessage($"\nMismatches found: {result.MismatchCount:N0}");
                    ed.WriteMessage($"\nTotal time: {result.TotalMilliseconds:F2}ms ({result.TotalMilliseconds / 1000:F2}s)");
                    ed.WriteMessage(string.Empty);

                    // The verdict rule is the same as for devices: the Success flag must be set
                    // and there must be zero mismatches.
                    if (result.Success && result.MismatchCount == 0)
                    {
                        ed.WriteMessage($"\n✓✓✓ SUCCESS: All cached labels match database queries!\n");
                        ed.WriteMessage($"The cache is producing identical results to direct database access.\n");
                    }
                    else
                    {
                        ed.WriteMessage("\n❌ WARNING: ");
                        ed.WriteMessage($"Found {result.MismatchCount} mismatches!\n");
                        ed.WriteMessage("Review the log for details on which properties don't match.\n");
                        ed.WriteMessage("Possible reasons: label generation, database trigger filtering or wire fill calculations differ between cache and database.\n");
                        ed.WriteMessage("\n");
                        ed.WriteMessage("Cache is not producing identical results to database queries.\n");
                    }

                    ed.WriteMessage($"\nCheck File > Show Command history (F2) for detailed logs.\n");
                    ed.WriteMessage($"===========================================\n\n");
                }
                else
                {
                    ed.WriteMessage("\nTest returned null. Check logs for details.\n\n");
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Error during segment label testing");
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\nError: " + ex.Message);
                ed.WriteMessage("\nCheck logs for details.\n\n");
            }
        }

        /// <summary>
        /// Prints segment timings in sections. Each section appears only when its part of the
        /// results is present.
        /// </summary>
        [CommandMethod("ATDIAG_SEGMENT_PERF")]
        public static void ATDIAG_SegmentPerf()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;

                ed.WriteMessage($"========================================\n");
                ed.WriteMessage($"SEGMENT CACHE PERFORMANCE COMPARISON\n");
                ed.WriteMessage($"========================================\n");
                ed.WriteMessage("Compares the database label trigger with cache label computation.\n");
                ed.WriteMessage("This may take a while on large projects...\n");
                ed.WriteMessage($"\n");
                Log.Information("Starting segment cache performance comparison");

                // Run the performance comparison
                var results = SegmentCacheTest.RunPerformanceComparison();

                // A reported error stops the command before any section is printed.
                if (results.Error != null)
                {
                    ed.WriteMessage("\nError: " + results.Error);
                    return;
                }

                ed.WriteMessage($"========================================\n");
                ed.WriteMessage("SEGMENT RESULTS\n");
                ed.WriteMessage($"========================================\n");
                ed.WriteMessage($"\nSegment Count: {results.SegmentCount:N0}");
                ed.WriteMessage($"\n");

                // The database trigger section is skipped when those results are null.
                if (results.DatabaseTriggerResults != null)
                {
                    ed.WriteMessage($"\n--- DATABASE TRIGGER ---");
                    // The heading line shows TriggerExecutionMs, and the indented Total line below
                    // shows the separate TotalMs field.
                    ed.WriteMessage($"\nTotal Time: {results.DatabaseTriggerResults.TriggerExecutionMs:F2}ms");
                    ed.WriteMessage($"\n  Query: {results.DatabaseTriggerResults.LabelQueryMs:F2}ms");
                    ed.WriteMessage($"\n  Total: {results.DatabaseTriggerResults.TotalMs:F2}ms");
                }

                // The cache computation section is skipped when those results are null. It breaks
                // the total into wire fill calculation and label generation times.
                if (results.CacheResults != null)
                {
                    ed.WriteMessage($"\n");
                    ed.WriteMessage($"\n--- CACHE COMPUTATION ---");
                    ed.WriteMessage($"\n  Wire Fill Calc: {results.CacheResults.WireFillCalcMs:F2}ms");
                    ed.WriteMessage($"\n  Label Generation: {results.CacheResults.LabelGenerationMs:F2}ms");
                    ed.WriteMessage($"\n  Total: {results.CacheResults.TotalMs:F2}ms");
                }

                // The metrics section appears only for a positive SpeedupFactor, so a factor of
                // zero or less hides both the factor and the time saved.
                if (results.SpeedupFactor > 0)
                {
                    ed.WriteMessage($"\n");
                    ed.WriteMessage($"\n--- PERFORMANCE METRICS ---");
                    ed.WriteMessage($"\nSpeedup Factor: {results.SpeedupFactor:F1}x");
                    ed.WriteMessage($"\n  Time Saved: {results.TimeSavedMs:F2}ms");
                }

                ed.WriteMessage($"\n");
                ed.WriteMessage($"========================================\n");
                ed.WriteMessage("\n\n");
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Error during segment cache performance comparison");
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\nError: " + ex.Message);
                ed.WriteMessage("\nCheck logs for details.\n\n");
            }
        }

        /// <summary>
        /// Rebuilds the caches in two progress steps, first invalidating the data caches and then
        /// regenerating wire fill, and reports the elapsed time.
        /// </summary>
        [CommandMethod("ATREFRESH")]
        public static void ATREFRESH()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;

                ed.WriteMessage($"========================================\n");
                ed.WriteMessage($"FULL CACHE REFRESH\n");
                ed.WriteMessage($"========================================\n");
                ed.WriteMessage("Rebuilds data caches, wire fill and DWG labels.\n");
                ed.WriteMessage($"\n");
                Log.Information("Starting full cache refresh");

                using (var dialog = new JalnenexProgressDialog())
                {
                    dialog.Show();
                    // Maximum is 2 to match the two increments of Value that follow, one after
                    // each step.
                    dialog.Maximum = 2;

                    dialog.Line1 = $"(Re)Creating data caches...";
                    // The stopwatch starts after the dialog is shown, so the reported time covers
                    // both steps but not opening the dialog.
                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    // The working-database context is built from connection options for the
                    // default working database name. The using block disposes it as soon as
                    // invalidation finishes, before wire fill regeneration begins.
                    using (var wdb = new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(
                        AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                    {
                        dialog.Line2 = "Invalidating data caches...";
                        CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(wdb);
                        dialog.Line2 = "Loading devices and preloading segments...";
                    }
                    dialog.Value += 1;

                    dialog.Line1 = $"Testing cached data...";
                    dialog.Line2 = $"Reloading DWG Labels and creating wires fill cache...";

                    // This runs after the working-database context has been disposed, and it
                    // receives the same progress dialog.
                    LayoutCache.ReGenerateWireFillForAllWires(false, dialog, false, false);
                    dialog.Value += 1;

                    dialog.Line2 = "Drawing labels...";

                    ed.WriteMessage($"========================================\n");
                    ed.WriteMessage("FULL CACHE REFRESH COMPLETE\n");
                    ed.WriteMessage($"========================================\n");
                    // Elapsed time is shown as grouped milliseconds and as seconds to one decimal,
                    // so 12345 ms prints as "12,345ms (12.3s)".
                    ed.WriteMessage($"\nCache rebuild complete: {sw.ElapsedMilliseconds:N0}ms ({sw.Elapsed.TotalSeconds:F1}s)");
                    ed.WriteMessage($"\n========================================\n");
                    ed.WriteMessage($"\n");
                    Log.Information($"ATREFRESH complete: {sw.ElapsedMilliseconds}ms");
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Error during full cache refresh");
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\nError: " + ex.Message);
                ed.WriteMessage("\nCheck logs for details.\n\n");
            }
        }

        /// <summary>Formats elapsed milliseconds for the results table: empty for zero, two decimals below 1000, whole numbers from 1000 on.</summary>
        private static string F(double ms)
        {
            // Only exactly 0 counts as unmeasured; 0.001 prints as "0.00".
            if (ms == 0) return string.Empty;
            // The threshold is checked before rounding, so 999.999 passes the test and prints as
            // "1000.00", while 1234.6 prints as "1,235" under a culture that uses commas to group
            // digits.
            return ms < 1_000
                ? $"{ms:F2}"
                : $"{ms:N0}";
        }
    }
}
