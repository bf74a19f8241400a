/*
 * Serializable row pairing a device id with a template group id; MessagePack writes it as a
 * three-slot array.
 */
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("DeviceTypeTemplateDevices")]
    [global::MessagePack.MessagePackObject(false)]
    public class DeviceTypeTemplateDevice
    {
        public DeviceTypeTemplateDevice() { }

        /// <summary>
        /// Key numbers are array positions, so changing them breaks reading data already written.
        /// </summary>
        [global::MessagePack.Key(0)] public System.Guid DeviceTypeTemplateDeviceId { get; set; }
        [global::MessagePack.Key(1)] public System.Guid DeviceId { get; set; }
        [global::MessagePack.Key(2)] public System.Guid DeviceTypeTemplateGroupId { get; set; }
    }
}
