namespace AlriMex.EntityCache.Core;

/// <summary>
/// How an address range is shown in a label.
/// </summary>
public enum AddressRangeDisplayMode
{
    /// <summary>
    /// Enum order sets the underlying values, so Range is the default (zero) value.
    /// </summary>
    Range,
    OneLinePerAddress,
    BaseAddressOnly
}
