/*
 * Serializable name/value property record attached to an entity by drawing id and handle, encoded
 * by MessagePack as a positional array.
 */
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("EntityPropertiesTable")]
    [global::MessagePack.MessagePackObject(false)]
    public class EntityPropertiesTable
    {
        public EntityPropertiesTable() { }

        [global::MessagePack.Key(0)] public System.Guid EntityPropertyId { get; set; }
        [global::MessagePack.Key(1)] public string EntityPropertyName { get; set; }
        /// <summary>
        /// The value is kept as a string whatever its kind; IsAttribute is a plain bool that
        /// defaults to false, and LabelOrder may be null.
        /// </summary>
        [global::MessagePack.Key(2)] public string EntityPropertyValue { get; set; }
        [global::MessagePack.Key(3)] public bool IsAttribute { get; set; }
        [global::MessagePack.Key(4)] public System.Guid DrawingId { get; set; }
        [global::MessagePack.Key(5)] public string EntityHandle { get; set; }
        [global::MessagePack.Key(6)] public int? LabelOrder { get; set; }
    }
}
