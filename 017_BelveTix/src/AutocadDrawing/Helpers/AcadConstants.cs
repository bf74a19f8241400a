namespace BelveTix.AutocadDrawing.Helpers;

/// <summary>
/// Keys of the plug-in's entries in a drawing's named-object dictionary and extension dictionaries.
/// </summary>
internal static class AcadConstants
{
    /// <summary>The plug-in's own dictionary under the named-object dictionary.</summary>
    public const string APP_DICTIONARY = "APP_DICTIONARY";

    /// <summary>The dictionary that holds the plug-in's XRecords.</summary>
    public const string XRECORD_DICTIONARY = "XRECORD_DICTIONARY";

    /// <summary>The XRecord that holds a riser device's data.</summary>
    public const string RISER_DEVICE_DATA = "RISER_DEVICE_DATA";
}
