/// <summary>
/// Holds no members, so it carries no selector logic yet.
/// </summary>
internal static class TitleBlockSelectors
{
}
