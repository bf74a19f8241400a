/*
 * Checks how the assistant usage meter is derived from the account view: the share used, keeping
 * the last figure while offline, and no meter when signed out or when there are no figures.
 */
using SytaRa.Licensing;
using zalrora.UI;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class AssistantUsageMeterTests
{
    private static AccountView SignedIn(int used, int available) =>
        new(true, "u", null, null, null, true, null, null, available, 0, null) { UsedThisMonth = used };

    [Fact]
    public void The_meter_shows_the_used_share_and_keeps_its_figure_while_offline()
    {
        var meter = AssistantUsageMeterLogic.From(SignedIn(1, 3));
        Assert.NotNull(meter);
        // One used and three available gives 1 of 4, which is 25 percent.
        Assert.Equal(25, meter!.Percent);

        var offline = SignedIn(0, 0) with { Offline = true };
        Assert.Same(meter, AssistantUsageMeterLogic.Next(meter, offline));
        Assert.Null(AssistantUsageMeterLogic.From(AccountView.SignedOut(null, null)));
    }

    [Fact]
    public void Out_of_credits_reads_full_and_no_figures_give_no_meter()
    {
        Assert.Equal(100, AssistantUsageMeterLogic.From(SignedIn(0, 0) with { OutOfCredits = true })!.Percent);
        Assert.Null(AssistantUsageMeterLogic.From(SignedIn(0, 0)));
        // 1 of 1 + 7 is 12.5 percent, which is expected to read as 13.
        Assert.Equal(13, AssistantUsageMeterLogic.Percent(1, 7));
    }
}
