/*
 * Links a drawing entity, by its handle, and a segment to an allowed circuit, with each row
 * identified by SegmentCircuitId.
 */
using MessagePack;
using System;
using jalnenex.MessagePack.Attributes;
namespace jalnenex.MessagePack.Models;

[MessagePackObject]
[TableName("SegmentCircuits")]
public class SegmentCircuits
{
    [Key(0)]
    public Guid? DrawingId { get; set; }
    [Key(1)]
    public string EntityHandle { get; set; }
    /// <summary>
    /// Key 2 is unused, so array position 2 carries no member, and renumbering would shift later
    /// fields.
    /// </summary>
    [Key(3)]
    public Guid? AllowedCircuitId { get; set; }
    [Key(4)]
    public Guid SegmentCircuitId { get; set; }
    [Key(5)]
    public Guid? SegmentId { get; set; }
}
