/// <summary>
/// Static class that declares no members.
/// </summary>
internal static class Measurements
{
}
