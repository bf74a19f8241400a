/*
 * Holds one worksheet: its name, its size, a first row and first column (both 1 by default), its
 * cells, column widths, an empty flag and an optional first-table range.
 */
using System.Collections.Generic;

namespace AlriMex.ReportContract.Sheets;

public sealed class ReportSheet
{
    public string Name { get; set; } = string.Empty;
    public int RowCount { get; set; }
    public int ColumnCount { get; set; }
    public int FirstRowNumber { get; set; } = 1;
    public int FirstColumnNumber { get; set; } = 1;
    public List<ReportCell> Cells { get; set; } = new();
    public List<ReportColumnWidth> ColumnWidths { get; set; } = new();
    public bool IsEmpty { get; set; }
    public ReportTableRange? FirstTable { get; set; }
}
