/*
 * Turns an account view into a usage meter with a percentage label and a tooltip, and formats the
 * footer after each turn. Meters exist only for signed-in views with figures; while a signed-in
 * view is offline, the last meter shown is kept.
 */
using SytaRa.Licensing;

namespace zalrora.UI;

public static class AssistantUsageMeterLogic
{
    public static AssistantUsageMeterLogic.Meter? From(AccountView? view)
    {
        if (view is not { SignedIn: true })
            return null;

        // Out of credits forces 100%; otherwise the used share. A null percent, when both figures
        // are zero, gives no meter.
        int? percent = view.OutOfCredits ? 100 : Percent(view.UsedThisMonth, view.Available);
        return percent is null ? null : new AssistantUsageMeterLogic.Meter(percent.Value, Tooltip(view));
    }

    public static AssistantUsageMeterLogic.Meter? Next(AssistantUsageMeterLogic.Meter? shown, AccountView? view)
    {
        // A signed-in but offline view keeps the meter already shown instead of recomputing it.
        return view is { SignedIn: true, Offline: true } ? shown : From(view);
    }

    public static bool HasFigures(AccountView? view)
    {
        // A null view counts as having figures; only an offline view does not.
        return view is not { Offline: true };
    }

    public static int? Percent(int used, int available)
    {
        used = Math.Max(0, used);
        available = Math.Max(0, available);
        // Negative values are clamped to zero first, and the sum is taken as a long so two large
        // ints can't overflow.
        long total = (long)used + available;
        if (total <= 0)
            return null;

        // Example: used 1, available 2 gives 33.33, rounded to 33; used 1, available 7 gives 12.5,
        // rounded away from zero to 13.
        int percent = (int)Math.Round(used * 100d / total, MidpointRounding.AwayFromZero);
        return Math.Clamp(percent, 0, 100);
    }

    public static string Tooltip(AccountView view)
    {
        var lines = new List<string> { $"{Math.Max(0, view.Available)} requests left this period." };

        if (view.OutOfCredits)
        {
            lines.Add("Out of credits.");
        }

        lines.Add($"{Math.Max(0, view.UsedThisMonth)} used this month.");

        // The allowance and pool lines appear only when those values are positive.
        if (view.Allowance > 0)
        {
            lines.Add($"Your plan allowance: {view.Allowance}.");
        }

        if (view.PoolAvailable > 0)
        {
            lines.Add($"{view.PoolAvailable} extra credits from your company.");
        }

        return string.Join(Environment.NewLine, lines);
    }

    public static bool CountsInRail(AccountView? view, bool railShown)
    {
        return railShown && From(view) is not null;
    }

    public static string TurnFooter(string? hostFooter, bool diagnostics, int toolCalls, long inputTokens, long cacheReadTokens, long outputTokens)
    {
        if (!diagnostics)
            return hostFooter ?? string.Empty;

        string tokens = $"{inputTokens} in • {cacheReadTokens} cached • {outputTokens} out";
        // Diagnostics add token counts after a non-empty host footer; with no host footer, the
        // tool count comes first.
        return hostFooter is { Length: > 0 }
            ? hostFooter + " • " + tokens
            : $"{toolCalls} tools • {tokens}";
    }

    public sealed record Meter(int Percent, string Tooltip)
    {
        public string Label => $"{Percent}%";
    }
}
