/*
 * Carries one row of limit values that links a circuit template to a limit template. MessagePack
 * writes it as an array ordered by the Key numbers 0 to 6, so renumbering a key would misread data
 * written earlier.
 */
using System;
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models;

/// <summary> Maps to table CircuitLimitTemplates in belvetix </summary>
[MessagePackObject(false)]
[TableName("CircuitLimitTemplates")]
public class CircuitLimitTemplate
{
    [Key(0)]
    public Guid CircuitTemplateId { get; set; }

    [Key(1)]
    public Guid? TypeId { get; set; }

    [Key(2)]
    public Guid LimitTemplateId { get; set; }

    [Key(3)]
    public decimal? QuantityLimit { get; set; }

    [Key(4)]
    public decimal? QuantityThreshhold { get; set; }
    
    [Key(5)]
    public int? AddressStartOverride { get; set; }

    [Key(6)]
    public decimal? UnitLoadLimit { get; set; }
}
