/*
 * Windows-only disposable whose private constructor allows creation only inside the class.
 * Disposing it sets a manual-reset event, which then stays signaled and releases every waiter.
 */
using LicenseSpring;
using System;
using System.Diagnostics.Tracing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SytaRa;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ProcessMutexScope : IDisposable
{
    private readonly ManualResetEventSlim _releaseEvent = new(false);

    private static readonly TimeSpan MaxWaitingTime = TimeSpan.FromMinutes(3);
    private ProcessMutexScope() { }

    public void Dispose()
    {
        _releaseEvent.Set();
    }
}
