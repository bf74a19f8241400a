/*
 * Maps one title-block property name to its displayed name and category.
 */
namespace BelveTix.Reports.Models.TitleBlock;

public sealed class TitleBlockFieldRow
{
    public string PropertyName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
}
