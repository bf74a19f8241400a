/*
 * Sets the width of one column on a free-form sheet.
 */
namespace BelveTix.Reports.Models.GenericSheet;

public sealed class GenericColumnWidth
{
    public int    Column { get; set; }
    public double Width  { get; set; }
}
