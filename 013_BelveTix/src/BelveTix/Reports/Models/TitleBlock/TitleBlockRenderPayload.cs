/*
 * Lists title block properties by name, display name and category. Upper-casing defaults to off.
 */
namespace BelveTix.Reports.Models.TitleBlock;

public sealed class TitleBlockRenderPayload
{
    public List<TitleBlockFieldRow> Properties { get; set; } = new();
    public Boolean AllCaps { get; set; }
}

public sealed class TitleBlockFieldRow
{
    public String PropertyName { get; set; } = String.Empty;
    public String DisplayName { get; set; } = String.Empty;
    public String Category { get; set; } = String.Empty;
}
