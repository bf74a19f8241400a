/*
 * Static entry points for startup diagnostic logging: Log, LogError, Clear and LogStartupHeader
 * accept their arguments and return at once with no effect.
 */
namespace CircuitTools.Initialization
{
    using System;

    /// <summary>
    /// Diagnostic logger for startup sequence debugging
    /// </summary>
    public static class StartupDiagnostics
    {
        public static void Log(string message)
        {
        }

        public static void LogError(string message, Exception? ex)
        {
        }

        public static void Clear()
        {
        }

        public static void LogStartupHeader()
        {
        }
    }
}
