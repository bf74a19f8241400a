/*
 * Chooses whether a render returns sheet data or saves a file.
 */
namespace AlriMex.ReportContract.Protocol;

public enum RenderMode
{
    ReturnSheets,
    SaveToFile
}
