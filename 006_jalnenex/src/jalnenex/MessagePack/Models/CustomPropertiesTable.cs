/*
 * Holds one custom property, as a name and a string value, attached to a device id, plus an
 * attribute flag and an optional label order. MessagePack writes the six fields as an array in Key
 * order.
 */
using System;
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models;

/// <summary> Maps to table CustomPropertiesTable in belvetix </summary>
[MessagePackObject(false)]
[TableName("CustomPropertiesTable")]
public class CustomPropertiesTable
{
    [Key(0)]
    public Guid DeviceId { get; set; }

    [Key(1)]
    public Guid CustomPropertyId { get; set; }

    [Key(2)]
    public string CustomPropertyName { get; set; }
    
    [Key(3)]
    public string CustomPropertyValue { get; set; }

    [Key(4)]
    public bool IsAttribute { get; set; }

    [Key(5)]
    public int? LabelOrder { get; set; }
}
