/*
 * Carries the path of a workbook to read; it defaults to an empty string rather than null.
 */
namespace AlriMex.ReportContract.Protocol;

public sealed class ReadWorkbookPayload
{
    public string InputPath { get; set; } = string.Empty;
}
