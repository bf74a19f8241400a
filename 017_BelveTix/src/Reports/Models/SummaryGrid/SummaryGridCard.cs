/*
 * A summary-grid card holding an ordered list of rows.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.SummaryGrid;

public sealed class SummaryGridCard
{
    public List<SummaryGridRow> Rows { get; set; } = new();
}
