/*
 * Template-level limit values for a CircuitTemplate. Its quantity, threshold, unit-load and
 * address-start fields mirror those on CircuitLimit and are keyed by CircuitTemplateId rather than
 * by circuit.
 */
using System;

namespace jalnenex.workingdb
{
    public class CircuitLimitTemplate
    {
        public CircuitLimitTemplate()
        {
        }

        public Guid LimitTemplateId { get; set; }

        public Guid CircuitTemplateId { get; set; }

        public Guid? TypeId { get; set; }

        public Decimal? QuantityLimit { get; set; }

        public Decimal? QuantityThreshhold { get; set; }

        public Decimal? UnitLoadLimit { get; set; }

        public int? AddressStartOverride { get; set; }

        public virtual CircuitTemplate CircuitTemplate { get; set; }

        public virtual LimitType LimitType { get; set; }
    }
}
