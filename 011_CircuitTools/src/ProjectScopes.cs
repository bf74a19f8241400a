/// <summary>
/// It has no members, so two instances are equal only when identical.
/// </summary>
internal sealed class ProjectScopes
{
}
