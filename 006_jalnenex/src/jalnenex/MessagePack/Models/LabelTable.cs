/*
 * Serializable label record keyed by its own id and placed by drawing id and entity handle,
 * encoded by MessagePack as a positional array.
 */
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("LabelTable")]
    [global::MessagePack.MessagePackObject(false)]
    public class LabelTable
    {
        public LabelTable() { }

        [global::MessagePack.Key(0)] public System.Guid LabelId { get; set; }
        [global::MessagePack.Key(1)] public System.Guid DrawingId { get; set; }
        [global::MessagePack.Key(2)] public string EntityHandle { get; set; }
        [global::MessagePack.Key(3)] public bool? IsMissing { get; set; }
        [global::MessagePack.Key(4)] public bool? IsErased { get; set; }
        /// <summary>
        /// SegmentId is nullable, so a label may carry no segment.
        /// </summary>
        [global::MessagePack.Key(5)] public System.Guid? SegmentId { get; set; }
    }
}
