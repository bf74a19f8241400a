/*
 * Serializable manufacturer record with a nullable integer id, a name and a Guid, written by
 * MessagePack as a three-element array in Key order.
 */
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("Manufacturers")]
    [global::MessagePack.MessagePackObject(false)]
    public class Manufacturer
    {
        public Manufacturer() { }

        [global::MessagePack.Key(0)] public int? ManufacturerId { get; set; }
        [global::MessagePack.Key(1)] public string ManufacturerName { get; set; }
        [global::MessagePack.Key(2)] public System.Guid ManufacturerGuid { get; set; }

    }
}
