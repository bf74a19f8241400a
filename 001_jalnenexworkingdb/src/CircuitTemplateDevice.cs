/*
 * Link entity that joins one device to a CircuitTemplateGroup. Its two Guid keys match the
 * DeviceTable and CircuitTemplateGroup navigation properties.
 */
using System;

namespace jalnenex.workingdb
{
    public class CircuitTemplateDevice
    {
        public CircuitTemplateDevice()
        {
        }

        public Guid CircuitTemplateDeviceId { get; set; }

        public Guid DeviceId { get; set; }

        public Guid CircuitTemplateGroupId { get; set; }

        public virtual CircuitTemplateGroup CircuitTemplateGroup { get; set; }

        public virtual DeviceTable DeviceTable { get; set; }
    }
}
