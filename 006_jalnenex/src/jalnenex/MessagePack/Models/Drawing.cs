/*
 * Serializable drawing record with its path, elevation, status flags and units, encoded by
 * MessagePack as an array whose positions are the Key numbers.
 */
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("Drawings")]
    [global::MessagePack.MessagePackObject(false)]
    public class Drawing
    {
        public Drawing() { }

        [global::MessagePack.Key(0)] public System.Guid DrawingId { get; set; }
        [global::MessagePack.Key(1)] public string Path { get; set; }
        [global::MessagePack.Key(2)] public decimal Elevation { get; set; }
        /// <summary>
        /// Nullable flags have a third state, null, that is distinct from false; IsRemoved and
        /// DrawingUnits work the same way.
        /// </summary>
        [global::MessagePack.Key(3)] public bool? IsMissing { get; set; }
        [global::MessagePack.Key(4)] public bool? IsRemoved { get; set; }
        [global::MessagePack.Key(5)] public int? DrawingUnits { get; set; }
        [global::MessagePack.Key(6)] public string DrawingUnitsName { get; set; }
    }
}
