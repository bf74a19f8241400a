/*
 * Vertical cell alignment, with Other for anything beyond top, center or bottom.
 */
namespace AlriMex.ReportContract.Sheets;

public enum CellVerticalAlignment
{
    Top,
    Center,
    Bottom,
    Other
}
