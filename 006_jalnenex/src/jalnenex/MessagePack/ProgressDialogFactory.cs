using System.IO;
using jalnenex.Dialogs;

namespace jalnenex.MessagePack;

/// <summary>
/// The progress dialogs shown while a project file is opened or saved; each is open when
/// returned and advances with <see cref="JalnenexProgressDialog.PerformStep"/>.
/// </summary>
public static class ProgressDialogFactory
{
    public static JalnenexProgressDialog CreateOpeningProjectDialog(string filePath)
        => Create("Opening project", filePath);

    public static JalnenexProgressDialog CreateSavingProjectDialog(string filePath)
        => Create("Saving project", filePath);

    private static JalnenexProgressDialog Create(string title, string filePath)
    {
        var dialog = new JalnenexProgressDialog
        {
            Title = title,
            CancelButton = false,
            ShowTimeRemaining = false,
            CompactPaths = true,
            AutoClose = false,
        };
        dialog.Show();
        dialog.Line1 = Path.GetFileName(filePath);
        dialog.Line2 = filePath;
        return dialog;
    }
}
