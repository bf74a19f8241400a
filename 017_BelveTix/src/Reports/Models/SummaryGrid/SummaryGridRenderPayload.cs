/*
 * Carries one summary grid sheet: title, worksheet name, optional project header and column
 * captions, then sources holding cards, cards holding rows, and rows holding cells, followed by
 * calculation methods and an optional overage note.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.SummaryGrid;

public sealed class SummaryGridRenderPayload
{
    public string Title { get; set; } = string.Empty;
    public string WorksheetName { get; set; } = string.Empty;
    public string? ProjectHeader { get; set; }
    public List<string> Columns { get; set; } = new();
    public List<SummaryGridSource> Sources { get; set; } = new();
    public string CalculationMethodsHeading { get; set; } = string.Empty;
    public List<string> CalculationMethods { get; set; } = new();
    public string? OverageNote { get; set; }
    public bool AllCaps { get; set; } = true;
}
