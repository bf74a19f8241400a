/*
 * Describes one cable record as a MessagePack object serialized by integer key, so the payload is
 * an array ordered by keys 0 to 13 rather than a map of property names.
 */
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("Cables")]
    [MessagePackObject(keyAsPropertyName: false)]
    public class Cable
    {
        /// <summary>
        /// Key numbers are the positions in the array, so renumbering or reusing one breaks reading
        /// of data written earlier; a new member should take the next unused key.
        /// </summary>
        [Key(0)]
        public Guid CableId { get; set; }

        [Key(1)]
        public string Manufacturer { get; set; }

        [Key(2)]
        public string PartNumber { get; set; }

        [Key(3)]
        public decimal CapacitancePfFt { get; set; }

        [Key(4)]
        public decimal ResistanceMft { get; set; }

        [Key(5)]
        public int AWG { get; set; }

        [Key(6)]
        public decimal? NominalOD { get; set; }

        [Key(7)]
        public int? ManufacturerId { get; set; }

        [Key(8)]
        public int? ProductLineId { get; set; }

        [Key(9)]
        public string Model { get; set; }

        [Key(10)]
        public string Description { get; set; }

        [Key(11)]
        public int? Conductors { get; set; }

        [Key(12)]
        public string Label { get; set; }

        [Key(13)]
        public Guid? ManufacturerGuid { get; set; }

    }
}
