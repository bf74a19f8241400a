/// <summary>
/// It has no state, and equality falls back to reference identity.
/// </summary>
internal sealed class ReportExport
{
}
