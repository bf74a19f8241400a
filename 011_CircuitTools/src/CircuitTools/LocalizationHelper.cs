namespace CircuitTools
{
    /// <summary>The commands' progress and message texts, held with the plug-in's messages.</summary>
    internal static class LocalizationHelper
    {
        internal static string GetString(string key) => JalnenexResourceHelper.GetString(key);
    }
}
