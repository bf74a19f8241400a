/*
 * Entity for a stored file: its bytes, extension, file name and subdirectory, tied to one required
 * project and optionally to one floor.
 */
using System;

namespace jalnenex.serverdb.Models;

public partial class FileData
{
    public Guid FileDataId { get; set; }

    public Guid ProjectId { get; set; }

    public Guid? FloorId { get; set; }

    public byte[]? FileBytes { get; set; }

    public string? FileExtension { get; set; }

    public string? SubDirectoryName { get; set; }

    public string? FileName { get; set; }

    public virtual Floor? Floor { get; set; }

    public virtual ProjectInfo Project { get; set; } = null!;
}
