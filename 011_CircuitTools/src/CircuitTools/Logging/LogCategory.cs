namespace CircuitTools.Logging
{
    /// <summary>
    /// The area a logged failure belongs to. The callers pass it where the error logger takes its
    /// source-file argument, so each category is the text logged there.
    /// </summary>
    internal static class LogCategory
    {
        internal const string UI = "UI";
    }
}
