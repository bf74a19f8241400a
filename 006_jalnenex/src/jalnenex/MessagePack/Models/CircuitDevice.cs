/*
 * Places one device on a circuit and is serialized as an array of keys 0 to 18. CircuitId and
 * LimitId share their names and types with Circuit.CircuitId and CircuitLimit.LimitId, and
 * BranchCircuitDeviceId has the same type as CircuitDeviceId.
 */
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName ("CircuitDevices")]
    [MessagePackObject(keyAsPropertyName: false)]
    public class CircuitDevice
    {
        [Key(0)]
        public Guid DrawingId { get; set; }

        [Key(1)]
        public string EntityHandle { get; set; }

        [Key(2)]
        public Guid CircuitDeviceId { get; set; }

        [Key(3)]
        public Guid? DeviceTypeId { get; set; }

        /// <summary>
        /// Sequence and MasterSequence are plain ints, so an unset device writes 0 for both rather
        /// than nil.
        /// </summary>
        [Key(4)]
        public int Sequence { get; set; }

        [Key(5)]
        public bool IsOrigin { get; set; }

        [Key(6)]
        public bool IsEol { get; set; }

        [Key(7)]
        public Guid CircuitId { get; set; }

        [Key(8)]
        public Guid? LimitId { get; set; }

        [Key(9)]
        public Guid? TypeId { get; set; }

        [Key(10)]
        public Guid DeviceId { get; set; }

        [Key(11)]
        public int MasterSequence { get; set; }

        [Key(12)]
        public bool? OverrideLength { get; set; } = false;

        /// <summary>
        /// A device constructed in code starts with OverrideLength false and PrevLength 0, not
        /// null.
        /// </summary>
        [Key(13)]
        public decimal? PrevLength { get; set; } = 0;

        [Key(14)]
        public bool? OverideAddress { get; set; }

        [Key(15)]
        public string Address { get; set; }

        [Key(16)]
        public int? BranchNo { get; set; }

        [Key(17)]
        public Guid? BranchCircuitDeviceId { get; set; }

        [Key(18)]
        public bool? BranchNoLocked { get; set; }
    }

}
