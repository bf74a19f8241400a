/// <summary>
/// Has no members and a parameterless constructor only.
/// </summary>
internal sealed class ConduitLookup
{
    public ConduitLookup()
    {
    }
}
