/*
 * A summary-grid row holding its cells as an ordered list.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.SummaryGrid;

public sealed class SummaryGridRow
{
    public List<SummaryGridCell> Cells { get; set; } = new();
}
