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
}
