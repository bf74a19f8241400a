/*
 * Names a template group and carries its selection settings and parts list, gathering both the
 * templates that belong to it and its device links held as DeviceTypeTemplateDevice rows.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.serverdb.Models;

public class DeviceTypeTemplateGroup
{
    public string TemplateName { get; set; } = null!;

    public Guid DeviceTypeTemplateGroupId { get; set; }

    public bool SingleSelectionOnly { get; set; }

    public string? SelectionGroup { get; set; }

    public string? PartsList { get; set; }
    /// <summary>
    /// Both collections start as empty lists, so a new group can be added to without a null check.
    /// </summary>
    public virtual ICollection<DeviceTypeTemplateDevice> DeviceTypeTemplateDevices { get; set; } = new List<DeviceTypeTemplateDevice>();

    public virtual ICollection<DeviceTypeTemplate> DeviceTypeTemplates { get; set; } = new List<DeviceTypeTemplate>();
}
