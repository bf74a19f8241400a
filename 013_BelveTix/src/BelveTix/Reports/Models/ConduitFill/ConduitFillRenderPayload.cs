/*
 * Describes a conduit fill table: the cable types used as columns and one row per conduit holding
 * quantities, required area, conductor count, conduit size, inner diameter, cross-section area and
 * fill percentage. Row values are stored as strings already formatted, apart from the cable's
 * nominal outside diameter, which is a nullable decimal.
 */
namespace BelveTix.Reports.Models.ConduitFill;

public sealed class ConduitFillRenderPayload
{
    public String? ProjectHeader { get; set; }
    public List<ConduitFillCableColumn> Cables { get; set; } = new();
    public List<ConduitFillRow> Rows { get; set; } = new();
}

public sealed class ConduitFillCableColumn
{
    public String Label { get; set; } = String.Empty;
    public String Model { get; set; } = String.Empty;
    public String CrossSectionArea { get; set; } = String.Empty;
    public Decimal? NominalOutsideDiameter { get; set; }
}

public sealed class ConduitFillRow
{
    public String ConduitLabel { get; set; } = String.Empty;
    public List<String> CableQuantities { get; set; } = new();
    public String RequiredCableArea { get; set; } = String.Empty;
    public String ConductorQuantity { get; set; } = String.Empty;
    public String ConduitSizeName { get; set; } = String.Empty;
    public String ConduitInnerDiameter { get; set; } = String.Empty;
    public String ConduitCrossSectionArea { get; set; } = String.Empty;
    public String FillPercentage { get; set; } = String.Empty;
}
