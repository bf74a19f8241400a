/*
 * File content attached to a template, holding name, extension, subdirectory and raw bytes, with a
 * required template navigation.
 */
using System;

namespace jalnenex.serverdb.Models;

public class TemplateFile
{
    public Guid TemplateFileId { get; set; }

    public Guid TemplateId { get; set; }

    public string? FileName { get; set; }

    public byte[]? FileBytes { get; set; }

    public string? FileExtension { get; set; }

    public string? SubDirectoryName { get; set; }

    public virtual Template Template { get; set; } = null!;
}
