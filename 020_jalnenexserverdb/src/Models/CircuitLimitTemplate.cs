/*
 * Stores one limit row for a circuit template: an optional limit type plus optional quantity,
 * threshold, unit-load and address-start values. The row always carries a CircuitTemplate key and
 * a required navigation, while Type may be absent.
 */
namespace jalnenex.serverdb.Models;

public class CircuitLimitTemplate
{
    private Guid _circuitTemplateId;
    private Guid? _typeId;
    private Guid _limitTemplateId;
    private decimal? _quantityLimit;
    private decimal? _quantityThreshhold;
    private int? _addressStartOverride;
    private decimal? _unitLoadLimit;

    public Guid CircuitTemplateId { get => _circuitTemplateId; set => _circuitTemplateId = value; }
    public Guid? TypeId { get => _typeId; set => _typeId = value; }
    public Guid LimitTemplateId { get => _limitTemplateId; set => _limitTemplateId = value; }
    /// <summary>
    /// Every limit here is nullable, and null means no value was set, which is not the same as
    /// zero.
    /// </summary>
    public decimal? QuantityLimit { get => _quantityLimit; set => _quantityLimit = value; }
    public decimal? QuantityThreshhold { get => _quantityThreshhold; set => _quantityThreshhold = value; }
    public int? AddressStartOverride { get => _addressStartOverride; set => _addressStartOverride = value; }
    public decimal? UnitLoadLimit { get => _unitLoadLimit; set => _unitLoadLimit = value; }

    public virtual CircuitTemplate CircuitTemplate { get; set; } = null!;
    public virtual LimitType? Type { get; set; }
}
