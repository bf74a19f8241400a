/*
 * Stores one per-circuit limit as an integer-keyed array of keys 0 to 9, with CircuitId and
 * LimitId as required Guids and every quantity optional.
 */
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("CircuitLimits")]
    [MessagePackObject(keyAsPropertyName: false)]
    public class CircuitLimit
    {
        [Key(0)]
        public Guid CircuitId { get; set; }

        [Key(1)]
        public Guid? TypeId { get; set; }

        [Key(2)]
        public Guid LimitId { get; set; }

        /// <summary>
        /// The limits and the threshold are nullable decimals, so nil stays distinct from a limit
        /// of zero.
        /// </summary>
        [Key(3)]
        public decimal? QuantityLimit { get; set; }

        [Key(4)]
        public decimal? QuantityThreshhold { get; set; }

        [Key(5)]
        public Guid? LimitTemplateId { get; set; }

        [Key(6)]
        public int? AddressStartOverride { get; set; }

        [Key(7)]
        public bool? IsHidden { get; set; }

        [Key(8)]
        public bool? IsLocked { get; set; }

        [Key(9)]
        public decimal? UnitLoadLimit { get; set; }

    }
}
