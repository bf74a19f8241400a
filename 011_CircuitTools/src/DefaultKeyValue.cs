/// <summary>
/// Holds one fixed pair: a looked-up string and 256.
/// </summary>
internal static class DefaultKeyValue
{
    internal static readonly (string, short) DefaultPair = (StringLookup.LookupString(735470958), 256);
}
