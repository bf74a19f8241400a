/*
 * A rectangular merge on a free-form sheet, given by first and last row and column.
 */
namespace BelveTix.Reports.Models.GenericSheet;

public sealed class GenericMerge
{
    public int FirstRow    { get; set; }
    public int FirstColumn { get; set; }
    public int LastRow     { get; set; }
    public int LastColumn  { get; set; }
}
