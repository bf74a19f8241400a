/*
 * Stores a block definition and its images as raw byte arrays, plus an optional bounding box and a
 * compression flag. MessagePack writes the ten fields as an array indexed by Key.
 */
using System;
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models;

/// <summary> Maps to table DefaultBlockDefinitions in belvetix </summary>
[MessagePackObject(false)]
[TableName("DefaultBlockDefinitions")]
public class DefaultBlockDefinition
{
    [Key(0)]
    public Guid BlockId { get; set; }

    [Key(1)]
    public byte[] BlockDefinition { get; set; }

    [Key(2)]
    public string BlockName { get; set; }

    [Key(3)]
    public byte[] BlockImage { get; set; }

    /// <summary>
    /// The four extents start at 0 rather than null on a new instance, so an unset box reads as a
    /// zero-size box at the origin.
    /// </summary>
    [Key(4)]
    public decimal? MinX { get; set; } = 0m;

    [Key(5)]
    public decimal? MinY { get; set; } = 0m;

    [Key(6)]
    public decimal? MaxX { get; set; } = 0m;

    [Key(7)]
    public decimal? MaxY { get; set; } = 0m;

    [Key(8)]
    public byte[] BlockImage_L { get; set; }

    [Key(9)]
    public bool? IsCompressed { get; set; } = false;
}
