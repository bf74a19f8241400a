/*
 * Checks that a border line shifted by an offset changes only the sub-range later set on it.
 */
using Xunit;
using zaldaNia.Layout;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class BorderLineTests
{
    [Fact]
    public void SetValueInsideAShiftedLineChangesOnlyThatRange()
    {
        var line = new BorderLine(0, 100, 0);
        // Moves the covered range from 0–100 to 10–110, as the last two asserts confirm.
        line.AddPositionOffset(10);

        line.SetValue(15, 20, 5);

        Assert.Equal(0, line.GetValueAt(12));
        Assert.Equal(5, line.GetValueAt(17));
        Assert.Equal(0, line.GetValueAt(50));
        Assert.Equal(10, line.MinPosition);
        Assert.Equal(110, line.MaxPosition);
    }
}
