/*
 * Moves projects between the working database and MessagePack .atpx files, and packs projects into
 * gzip-compressed backup bytes. Saving loads a ProjectFile from the database, serializes it and
 * checks that the first byte is an array header. It then asks ProjectCollapseGuard where to write,
 * and on a normal save it backs up the old file and writes through a temp staging copy. Opening
 * checks the file, backs it up when its first byte looks valid, deserializes it and imports it
 * into the default working database. The guard's baseline shape is recorded after each open and
 * each completed save, and the static constructor gives the guard a reader for shapes on disk.
 */
using jalnenex.MessagePack.Core;
using jalnenex.MessagePack.Data;
using AlriMex.Infrastructure.Database;
using MessagePack;
using Serilog;
using System.IO;
using System.IO.Compression;
#nullable disable
namespace jalnenex.MessagePack;

public static partial class MsgPackFileHandler
{
    /// <summary>
    /// The project file's extension, lowercase.
    /// </summary>
    public const string FileExtension = ".atpx";

    /// <summary>
    /// Runs once before the class is first used. It installs the disk reader only if nothing has
    /// set one, so an earlier assignment to ReadShapeFromDisk is kept.
    /// </summary>
    static MsgPackFileHandler()
    {
        if (ProjectCollapseGuard.ReadShapeFromDisk == null)
        {
            ProjectCollapseGuard.ReadShapeFromDisk = ReadProjectShapeFromDisk;
        }
    }

    /// <summary>
    /// Returns null instead of throwing when loading fails, and a null dbName falls back to the
    /// default working database. No file is written.
    /// </summary>
    public static ProjectFile? SerializeActiveProject(string? dbName)
    {
        try
        {
            return ProjectDatabaseLoader.LoadFromDatabase(dbName ?? PathHelper.DefaultWorkingDatabaseName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error creating releasable project from database: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the loaded ProjectFile whenever serialization succeeded, even if the write then
    /// failed, so callers must check the out values. fileSaved is true only after the real .atpx
    /// was written. recoveryLocalPath names either the guard's recovery file or a staging file kept
    /// after a failed copy.
    /// </summary>
    public static ProjectFile? SaveActiveProject(string filePath, string? dbName, int backupSaveQty,
        out bool fileSaved, out string recoveryLocalPath)
    {
        fileSaved = false;
        recoveryLocalPath = string.Empty;
        if (string.IsNullOrEmpty(filePath))
        {
            return null;
        }

        using var progressDialog = ProgressDialogFactory.CreateSavingProjectDialog(filePath);

        byte[]? serializedBytes = null;
        ProjectFile? projectFile = null;

        progressDialog.Maximum = ProjectFileHelper.GetProjectFileTablesCount();
        try
        {
            projectFile = ProjectDatabaseLoader.LoadFromDatabase(dbName ?? PathHelper.DefaultWorkingDatabaseName,
                () => progressDialog.PerformStep());

            serializedBytes = MessagePackSerializer.Serialize(projectFile);
            // Validation runs before anything touches disk, so an empty payload or one that is not
            // an array aborts the save and returns null with the existing file untouched.
            ValidateSerializedProjectFile(serializedBytes);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error Serializing Project File : {Message}", ex.Message);
            return null;
        }

        try
        {
            // The collapse guard may divert the bytes to a recovery file and leave
            // the existing .atpx on disk untouched.
            var localAtpxPath = Path.ChangeExtension(filePath, ".atpx");
            // The target always takes the .atpx extension, so job.bak becomes job.atpx. That same
            // path goes to the guard, to the write and to Remember.
            var savedShape = ProjectShape.Of(projectFile);
            var resolvedTarget = ProjectCollapseGuard.ChooseTarget(
                localAtpxPath, savedShape, DateTime.Now);
            // When the guard returns a different path, the save is diverted. The bytes go to that
            // recovery path, no backup is made, fileSaved stays false and the baseline is not
            // updated.
            if (!string.Equals(resolvedTarget, localAtpxPath, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning(
                    "Project-collapse guard tripped on save: target={Target} incomingShape={Shape} recovery={Recovery}",
                    localAtpxPath, savedShape.ToString(), resolvedTarget);
                try
                {
                    WriteAtpxFileBytes(resolvedTarget, serializedBytes);
                    recoveryLocalPath = resolvedTarget;
                }
                catch
                {
                    // The guard is told about the failure before the exception reaches the outer
                    // catches. A failed staging copy there replaces recoveryLocalPath with the
                    // staging file's path.
                    ProjectCollapseGuard.SideFileWriteFailed();
                    throw;
                }
                return projectFile;
            }

            // The backup runs before the overwrite, so the prior file is copied off while it is
            // still intact.
            ProjectBackupManager.BackupFile(filePath, backupSaveQty, true);
            WriteAtpxFileBytes(localAtpxPath, serializedBytes);
            fileSaved = true;
            // The shape just written becomes the shrink baseline for the next save.
            ProjectCollapseGuard.Remember(localAtpxPath, savedShape);
        }
        catch (ProjectFileWriteException ex)
        {
            // A failed copy leaves the serialized bytes in the staging file, and its path is
            // handed back so they can be recovered.
            recoveryLocalPath = ex.PreservedLocalPath;
            Log.Error(ex, "Could not write project File to Local Temp : {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not write project File to Local Temp : {Message}", ex.Message);
        }
        return projectFile;
    }

    public static bool LoadIntoWorkingDatabase(string filePath, int backupSaveQty)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        var stagedSnapshotPath = Path.GetTempPath() + Path.GetRandomFileName();
        try
        {
            File.Copy(filePath, stagedSnapshotPath, true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error loading project: {Message}", ex.Message);
            return false;
        }

        using var progressDialog = ProgressDialogFactory.CreateOpeningProjectDialog(filePath);
        // The maximum is twice the table count, and here only the import advances the dialog.
        progressDialog.Maximum = ProjectFileHelper.GetProjectFileTablesCount() * 2;
        try
        {
            // An empty file is accepted and imported as a new default ProjectFile. A file whose
            // first byte is not an array header is only logged and not backed up, and the
            // deserialize below then decides whether the open succeeds.
            if (new FileInfo(filePath).Length == 0)
            {
                Log.Information("Project file is empty, will create default project on import: {FilePath}", filePath);
            }
            else if (!IsValidMessagePackFormat(filePath))
            {
                Log.Warning("File corrupted – deleting", filePath);
            }
            else
            {
                ProjectBackupManager.BackupFile(filePath, backupSaveQty, true);
            }

            var fileBytes = File.ReadAllBytes(filePath);
            // Zero bytes give an empty ProjectFile, and any deserialization error falls to the
            // catch and returns false.
            var projectFile = fileBytes.Length == 0
                ? new ProjectFile()
                : MessagePackSerializer.Deserialize<ProjectFile>(fileBytes);

            // Remember the opened project's shape as the baseline for the first save.
            ProjectCollapseGuard.Remember(filePath, ProjectShape.Of(projectFile));
            // The baseline is already recorded at this point, so it stays set even if the import
            // throws and false is returned.
            ProjectDatabaseImporter.ImportToWorkingDatabase(projectFile,
                PathHelper.DefaultWorkingDatabaseName,
                sourcePath: filePath,
                incrementProgress: () => progressDialog.PerformStep());
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error loading project: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes a randomly named temp file, checks that its length equals the byte count, and only
    /// then copies it over the target. The staging file is deleted on success or on a size
    /// mismatch, but kept when the copy fails.
    /// </summary>
    private static void WriteAtpxFileBytes(string localAtpxPath, byte[] serializedBytes)
    {
        // Lock-safe write on direct onsite local temp files by use of local temp file
        var stagingBytesPath = Path.Combine(Path.GetTempPath(), "FireCADLocalTemp_" + Path.GetRandomFileName() + ".atpx");
        File.WriteAllBytes(stagingBytesPath, serializedBytes);

        var stagedAtpx = new FileInfo(stagingBytesPath);
        // For example, 1024 bytes written but 1000 read back throws an IOException and removes the
        // staging file, leaving the target unchanged.
        if (stagedAtpx.Length != serializedBytes.Length)
        {
            try { File.Delete(stagingBytesPath); } catch { }
            var message = $"Staged .atpx IO/size mismatch BEFORE copy: wrote {serializedBytes.Length} bytes, but read back {stagedAtpx.Length} bytes.";
            throw new IOException(message);
        }

        try
        {
            File.Copy(stagingBytesPath, localAtpxPath, true);
        }
        catch (Exception ex)
        {
            Log.Warning("Copy failed: {Staging} -> {Target}: {Message}", stagingBytesPath, localAtpxPath, ex.Message);
            var message =
                $"File copy failed: {localAtpxPath} \u2190 {stagingBytesPath}: {ex.Message}";
            // The staging path travels inside the exception so SaveActiveProject can report it as
            // the preserved copy.
            throw new ProjectFileWriteException(message, stagingBytesPath, ex);
        }

        try { File.Delete(stagingBytesPath); } catch { }
    }

    /// <summary>
    /// Confirms the leading byte can legally open a MessagePack array.
    /// Anything else is rejected before deserializing gets a chance to chase a desynced stream.
    /// </summary>
    private static bool IsPlausibleMessagePackTop(byte first)
    {
        // For example, 0x93 (a fixarray of three) passes, while 0x80 (a fixmap) or 0xC0 (nil)
        // fails.
        return first >= 0x90 && first <= 0x9F // fixarray 0-15 elements
            || first == 0xDC                  // array 16  (16..65535)
            || first == 0xDD;                 // array 32  (>65535)
    }

    private static void ValidateSerializedProjectFile(byte[] bytes)
    {
        // Throws instead of returning false, so callers stop before writing. SaveActiveProject's
        // catch turns this into a null return.
        if (bytes == null || bytes.Length == 0)
        {
            throw new InvalidOperationException("A releasable project file cannot be zero bytes.");
        }

        if (!IsPlausibleMessagePackTop(bytes[0]))
        {
            var message = $"Unexpected MessagePack element type 0x{bytes[0]:X2}, construction by losses!";
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Reads only the first byte, so a passing result does not promise that the rest will
    /// deserialize. Open errors are logged and count as invalid.
    /// </summary>
    private static bool IsValidMessagePackFormat(string filePath)
    {
        try
        {
            using var reader = File.OpenRead(filePath);

            if (reader.Length == 0)
            {
                return false;
            }

            var top = reader.ReadByte();
            if (top < 0)
            {
                return false;
            }

            return IsPlausibleMessagePackTop((byte)top);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not sniff project file as MessagePack: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// The shape of the project file as it is on disk, for <see cref="ProjectCollapseGuard"/>; an
    /// empty file is an empty project, and content that does not read as a project gives null.
    /// </summary>
    private static ProjectShape? ReadProjectShapeFromDisk(string filePath)
    {
        // The extension is forced to .atpx before reading. Only MessagePackSerializationException
        // is caught, so an error from reading the file goes on to the caller.
        var fileBytes = File.ReadAllBytes(Path.ChangeExtension(filePath, FileExtension));
        if (fileBytes.Length == 0)
        {
            return ProjectShape.Of(new ProjectFile());
        }

        try
        {
            return ProjectShape.Of(MessagePackSerializer.Deserialize<ProjectFile>(fileBytes));
        }
        catch (MessagePackSerializationException ex)
        {
            Log.Warning(ex, "Could not read project shape from {FilePath}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Serializes the whole ProjectFile and gzips it. leaveOpen keeps the MemoryStream usable after
    /// the GZipStream is disposed, and disposing gzip first flushes the final block, so ToArray
    /// returns complete data.
    /// </summary>
    public static byte[] CreateDrawingBackupBytes(ProjectFile source)
    {
        var rawBytes = MessagePackSerializer.Serialize(source);

        using var compressedDrawingBytes = new MemoryStream();
        using (var gzip = new GZipStream(compressedDrawingBytes, CompressionLevel.Optimal, true))
        {
            gzip.Write(rawBytes, 0, rawBytes.Length);
        }

        return compressedDrawingBytes.ToArray();
    }

    /// <summary>
    /// Persist a <see cref="ProjectFile"/> to an .atpx file on disk without loading JALNENEX tables.
    /// </summary>
    public static void SaveProjectFileToAtpx(ProjectFile projectFile, string filePath)
    {
        byte[] serializedBytes = MessagePackSerializer.Serialize(projectFile);
        ValidateSerializedProjectFile(serializedBytes);
        WriteAtpxFileBytes(Path.ChangeExtension(filePath, ".atpx"), serializedBytes);
    }

    public static ProjectFile RestoreFromDrawingBackupBytes(byte[] compressedBytes)
    {
        // 64 MiB caps the input and 256 MiB caps the inflated output. A 10 MiB input is accepted
        // but throws once its decompressed total passes 268,435,456 bytes.
        const int MaxDrawingBackupCompressedSize = 64 * 1024 * 1024;
        const int MaxDrawingBackupDecompressedSize = 256 * 1024 * 1024;

        if (compressedBytes.Length > MaxDrawingBackupCompressedSize)
        {
            throw new InvalidOperationException(
                $"Drawing backup exceeds the supported size ({compressedBytes.Length / (1024 * 1024)} MB). Maximum: {MaxDrawingBackupCompressedSize / (1024 * 1024)} MB.");
        }

        using var drawingStream = new MemoryStream(compressedBytes);
        using var decompressedStream = new MemoryStream();
        using (var gzip = new GZipStream(drawingStream, CompressionMode.Decompress))
        {
            var buffer = new byte[81920];
            int read;
            long total = 0;

            // Inflates in 80 KiB chunks and checks the running total before each write, so the
            // chunk that crosses the limit is never stored and the stream is not fully inflated.
            while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > MaxDrawingBackupDecompressedSize)
                {
                    throw new InvalidOperationException(
                        $"Drawing backup decompresses to more than {MaxDrawingBackupDecompressedSize / (1024 * 1024)} MB.");
                }

                decompressedStream.Write(buffer, 0, read);
            }
        }

        return MessagePackSerializer.Deserialize<ProjectFile>(decompressedStream.ToArray());
    }

    /// <summary>
    /// An IOException carrying the path of the staging file that still holds the bytes not yet
    /// written to the target.
    /// </summary>
    public class ProjectFileWriteException : IOException
    {
        public ProjectFileWriteException(string message, string preservedLocalPath, Exception innerException)
            : base(message, innerException)
        {
            PreservedLocalPath = preservedLocalPath;
        }

        public string PreservedLocalPath { get; }
    }
}
