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
    }
}
