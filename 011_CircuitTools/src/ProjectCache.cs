/// <summary>
/// Declared with no members.
/// </summary>
internal static class PointCurve
{
}

internal sealed class ReportPlaceholder
{
}

/// <summary>
/// Empty type with no members.
/// </summary>
internal sealed partial class PointToPointReportBuilder
{
}
