/*
 * One device-grid row, holding its cells in column index order.
 */
using System.Collections.Generic;
using BelveTix.Reports.Models.SummaryGrid;

namespace BelveTix.Reports.Models.CircuitSheet;

public sealed class CircuitSheetRow
{
    public List<SummaryGridCell> Cells { get; set; } = new();
}
