/*
 * Shapes what the lump-sum renderer receives. Per-circuit items pair a row with its query and
 * formatting options, and a summary payload holds rows under one worksheet name, defaulting to
 * "Lump Sum Summary".
 */
namespace BelveTix.Reports.Circuit.Models.LumpSum;

public sealed class LumpSumRenderPayload
{
    public List<LumpSumRenderItem> Items { get; set; } = [];
}

public sealed class LumpSumRenderItem
{
    public LumpSumRow Data { get; set; } = new();

    public LumpSumQueryOptions QueryOptions { get; set; } = new();

    public LumpSumFormattingOptions Options { get; set; } = new();
}

public sealed class LumpSumSummaryRenderPayload
{
    public List<LumpSumSummaryRow> Rows { get; set; } = [];

    public LumpSumFormattingOptions Options { get; set; } = new();

    public string WorksheetName { get; set; } = "Lump Sum Summary";
}
