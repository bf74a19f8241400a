using System.Runtime.InteropServices;

internal static class RiserReportHelpers
{
    /// <summary>
    /// Wraps the active window handle so a dialog can be given it as its owner.
    /// </summary>
    private sealed class ActiveWindowOwner : System.Windows.Interop.IWin32Window
    {
        [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
        private static extern nint GetActiveWindow();

        /// <summary>
        /// Captured once when the owner is constructed, so dialogs attach to whichever window was
        /// active at that moment, not at show time.
        /// </summary>
        private readonly nint handle = GetActiveWindow();

        public nint Handle
        {
            get { return handle; }
        }
    }

    /// <summary>
    /// A riser is made from the project's working database: without its database file there is
    /// nothing to read, and the command stops with this message before any window opens.
    /// </summary>
    internal static void ThrowIfDbEnginesAreMissing()
    {
        if (!System.IO.File.Exists(AlriMex.Infrastructure.Database.PathHelper.WorkingProjectDataPath))
            throw new System.InvalidOperationException("The project's working database is missing: " + AlriMex.Infrastructure.Database.PathHelper.WorkingProjectDataPath);
    }

    /// <summary>The current project settings are read again from the project's settings file.</summary>
    internal static void RefreshProjectSettings()
    {
        zalrora.Settings.SettingsHelper.CurrentProjectSettings = zalrora.Settings.SettingsHelper.GetProjectSettings();
    }
}
