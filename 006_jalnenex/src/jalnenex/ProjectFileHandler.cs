/*
 * Picks a loader by the file's extension: the MessagePack extension loads directly with the given
 * backup count, a .CLOb file of any case goes to an external transformer program, and any other
 * extension throws NotSupportedException. The transformer route first blocks on a message box,
 * then on the child process.
 */
using jalnenex.MessagePack;

namespace jalnenex;

public static class ProjectFileHandler
{
    public static bool LoadIntoWorkingDatabase(string filePath,int backupSaveQty)
    {
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        if (ext == MsgPackFileHandler.FileExtension)
            return MsgPackFileHandler.LoadIntoWorkingDatabase(filePath,backupSaveQty);
        if (string.Equals(ext, ".CLOb", System.StringComparison.OrdinalIgnoreCase))
            return LoadViaProjectTransformerExe(filePath);
        throw new System.NotSupportedException("Unknown project file extension.");
    }

    static bool LoadViaProjectTransformerExe(string filePath)
    {
        // The transformer's location comes only from registry settings; with no entry the load
        // throws FileNotFoundException instead of returning false.
        var exe = SytaRa.RegistrySettings.RegistrySettings.TryGetLaunchPath(SytaRa.RegistrySettings.RegistrySettings.ProjectFileExtTransformerExePath, "ProjectFileExtTransformer");
        if (exe == null)
            throw new System.IO.FileNotFoundException("ProjectFileExtTransformer launch path not found in registry.",SytaRa.RegistrySettings.RegistrySettings.ProjectFileExtTransformerExePath);
        System.Windows.MessageBox.Show($"'{filePath}' must be transformed before it can be opened.", "Transform file",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information,System.Windows.MessageBoxResult.OK,System.Windows.MessageBoxOptions.ServiceNotification);
        // The child gets the quoted file path and this process's id.
        var args = $"-load \"{filePath}\" {System.Diagnostics.Process.GetCurrentProcess().Id}";
        using var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true
        });
        // Blocks the caller until the transformer exits; only exit code 0 counts as a successful
        // load.
        proc.WaitForExit();
        return proc.ExitCode == 0;
    }
}
