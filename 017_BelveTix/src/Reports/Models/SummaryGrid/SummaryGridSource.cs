/*
 * Groups the cards taken from one source of the summary grid.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.SummaryGrid;

public sealed class SummaryGridSource
{
    public List<SummaryGridCard> Cards { get; set; } = new();
}
