/*
 * Names a circuit template group and holds its selection group and parts list as plain strings.
 * The CircuitTemplateGroupId field name is also carried by CircuitTemplate and
 * CircuitTemplateDevice. Serialized as a four-element MessagePack array in Key order.
 */
using System;
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models;

/// <summary> Maps to table CircuitTemplateGroups in belvetix </summary>
[MessagePackObject(false)]
[TableName("CircuitTemplateGroups")]
public class CircuitTemplateGroup
{
    [Key(0)]
    public Guid CircuitTemplateGroupId { get; set; }

    [Key(1)]
    public string TemplateName { get; set; }

    [Key(2)]
    public string SelectionGroup { get; set; }

    [Key(3)]
    public string PartsList { get; set; }
}
