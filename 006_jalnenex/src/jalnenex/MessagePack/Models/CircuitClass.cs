/*
 * Holds one circuit class as an array of keys 0 to 3; ClassGuid always has a value, defaulting to
 * Guid.Empty, while ClassId may be null.
 */
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("CircuitClasses")]
    [MessagePackObject(keyAsPropertyName: false)]
    public class CircuitClass
    {
        [Key(0)]
        public int? ClassId { get; set; }

        [Key(1)]
        public string ClassName { get; set; }

        [Key(2)]
        public string ClassDescription { get; set; }

        [Key(3)]
        public Guid ClassGuid { get; set; }
    }
}
