/*
 * Named group that gathers circuit templates and the devices linked to them. It is the parent side
 * of CircuitTemplate and CircuitTemplateDevice. The constructor creates both collections empty, so
 * a new group can be filled without null checks.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb
{
    public class CircuitTemplateGroup
    {
        public CircuitTemplateGroup()
        {
            this.CircuitTemplateDevices = new List<CircuitTemplateDevice>();
            this.CircuitTemplates = new List<CircuitTemplate>();
        }

        public Guid CircuitTemplateGroupId { get; set; }

        public string TemplateName { get; set; }

        public string SelectionGroup { get; set; }

        public string PartsList { get; set; }

        public virtual IList<CircuitTemplateDevice> CircuitTemplateDevices { get; set; }

        public virtual IList<CircuitTemplate> CircuitTemplates { get; set; }
    }
}
