/*
 * One table column: its name and a type name defaulting to String.
 */
namespace BelveTix.Reports.Models.GenericSheet;

public sealed class GenericTableColumn
{
    public string Name     { get; set; } = string.Empty;
    public string TypeName { get; set; } = nameof(System.String);
}
