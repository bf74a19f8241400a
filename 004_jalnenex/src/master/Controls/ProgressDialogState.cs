using System.Windows;

namespace jalnenex.master.Controls
{
    /// <summary>
    /// The current state of a <see cref="ProgressDialog"/>.
    /// </summary>
    public enum ProgressDialogState
    {
        /// <summary>
        /// Stopped is the first member and so the default value of a newly declared or zeroed
        /// state.
        /// </summary>
        Stopped,
        Running,
        Paused,
    }
}
