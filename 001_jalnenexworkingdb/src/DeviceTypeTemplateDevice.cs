using System;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Link row pairing one device with one template group; both keys are required Guids.
    /// </summary>
    public class DeviceTypeTemplateDevice
    {
        public System.Guid DeviceTypeTemplateDeviceId { get; set; }
        public System.Guid DeviceId { get; set; }
        public System.Guid DeviceTypeTemplateGroupId { get; set; }

        public virtual DeviceTypeTemplateGroup DeviceTypeTemplateGroup { get; set; }
        public virtual DeviceTable DeviceTable { get; set; }

        /// <summary>
        /// The templates the device is linked to: those of its template group (the other data
        /// model's name, read by atreplace_devices).
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IEnumerable<DeviceTypeTemplate> DeviceTypeTemplate =>
            DeviceTypeTemplateGroup?.DeviceTypeTemplates ?? (IEnumerable<DeviceTypeTemplate>)System.Array.Empty<DeviceTypeTemplate>();
    }
}
