/*
 * Checks the text of the precheck status line, its score chip and its relative times, all against
 * a fixed clock.
 */
using zalrora.UI;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class PrecheckSectionTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void The_status_line_follows_the_precheck_state()
    {
        // Ninety minutes reads as 1 h, and the score 79.5 shows as 80%.
        var done = PrecheckSummary.Done(7, 1, 79.5, Now.AddMinutes(-90));
        Assert.Equal("7 passed · 1 issue · updated 1 h ago", AssistantPrecheckSectionLogic.StatusLine(done, false, Now));
        // With a count of zero, the running line leaves out the number.
        Assert.Equal("Running checks…", AssistantPrecheckSectionLogic.StatusLine(PrecheckSummary.Running(0), false, Now));
        Assert.Equal("Running 3 checks…", AssistantPrecheckSectionLogic.StatusLine(PrecheckSummary.Running(3), false, Now));
        // When the checks have not run, the given reason is shown as the line.
        Assert.Equal("drawing not saved", AssistantPrecheckSectionLogic.StatusLine(PrecheckSummary.NotRun("drawing not saved"), true, Now));
        Assert.Equal("80%", AssistantPrecheckSectionLogic.ChipValue(done));
    }

    [Fact]
    public void Relative_times_truncate_and_skewed_clocks_read_just_now()
    {
        Assert.Equal("just now", AssistantPrecheckSectionLogic.RelativeTime(Now.AddMinutes(5), Now));
        // 3599 seconds is 59.98 minutes, truncated to 59, and 47 hours truncates to 1 day. A time
        // in the future reads as just now.
        Assert.Equal("59 min ago", AssistantPrecheckSectionLogic.RelativeTime(Now.AddSeconds(-3599), Now));
        Assert.Equal("1 day ago", AssistantPrecheckSectionLogic.RelativeTime(Now.AddHours(-47), Now));
        Assert.Equal(0, AssistantPrecheckSectionLogic.ScoreValue(double.NaN));
    }
}
