using System;
using System.Threading.Tasks;

/// <summary>
/// Holds delegates for loading a pair, opening a log scope, filtering exceptions, supplying text,
/// sending messages, reading the time and writing logs, so callers can swap each behaviour.
/// </summary>
internal sealed class CallbackHooks
{
    private readonly Func<Task<(string, string)>> loadPair;
    private readonly Func<string, IDisposable> beginScope;
    private readonly Func<Exception, bool> exceptionFilter;
    private readonly Func<string> textProvider;
    private readonly Func<string, Task> messageSender;
    private readonly Func<DateTime> clock;
    private readonly Action<bool, string, object[]> logWriter;
    private readonly Action<Exception, string> errorWriter;

    /// <summary>
    /// The constructor assigns none of the readonly delegates, so every field stays null for an
    /// instance built here.
    /// </summary>
    public CallbackHooks()
    {
    }
}
