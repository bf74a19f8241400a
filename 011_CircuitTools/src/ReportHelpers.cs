/// <summary>
/// Holds no members and is sealed, so it cannot be subclassed.
/// </summary>
internal sealed class ReportHelpers
{
}
