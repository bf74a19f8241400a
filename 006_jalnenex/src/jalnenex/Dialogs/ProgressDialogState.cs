/*
 * Running state of a progress dialog: stopped, running or paused.
 */
namespace jalnenex.Dialogs
{
    public enum ProgressDialogState
    {
        Stopped = 0,
        Running = 1,
        Paused = 2
    }
}
