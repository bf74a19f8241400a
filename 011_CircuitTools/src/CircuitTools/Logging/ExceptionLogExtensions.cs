using System.Runtime.CompilerServices;
using SytaRa.Logging;

namespace CircuitTools.Logging
{
    /// <summary>ex.LogException(context): logs through ErrorLogger with the caller's place (missing from the first commit).</summary>
    internal static class ExceptionLogExtensions
    {
        internal static void LogException(this System.Exception ex, string context = "", [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => ErrorLogger.LogException(ex, context, member, file, line);
    }
}
