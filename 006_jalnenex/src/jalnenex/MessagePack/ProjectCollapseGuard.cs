using System.Collections.Concurrent;
using System.IO;

namespace jalnenex.MessagePack;
/// <summary>
/// Keeps a save from overwriting a project file with a project that has lost most of what the file held. The shape of each file is
/// remembered together with the file's last-write stamp and size when it is loaded or saved. A write that would collapse that shape is
/// put to the user, and without the user's word it goes to a dated side file beside the original.
/// </summary>
public static class ProjectCollapseGuard
{
    /// <summary>
    /// Entries are never removed, so a path keeps its last remembered shape for the life of the
    /// process. The key is the full path with the project extension, so a path given with another
    /// extension shares the same entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Baseline> _lastLoaded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// How a collapsing overwrite is put to the user. <see langword="null"/> is an unattended caller: nothing passes, and the write goes to
    /// the side file.
    /// </summary>
    public static Func<string, ProjectShape, ProjectShape, bool>? ConfirmOverwrite { get; set; }

    /// <summary>
    /// Reads the shape of the file as it is on disk. Used when the file has changed since its shape was remembered; an
    /// <see cref="IOException"/> from it leaves the collapse unconfirmed.
    /// </summary>
    public static Func<string, ProjectShape?>? ReadShapeFromDisk { get; set; }

    /// <summary>
    /// The side file <see cref="ChooseTarget"/> steered the last write to, or <see langword="null"/> when it wrote to the requested path.
    /// </summary>
    public static string? LastSideFile { get; private set; }

    /// <summary>
    /// Records the shape this process just read or wrote for the file, with the file's current stamp and size. Keyed by the full path,
    /// case-insensitively.
    /// </summary>
    public static void Remember(string filePath, ProjectShape shape)
        => _lastLoaded[FileKey(filePath)] = new Baseline(shape, StampOnDisk(filePath), SizeOnDisk(filePath));

    /// <summary>
    /// The most recently remembered shape for this path, if any.
    /// </summary>
    public static bool TryGetBaseline(string filePath, out ProjectShape shape)
    {
        bool known = _lastLoaded.TryGetValue(FileKey(filePath), out var baseline);
        // When the path is unknown the baseline is the default struct, so the shape comes out all
        // zeros.
        shape = baseline.Shape;
        return known;
    }

    /// <summary>
    /// Forgets the side file <see cref="ChooseTarget"/> last named.
    /// </summary>
    public static void SideFileWriteFailed() => LastSideFile = null;

    /// <summary>
    /// The shape the file held before this write. When the file on disk no longer carries the remembered stamp and size, its shape is read
    /// back from disk instead.
    /// </summary>
    private static bool TryGetBefore(string filePath, out ProjectShape before, out bool collapseUnconfirmed)
    {
        collapseUnconfirmed = false;
        bool known = _lastLoaded.TryGetValue(FileKey(filePath), out var baseline);
        DateTime? disk = StampOnDisk(filePath);
        // A file missing from disk never counts as changed. A file present with no remembered
        // entry always counts as changed, so its shape is read back from disk when a reader is
        // set.
        bool changed = disk is not null
            && !(known && baseline.Stamp == disk && baseline.Size == SizeOnDisk(filePath));

        if (changed && ReadShapeFromDisk is not null)
        {
            try
            {
                // A null from the reader falls through to the remembered shape, as if the file had
                // not changed.
                if (ReadShapeFromDisk(filePath) is ProjectShape read)
                {
                    before = read;
                    return true;
                }
            }
            catch (IOException) { collapseUnconfirmed = true; }
        }

        // Reached when the file is unchanged, no reader is set, the reader returned null, or it
        // threw. After an IOException the caller ignores this shape and sends the write to a side
        // file.
        before = baseline.Shape;
        return known;
    }

    private static DateTime? StampOnDisk(string filePath)
    {
        string path = Path.ChangeExtension(filePath, MsgPackFileHandler.FileExtension);
        if (!File.Exists(path))
            return null;
        return File.GetLastWriteTimeUtc(path);
    }

    private static long SizeOnDisk(string filePath)
    {
        string path = Path.ChangeExtension(filePath, MsgPackFileHandler.FileExtension);
        // A size of -1 marks a missing file, so it can never match the length of a file that
        // exists.
        if (!File.Exists(path))
            return -1L;
        return new FileInfo(path).Length;
    }

    /// <summary>
    /// True when the entities drop to a tenth or less, or all circuits or all circuit devices vanish, from a project that held enough of them.
    /// </summary>
    public static bool IsCollapse(ProjectShape before, ProjectShape after)
        => (before.Entities >= 10 && after.Entities * 10 <= before.Entities)
        || (before.Circuits >= 5 && after.Circuits == 0)
        || (before.CircuitDevices >= 10 && after.CircuitDevices == 0);

    /// <summary>
    /// The path a save should write to: the requested path, or a dated side file beside it when the write would collapse the project and
    /// the user does not confirm it.
    /// </summary>
    public static string ChooseTarget(string filePath, ProjectShape after, DateTime now)
    {
        LastSideFile = null;
        bool known = TryGetBefore(filePath, out ProjectShape before, out bool collapseUnconfirmed);

        // With no known shape the write always goes through. A failed disk read skips both the
        // collapse test and the user prompt.
        if (!collapseUnconfirmed && (!known || !IsCollapse(before, after)))
            return filePath;

        // When no confirmation handler is set, the answer counts as no.
        if (!collapseUnconfirmed && (ConfirmOverwrite?.Invoke(filePath, before, after) ?? false))
            return filePath;

        string directory = Path.GetDirectoryName(filePath) ?? string.Empty;
        // For example, "plant.clo" saved at 14:05:09 on 3 March 2024 becomes
        // "plant-recovered-20240303-140509". Seconds are the finest unit, so two writes within the
        // same second would collide without the suffix loop.
        string stem = $"{Path.GetFileNameWithoutExtension(filePath)}-recovered-{now:yyyyMMdd-HHmmss}";
        string target = Path.Combine(directory, stem + MsgPackFileHandler.FileExtension);
        int suffix = 2;
        // Existing names get -2, -3 and so on until a free name is found. The check and the later
        // write are separate steps, not one atomic action.
        while (File.Exists(target))
        {
            target = Path.Combine(directory, $"{stem}-{suffix}{MsgPackFileHandler.FileExtension}");
            suffix++;
        }

        LastSideFile = target;
        return target;
    }

    private static string FileKey(string filePath)
        => Path.GetFullPath(Path.ChangeExtension(filePath, MsgPackFileHandler.FileExtension));

    private readonly record struct Baseline(ProjectShape Shape, DateTime? Stamp, long Size);
}
