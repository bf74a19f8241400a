/*
 * Bundles one lump sum row with the query and formatting options that accompany it; a payload
 * holds a list of these.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.LumpSum;

public sealed class LumpSumRenderItem
{
    public LumpSumRow Data { get; set; } = new();
    public LumpSumQueryOptions QueryOptions { get; set; } = new();
    public LumpSumFormattingOptions Options { get; set; } = new();
}

public sealed class LumpSumRenderPayload
{
    public List<LumpSumRenderItem> Items { get; set; } = new();
}
