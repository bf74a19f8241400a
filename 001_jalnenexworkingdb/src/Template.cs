/*
 * Groups devices and files under one template id and name. The constructor creates both lists
 * empty, so new templates take children without null checks.
 */
namespace jalnenex.workingdb
{
    using System;
    using System.Collections.Generic;
    
    public class Template
    {
        public Template()
        {
            this.TemplateDevices = new List<TemplateDevice>();
            this.TemplateFiles = new List<TemplateFile>();
        }
    
        public System.Guid TemplateId { get; set; }
        public string TemplateName { get; set; }

        public virtual IList<TemplateDevice> TemplateDevices { get; set; }
        public virtual IList<TemplateFile> TemplateFiles { get; set; }
    }
}
