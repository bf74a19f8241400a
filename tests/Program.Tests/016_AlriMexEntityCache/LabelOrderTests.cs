/*
 * This test checks how circuit names are ranked against the configured label-order patterns. A
 * name gets the index of the first pattern it matches. A name that matches none, or a null name,
 * gets int.MaxValue so it sorts last.
 */
using AlriMex.EntityCache.Core;
using Xunit;

namespace Program.Tests.EntityCache;

// The label settings are static and the project settings push into them, so this runs alone.
[CollectionDefinition("Label settings", DisableParallelization = true)]
public class LabelSettingsCollection
{
}

[Collection("Label settings")]
public class LabelOrderTests
{
    [Fact]
    public void CircuitLabelOrder_FirstMatchingPatternWins_UnmatchedGoLast()
    {
        // The patterns are static and shared, so the old value is restored in finally even if an
        // assertion fails.
        var saved = LabelFormattingSettings.CircuitLabelOrderPatterns;
        try
        {
            LabelFormattingSettings.CircuitLabelOrderPatterns = new[] { "^SLC", "NAC", "SLC" };

            // "SLC Loop" matches both "^SLC" and "SLC". The first match wins, so it gets 0, not 2.
            Assert.Equal(0, LabelFormattingSettings.GetCircuitOrderPriority("SLC Loop"));
            // "Horn NAC" fails "^SLC" because the name does not start with SLC, and matches "NAC"
            // at index 1.
            Assert.Equal(1, LabelFormattingSettings.GetCircuitOrderPriority("Horn NAC"));
            Assert.Equal(int.MaxValue, LabelFormattingSettings.GetCircuitOrderPriority("Speaker"));
            Assert.Equal(int.MaxValue, LabelFormattingSettings.GetCircuitOrderPriority(null));
        }
        finally
        {
            LabelFormattingSettings.CircuitLabelOrderPatterns = saved;
        }
    }
}
