/// <summary>
/// Holds no members; nothing in this program calls into it.
/// </summary>
internal static class CircuitDeviceFilters
{
}
