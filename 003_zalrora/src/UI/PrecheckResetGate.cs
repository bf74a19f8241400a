namespace zalrora.UI;

/// <summary>
/// Decides whether a "Reset Fails" request can be applied now. A request made while a
/// precheck run is in flight is refused but remembered, and handed back once that run
/// ends; a request made while nothing runs is applied at once and clears any held one.
/// </summary>
public sealed class PrecheckResetGate
{
    /// <summary>
    /// True between a refused Reset and the run that was in flight finishing.
    /// </summary>
    public bool Pending { get; private set; }

    /// <param name="running">Whether a precheck run is in flight right now.</param>
    public bool Request(bool running)
    {
        // A refused request is not lost: it is remembered and handed back by RunEnded.
        if (running)
        {
            Pending = true;
            return false;
        }

        // A request that is applied immediately also drops any earlier refused request, so the
        // same reset is not applied twice.
        Pending = false;
        return true;
    }

    /// <summary>
    /// Called once a run has settled. Returns whether a Reset that arrived part-way
    /// through that run should be applied now, and clears it.
    /// </summary>
    public bool RunEnded()
    {
        // The pending flag is read and cleared together, so a second RunEnded with no new request
        // in between returns false.
        var apply = Pending;
        Pending = false;
        return apply;
    }
}
