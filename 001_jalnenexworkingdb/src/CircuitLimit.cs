/*
 * Describes one limit on a circuit, with quantity, threshold and unit-load caps per limit type.
 * The optional LimitTemplateId can point to a CircuitLimitTemplate. The two Dyn properties read
 * names through navigation properties and are not stored.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace jalnenex.workingdb
{
    public class CircuitLimit
    {
        public CircuitLimit()
        {
        }

        [NotMapped]
        public string DynCircuitName
        {
            get
            {
                // Null-conditional access: yields null when Circuit is not loaded or not set,
                // instead of throwing.
                return this.Circuit?.CircuitName;
            }
        }

        [NotMapped]
        public string DynLimitTypeName
        {
            get
            {
                // Yields null when LimitType is unset, the same way DynCircuitName does.
                return this.LimitType?.TypeName;
            }
        }

        public Guid LimitId { get; set; }

        public Guid CircuitId { get; set; }

        public Guid? TypeId { get; set; }

        public Decimal? QuantityLimit { get; set; }

        public Decimal? QuantityThreshhold { get; set; }

        public Decimal? UnitLoadLimit { get; set; }

        public Guid? LimitTemplateId { get; set; }

        public int? AddressStartOverride { get; set; }

        public bool? IsHidden { get; set; }

        public bool? IsLocked { get; set; }

        public Guid DeviceTypeId { get; set; }

        public Guid? DeviceId { get; set; }

        public Guid? PassThroughDeviceId { get; set; }

        public bool? IsIsolatedOut { get; set; }

        public virtual LimitType LimitType { get; set; }

        public virtual Circuit Circuit { get; set; }
    }
}
