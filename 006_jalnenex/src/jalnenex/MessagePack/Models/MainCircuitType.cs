/*
 * Serializable id-and-name record for a main circuit type, encoded by MessagePack as a two-element
 * array in Key order.
 */
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("MainCircuitTypes")]
    [global::MessagePack.MessagePackObject(false)]
    public class MainCircuitType
    {
        public MainCircuitType() { }

        [global::MessagePack.Key(0)] public System.Guid MainCircuitTypeId { get; set; }
        [global::MessagePack.Key(1)] public string MainCircuitTypeName { get; set; }
    }
}
