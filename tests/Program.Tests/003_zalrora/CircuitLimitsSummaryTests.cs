/*
 * Checks the circuit limits summary shown on the palette: how device rows are counted against a
 * circuit's quantity limits, and where the length figure comes from.
 */
using AlriMex.EntityCache.CircuitCalculations;
using jalnenex.workingdb;
using Circuit = jalnenex.workingdb.Circuit;
using zalrora.Runtime;
using zalrora.Settings;
using Xunit;

namespace Program.Tests.ZalroraTests;

[Collection("AutoCAD documents")] // the current project settings are one per process
public class CircuitLimitsSummaryTests
{
    [Fact]
    public void The_palette_summary_counts_the_limited_devices_and_takes_the_length_from_the_cached_summary()
    {
        // Swaps in default project settings and puts the saved ones back in finally, so other
        // tests keep theirs.
        var saved = SettingsHelper.CurrentProjectSettings;
        SettingsHelper.CurrentProjectSettings = new ProjectSettings();
        try
        {
            Guid horn = Guid.NewGuid(), strobe = Guid.NewGuid();
            var circuit = new Circuit { MaxCircuitLength = 500 };
            circuit.CircuitLimits.Add(new CircuitLimit { DeviceId = horn, QuantityLimit = 10, LimitType = new LimitType { TypeName = "Horns" } });
            // Two of the rows are the horn, which has a limit of 10. The strobe has no limit row.
            var rows = new[] { new VwCircuitDeviceData { DeviceId = horn }, new VwCircuitDeviceData { DeviceId = strobe }, new VwCircuitDeviceData { DeviceId = horn } };
            var summary = new CircuitLimitsSummary();

            // The used length is taken from the passed summary (123.5) rather than measured from
            // the rows, and is set against MaxCircuitLength 500.
            LiveDataHelper.GetBasicCircuitSummaryInfo(ref summary, circuit, rows, new CircuitSummary { TotalLength = 123.5m }, (int)CircuitUnits2.Metric);

            var length = summary.CircuitLimitsSummaryItems.Single(i => i.IsLengthLimit);
            Assert.Equal(123.5, length.TotalUsedCapacity);
            Assert.Equal(500, length.LimitCapacity);
            var horns = summary.CircuitLimitsSummaryItems.Single(i => i.LimitType == "Horns");
            Assert.Equal(2, horns.TotalUsedCapacity);
            Assert.Equal(10, horns.LimitCapacity);
        }
        finally
        {
            SettingsHelper.CurrentProjectSettings = saved;
        }
    }
}
