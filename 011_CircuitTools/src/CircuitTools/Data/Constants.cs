namespace CircuitTools.Data;

/// <summary>
/// Fixed names the plug-in shares between its parts.
/// </summary>
internal static class Constants
{
    /// <summary>
    /// Keys of the values that the entity cache computes and keeps per cached entity.
    /// </summary>
    internal static class MagicStrings
    {
        internal const string AddressSourceLabel = "AddressSourceLabel";
        internal const string CircuitDevice = "CircuitDevice";
        internal const string ConduitId = "ConduitId";
        internal const string InternalAddressword = "InternalAddressword";
    }

    /// <summary>
    /// Names of the bill-of-material parameters that the report filters show as columns.
    /// </summary>
    internal static class BomParameterNames
    {
        internal const string DeviceType = "DeviceType";
        internal const string SlrCode = "SlrCode";
        internal const string DeviceSymbol = "DeviceSymbol";
        internal const string DeviceDescription = "DeviceDescription";
        internal const string DeviceCategory = "DeviceCategory";
        internal const string AddressableDeviceType = "AddressableDeviceType";
        internal const string CardType = "CardType";
        internal const string CardName = "CardName";
        internal const string CardAssemblyProgram = "CardAssemblyProgram";
        internal const string CardFsvPattern = "CardFsvPattern";
    }
}
