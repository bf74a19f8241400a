namespace zalrora.UI;

/// <summary>Numbers the loads that are started so that only the newest one may apply its result.</summary>
public sealed class LatestLoadGate
{
    int latest;

    /// <summary>Starts a load and returns its token.</summary>
    public int Begin() => Interlocked.Increment(ref latest);

    /// <summary>True while no later load has begun since the one holding <paramref name="token"/>.</summary>
    public bool IsCurrent(int token) => Volatile.Read(ref latest) == token;
}
