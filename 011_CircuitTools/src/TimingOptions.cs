/*
 * Holds retry and delay settings; the constructor sets nothing, so all stay default: nulls, zero
 * spans, CancellationToken.None.
 */
using System;
using System.Threading;

internal sealed class TimingOptions
{
    private readonly int? retryLimit;
    private readonly bool? isEnabled;
    private readonly CancellationToken cancellationToken;
    private TimeSpan initialDelay;
    private TimeSpan maxDelay;
    private TimeSpan timeout;
    private TimeSpan elapsed;

    public TimingOptions()
    {
    }
}
