/*
 * Describes one conduit size with an optional inner diameter. MessagePack serializes it as a
 * five-element array, so the Key numbers fix each field's position.
 */
using System;
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models;

/// <summary> Maps to table ConduitTable in belvetix </summary>
[MessagePackObject(false)]
[TableName("ConduitTable")]
public class ConduitTable
{
    [Key(0)]
    public Guid ConduitId { get; set; }

    [Key(1)]
    public string Size { get; set; }

    [Key(2)]
    public decimal? InnerDiameterIn { get; set; }

    [Key(3)]
    public string Name { get; set; }

    [Key(4)]
    public string Description { get; set; }
}
