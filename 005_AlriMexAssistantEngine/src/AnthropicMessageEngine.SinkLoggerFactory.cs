/*
 * Builds a logger factory whose records all go to a host-supplied sink delegate. The factory
 * itself passes every level, and filtering happens only in each SinkLogger, against a floor the
 * provider computes per category when the logger is created. Categories outside AlriMex are raised
 * to at least Warning. Exceptions thrown while formatting or sinking a record are swallowed.
 */
using Microsoft.Extensions.Logging;
using AlriMex.Assistant.Contract;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Builds an ILoggerFactory whose only provider forwards each record to the host's sink.
/// </summary>
internal static class SinkLoggerFactory
{
    public static ILoggerFactory Create(AssistantLogSink sink, AssistantLogLevel minLevel)
    {
        // Trace at the factory level leaves all filtering to the per-category floor in
        // SinkLogger.IsEnabled.
        return LoggerFactory.Create(b => b
            .SetMinimumLevel(LogLevel.Trace)
            .AddProvider(new Provider(sink, minLevel)));
    }

    private sealed class Provider : ILoggerProvider
    {
        private readonly AssistantLogSink _sink;
        private readonly AssistantLogLevel _min;

        public Provider(AssistantLogSink sink, AssistantLogLevel min)
        {
            _sink = sink;
            _min = min;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new SinkLogger(_sink, categoryName, Floor(categoryName, _min));
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Categories outside AlriMex are held at Warning or above.
        /// </summary>
        private static LogLevel Floor(string category, AssistantLogLevel min)
        {
            // The cast maps AssistantLogLevel to LogLevel by numeric value.
            LogLevel floor = (LogLevel)min;
            // "AlriMex" or "AlriMex.Engine" match in any case; "AlriMexTools" counts as
            // outside.
            if (!(category.Equals("AlriMex", StringComparison.OrdinalIgnoreCase) ||
                  category.StartsWith("AlriMex.", StringComparison.OrdinalIgnoreCase)))
            {
                // With min Debug, "Microsoft.Hosting" gets Warning while "AlriMex.Engine" keeps
                // Debug; with min Error, every category stays at Error.
                if (floor < LogLevel.Warning)
                    floor = LogLevel.Warning;
            }
            return floor;
        }
    }

    private sealed class SinkLogger : ILogger
    {
        private readonly AssistantLogSink _sink;
        private readonly string _category;
        private readonly LogLevel _min;

        public SinkLogger(AssistantLogSink sink, string category, LogLevel min)
        {
            _sink = sink;
            _category = category;
            _min = min;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // If the floor is None, no level passes, since None itself is excluded.
            return logLevel != LogLevel.None && logLevel >= _min;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            try
            {
                // The formatter runs inside the try, so a throwing formatter is swallowed like a
                // throwing sink.
                _sink((AssistantLogLevel)logLevel, _category, formatter(state, exception), exception);
            }
            catch (Exception)
            {
                // A faulting sink is not the turn's problem.
            }
        }
    }
}
