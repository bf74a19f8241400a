/*
 * Joins one device to one template. Both ids are non-nullable Guids, so every row names exactly
 * one of each.
 */
namespace jalnenex.workingdb
{
    using System;
    
    public class TemplateDevice
    {
        public TemplateDevice()
        {
        }
    
        public System.Guid TemplateDeviceId { get; set; }
        public System.Guid DeviceId { get; set; }
        public System.Guid TemplateId { get; set; }

        public virtual DeviceTable DeviceTable { get; set; }
        public virtual Template Template { get; set; }
    }
}
