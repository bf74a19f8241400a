/*
 * Serializable record tying an integer address to a circuit, with optional device and type ids,
 * encoded by MessagePack as a positional array.
 */
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("LockedAddresses")]
    [global::MessagePack.MessagePackObject(false)]
    public class LockedAddress
    {
        public LockedAddress() { }

        /// <summary>
        /// Id is a nullable int, while Guid at key 5 is a separate, non-nullable identifier.
        /// </summary>
        [global::MessagePack.Key(0)] public int? Id { get; set; }
        [global::MessagePack.Key(1)] public System.Guid CircuitId { get; set; }
        [global::MessagePack.Key(2)] public System.Guid? CircuitDeviceId { get; set; }
        [global::MessagePack.Key(3)] public int Address { get; set; }
        [global::MessagePack.Key(4)] public System.Guid? TypeId { get; set; }
        [global::MessagePack.Key(5)] public System.Guid Guid { get; set; }

    }
}
