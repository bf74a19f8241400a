/*
 * Carries a block's id and name with an optional image as raw bytes, which may be null.
 */
using System;

namespace jalnenex.serverdb.Models;

public class PartialDefaultBlockDefinitionsView
{
    public Guid BlockId { get; set; }

    public string BlockName { get; set; } = null!;

    public byte[]? BlockImage { get; set; }
}
