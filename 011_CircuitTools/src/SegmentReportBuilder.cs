/// <summary>
/// No members; building it does nothing yet.
/// </summary>
internal sealed class SegmentReportBuilder
{
}
