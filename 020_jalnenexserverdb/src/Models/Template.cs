/*
 * Named template grouping devices and files, with an IsSelected flag that exists only in memory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace jalnenex.serverdb.Models;

public class Template
{
    public Guid TemplateId { get; set; }

    public string TemplateName { get; set; } = null!;

    /// <summary>
    /// NotMapped keeps this out of the database, so every loaded or new instance starts as false.
    /// </summary>
    [NotMapped]
    public bool IsSelected { get; set; } = false;

    public virtual ICollection<TemplateDevice> TemplateDevices { get; set; } = new List<TemplateDevice>();

    public virtual ICollection<TemplateFile> TemplateFiles { get; set; } = new List<TemplateFile>();
}
