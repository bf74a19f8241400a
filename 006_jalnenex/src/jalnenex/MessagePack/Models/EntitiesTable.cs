/*
 * Serializable per-entity record tying a drawing and an entity handle to a device, with a
 * placement point, a bounding box, and many nullable label and display options. MessagePack writes
 * the 31 properties as an array whose positions are the Key numbers, so the numbering must stay
 * fixed for stored data to read back.
 */
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("EntitiesTable")]
    [global::MessagePack.MessagePackObject(false)]
    public class EntitiesTable
    {
        public EntitiesTable() { }

        /// <summary>
        /// The same DrawingId and EntityHandle pair of fields also appears in EntityPropertiesTable
        /// and LabelTable.
        /// </summary>
        [global::MessagePack.Key(0)] public System.Guid DrawingId { get; set; }
        [global::MessagePack.Key(1)] public string EntityHandle { get; set; }
        [global::MessagePack.Key(2)] public System.Guid DeviceId { get; set; }
        [global::MessagePack.Key(3)] public decimal LocX { get; set; }
        [global::MessagePack.Key(4)] public decimal LocY { get; set; }
        /// <summary>
        /// MinX/MinY and MaxX/MaxY hold two corners; nothing in this type checks that Min is at
        /// most Max.
        /// </summary>
        [global::MessagePack.Key(5)] public decimal MinX { get; set; }
        [global::MessagePack.Key(6)] public decimal MinY { get; set; }
        [global::MessagePack.Key(7)] public decimal MaxX { get; set; }
        [global::MessagePack.Key(8)] public decimal MaxY { get; set; }
        [global::MessagePack.Key(9)] public bool? IsMissing { get; set; }
        [global::MessagePack.Key(10)] public bool? IsErased { get; set; }
        [global::MessagePack.Key(11)] public string Group { get; set; }
        /// <summary>
        /// Unlike Drawing.Elevation, this elevation is nullable, and its default is null rather
        /// than zero.
        /// </summary>
        [global::MessagePack.Key(12)] public decimal? Elevation { get; set; }
        [global::MessagePack.Key(13)] public string Label { get; set; }
        /// <summary>
        /// Of the nullable flags, only IsSelected, ApplySubAddressing, SuppressEOL and ShowBranchNo
        /// have initializers; the rest start as null on new instances.
        /// </summary>
        [global::MessagePack.Key(14)] public bool? IsSelected { get; set; } = false;
        [global::MessagePack.Key(15)] public bool? IsExisting { get; set; }
        [global::MessagePack.Key(16)] public bool? ExcludeFromBOM { get; set; }
        [global::MessagePack.Key(17)] public decimal? RiserColumn { get; set; }
        [global::MessagePack.Key(18)] public bool? SuppressPanelLabel { get; set; }
        [global::MessagePack.Key(19)] public bool? SuppressNodeLabel { get; set; }
        [global::MessagePack.Key(20)] public bool? SuppressCircuitLabel { get; set; }
        [global::MessagePack.Key(21)] public bool? SuppressAddressLabel { get; set; }
        [global::MessagePack.Key(22)] public bool? SuppressWattsLabel { get; set; }
        [global::MessagePack.Key(23)] public bool? SuppressCandelaLabel { get; set; }
        [global::MessagePack.Key(24)] public bool? ShowDecibelsLabel { get; set; }
        [global::MessagePack.Key(25)] public decimal? BlockRotation { get; set; }
        [global::MessagePack.Key(26)] public decimal? BlockScale { get; set; }
        [global::MessagePack.Key(27)] public bool? ApplySubAddressing { get; set; } = false;
        [global::MessagePack.Key(28)] public bool? SuppressEOL { get; set; } = false;
        /// <summary>
        /// ShowBranchNo is the only flag in this type that starts as true.
        /// </summary>
        [global::MessagePack.Key(29)] public bool? ShowBranchNo { get; set; } = true;
        [global::MessagePack.Key(30)] public string VerticalConstraintGroup { get; set; }
    }
}
