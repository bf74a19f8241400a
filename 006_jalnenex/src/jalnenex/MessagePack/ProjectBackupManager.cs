using System.IO;

namespace jalnenex.MessagePack;

/// <summary>
/// Numbered backup copies of a project file beside it: "plant.atpx.1.bak" is the newest.
/// </summary>
public static class ProjectBackupManager
{
    /// <summary>
    /// Copies the file to backup 1. With <paramref name="rotate"/> the existing backups first move
    /// up one number and those past <paramref name="backupSaveQty"/> are deleted; without it
    /// backup 1 is overwritten. A missing file or a count below 1 takes no backup.
    /// </summary>
    public static void BackupFile(string filePath, int backupSaveQty, bool rotate)
    {
        if (backupSaveQty < 1 || !File.Exists(filePath))
        {
            return;
        }

        if (rotate)
        {
            for (int number = backupSaveQty; File.Exists(BackupPath(filePath, number)); number++)
            {
                File.Delete(BackupPath(filePath, number));
            }
            for (int number = backupSaveQty - 1; number >= 1; number--)
            {
                if (File.Exists(BackupPath(filePath, number)))
                {
                    File.Move(BackupPath(filePath, number), BackupPath(filePath, number + 1), true);
                }
            }
        }

        File.Copy(filePath, BackupPath(filePath, 1), true);
    }

    public static string BackupPath(string filePath, int number) => $"{filePath}.{number}.bak";
}
