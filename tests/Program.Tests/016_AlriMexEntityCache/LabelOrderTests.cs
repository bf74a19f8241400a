using AlriMex.EntityCache.Core;
using Xunit;

namespace Program.Tests.EntityCache;

public class LabelOrderTests
{
    [Fact]
    public void CircuitLabelOrder_FirstMatchingPatternWins_UnmatchedGoLast()
    {
        var saved = LabelFormattingSettings.CircuitLabelOrderPatterns;
        try
        {
            LabelFormattingSettings.CircuitLabelOrderPatterns = new[] { "^SLC", "NAC", "SLC" };

            Assert.Equal(0, LabelFormattingSettings.GetCircuitOrderPriority("SLC Loop"));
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
