/*
 * Bundles the cable columns and conduit rows for one conduit-fill sheet, with an optional project
 * header.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.ConduitFill;

public sealed class ConduitFillRenderPayload
{
    public string? ProjectHeader { get; set; }
    public List<ConduitFillCableColumn> Cables { get; set; } = new();
    public List<ConduitFillRow> Rows { get; set; } = new();
}
