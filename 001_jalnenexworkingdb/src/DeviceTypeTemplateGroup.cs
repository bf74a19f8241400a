/*
 * Groups device type templates under one template name, with the group's selection settings, parts
 * list, templates and linked devices. A new group starts as single-selection with both lists
 * empty, so items can be added without null checks.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb
{
    public class DeviceTypeTemplateGroup
    {
        public DeviceTypeTemplateGroup()
        {
            SingleSelectionOnly = true;
            DeviceTypeTemplateDevices = new List<DeviceTypeTemplateDevice>();
            DeviceTypeTemplates = new List<DeviceTypeTemplate>();
        }

        public System.Guid DeviceTypeTemplateGroupId { get; set; }
        public string TemplateName { get; set; }
        public bool SingleSelectionOnly { get; set; }
        public string SelectionGroup { get; set; }
        public string PartsList { get; set; }

        public virtual IList<DeviceTypeTemplateDevice> DeviceTypeTemplateDevices { get; set; }
        public virtual IList<DeviceTypeTemplate> DeviceTypeTemplates { get; set; }
    }
}
