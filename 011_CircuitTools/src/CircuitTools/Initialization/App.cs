namespace CircuitTools.Initialization
{
    /// <summary>The plug-in's name, the caption of its message boxes (missing from the first commit).</summary>
    internal static class App
    {
        internal static string AppName => zalrora.Helpers.WindowHelper.ApplicationTitle;
    }
}
