/*
 * Groups lump sum summary rows with their formatting options and a worksheet name that defaults to
 * "Lump Sum Summary".
 */
using System.Collections.Generic;
using BelveTix.Reports.Circuit.Models.LumpSum;

namespace BelveTix.Reports.Circuit.Models.LumpSum;

public sealed class LumpSumSummaryRenderPayload
{
    public List<LumpSumSummaryRow> Rows { get; set; } = new();
    public LumpSumFormattingOptions Options { get; set; } = new();
    public string WorksheetName { get; set; } = "Lump Sum Summary";
}
