/*
 * Describes a titled summary sheet made of nested lists: sources hold cards, cards hold rows, and
 * rows hold cells, each cell being text plus a style. A heading with a list of calculation method
 * lines and an optional overage note follow the grid. Text defaults to upper case.
 */
namespace BelveTix.Reports.Models.SummaryGrid;

public sealed class SummaryGridRenderPayload
{
    public String Title { get; set; } = String.Empty;
    public String WorksheetName { get; set; } = String.Empty;
    public String? ProjectHeader { get; set; }
    public List<String> Columns { get; set; } = new();
    public List<SummaryGridSource> Sources { get; set; } = new();
    public String CalculationMethodsHeading { get; set; } = String.Empty;
    public List<String> CalculationMethods { get; set; } = new();
    public Boolean AllCaps { get; set; } = true;
    public String? OverageNote { get; set; }
}

public sealed class SummaryGridSource
{
    public List<SummaryGridCard> Cards { get; set; } = new();
}

public sealed class SummaryGridCard
{
    public List<SummaryGridRow> Rows { get; set; } = new();
}

public sealed class SummaryGridRow
{
    public List<SummaryGridCell> Cells { get; set; } = new();
}

public sealed class SummaryGridCell
{
    public SummaryCellStyle Style { get; set; }
    public String Text { get; set; } = String.Empty;
}
