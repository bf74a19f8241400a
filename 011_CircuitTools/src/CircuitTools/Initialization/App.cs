namespace CircuitTools.Initialization
{
    /// <summary>The plug-in's name, the caption of its message boxes (missing from the first commit).</summary>
    internal static class App
    {
        internal const string AppName = "CircuitTools";
    }
}
