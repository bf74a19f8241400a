/*
 * Wraps eight injected delegates behind named internal methods. Calling code reaches the active
 * drawing, document locking, error classification, a purge note and send, the clock and logging
 * without knowing where each comes from. Every method passes its arguments straight to its
 * delegate and returns that delegate's result.
 */
using System;
using System.Threading.Tasks;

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
    /// Leaves every delegate null, so any method called on an instance built this way throws
    /// NullReferenceException.
    /// </summary>
    public CallbackHooks()
    {
    }

    public CallbackHooks(Func<Task<(string, string)>> loadPair, Func<string, IDisposable> beginScope, Func<Exception, bool> exceptionFilter, Func<string> textProvider, Func<string, Task> messageSender, Func<DateTime> clock, Action<bool, string, object[]> logWriter, Action<Exception, string> errorWriter)
    {
        this.loadPair = loadPair;
        this.beginScope = beginScope;
        this.exceptionFilter = exceptionFilter;
        this.textProvider = textProvider;
        this.messageSender = messageSender;
        this.clock = clock;
        this.logWriter = logWriter;
        this.errorWriter = errorWriter;
    }

    /// <summary>The active drawing's path and name.</summary>
    internal Task<(string, string)> GetActiveDrawing() => loadPair();

    /// <summary>
    /// Returns whatever IDisposable the delegate gives. The caller owns it and ends the scope by
    /// disposing it.
    /// </summary>
    internal IDisposable LockDocument(string drawingPath) => beginScope(drawingPath);

    internal bool IsDocumentError(Exception ex) => exceptionFilter(ex);

    internal string ReadPurgeNote() => textProvider();

    internal Task PurgeAsync(string label) => messageSender(label);

    internal DateTime UtcNow() => clock();

    internal void Log(bool isWarning, string template, object[] values) => logWriter(isWarning, template, values);

    internal void LogError(Exception ex, string message) => errorWriter(ex, message);
}
