/*
 * Checks small assistant-rail helpers: which account gate to show, how a riser preview question is
 * quoted, which riser settings a suggestion may change, the order project codes are passed in, and
 * how device parts in an answer become links.
 */
using System.Text.Json;
using SytaRa.Licensing;
using zalrora.Helpers;
using zalrora.Settings;
using zalrora.UI;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class AssistantRailLogicTests
{
    private static AccountView SignedIn(bool outOfCredits) =>
        new AccountView(true, "u", "u@x", "acct", "user", true, "3", null, 0, 10, null) { OutOfCredits = outOfCredits };

    [Fact]
    public void The_account_gate_asks_for_sign_in_then_shows_the_credits_card_once()
    {
        Assert.Equal(AssistantGateMode.SignIn,
            AssistantAccountGateLogic.NextGate(AccountView.SignedOut("3", null), AssistantGateMode.None, false));
        Assert.Equal(AssistantGateMode.Credits,
            AssistantAccountGateLogic.NextGate(SignedIn(true), AssistantGateMode.None, outOfCreditsShown: false));
        // Dismissed once, the card does not come straight back on the next read.
        Assert.Equal(AssistantGateMode.None,
            AssistantAccountGateLogic.NextGate(SignedIn(true), AssistantGateMode.None, outOfCreditsShown: true));
        // The copy text is trimmed of the spaces around the message.
        Assert.StartsWith("No credits left.", AssistantAccountGateLogic.Copy(AssistantGateMode.Credits, SignedIn(true), "  No credits left. ").Text);
    }

    [Fact]
    public void A_riser_preview_question_keeps_the_title_on_one_line()
    {
        // Double quotes become single quotes and the line break becomes a space, then the title is
        // wrapped between surs.p and surs.q.
        Assert.Equal(surs.p + "Riser 'A' east" + surs.q,
            AssistantRiserPreviewLogic.UseQuestion("Riser \"A\"\neast", null));
    }

    [Fact]
    public void A_riser_iq_suggestion_sets_a_switch_but_not_a_number()
    {
        var settings = new TreeLayoutSettings { RiserSnapToGrid = false };
        Assert.True(RiserIqHost.Apply(settings, nameof(TreeLayoutSettings.RiserSnapToGrid), "yes"));
        Assert.True(settings.RiserSnapToGrid);
        // A yes/no setting accepts "yes", while the numeric spacing setting is refused.
        Assert.False(RiserIqHost.Apply(settings, nameof(TreeLayoutSettings.RiserGridSpacing), "5"));
    }

    [Fact]
    public void Project_codes_reach_the_assistant_in_sort_order()
    {
        var codes = AssistantProjectCodes.For(new[]
        {
            new ProjectCodeRow { Document = "NFPA 72", Edition = "2019", SortOrder = 2 },
            new ProjectCodeRow { Document = "IBC", Edition = "2021", SortOrder = 1 },
            null,
        });
        // Rows are ordered by SortOrder rather than input order, and the null row is skipped.
        Assert.Equal(new[] { "IBC", "NFPA 72" }, codes.Select(code => code.Document));
    }

    [Fact]
    public void An_answer_lists_the_devices_it_does_not_link_itself()
    {
        JsonElement parts = JsonDocument.Parse(
            "[{\"type\":\"device\",\"v\":1,\"handle\":\"1a2b\",\"title\":\"Smoke\"},{\"type\":\"device\",\"v\":2,\"handle\":\"FF\"}]").RootElement;
        // The handle is upper-cased in the link. The second part, version 2 with no title, is not
        // listed.
        Assert.Equal("See below.\n\n- [Smoke](#info/parts/1A2B \"1A2B\")",
            AssistantAnswerPartsLogic.DisplayText("See below.", parts));
        string linked = "The [Smoke](#info/parts/1A2B) detector.";
        // Text that already links the handle gets no list appended.
        Assert.Equal(linked, AssistantAnswerPartsLogic.DisplayText(linked, parts));
    }
}
