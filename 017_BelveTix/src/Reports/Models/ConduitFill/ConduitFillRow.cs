/*
 * One conduit line on the fill sheet: cable quantities, required area, conductor count, conduit
 * size, inner diameter, area and fill percentage, all held as preformatted strings.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.ConduitFill;

public sealed class ConduitFillRow
{
    public string ConduitLabel { get; set; } = string.Empty;
    public List<string> CableQuantities { get; set; } = new();
    public string RequiredCableArea { get; set; } = string.Empty;
    public string ConductorQuantity { get; set; } = string.Empty;
    public string ConduitSizeName { get; set; } = string.Empty;
    public string ConduitInnerDiameter { get; set; } = string.Empty;
    public string ConduitCrossSectionArea { get; set; } = string.Empty;
    public string FillPercentage { get; set; } = string.Empty;
}
