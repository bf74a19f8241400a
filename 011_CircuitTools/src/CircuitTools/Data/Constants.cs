namespace CircuitTools.Data;

/// <summary>
/// Keys of the values that the entity cache computes and keeps per cached entity.
/// </summary>
internal static class Constants
{
    internal static class MagicStrings
    {
        internal const string AddressSourceLabel = "AddressSourceLabel";
        internal const string CircuitDevice = "CircuitDevice";
        internal const string ConduitId = "ConduitId";
        internal const string InternalAddressword = "InternalAddressword";
    }
}
