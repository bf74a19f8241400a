using System.Globalization;
using System.Resources;

namespace CircuitTools
{
    /// <summary>The commands' progress and message texts (LocalizationStrings.resx), looked up by key.</summary>
    internal static class LocalizationHelper
    {
        private static readonly ResourceManager Manager =
            new ResourceManager("CircuitTools.Resources.LocalizationStrings", typeof(LocalizationHelper).Assembly);

        /// <summary>The text of <paramref name="key"/> in the current UI culture; the key itself when none is held.</summary>
        internal static string GetString(string key) => Manager.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    }
}
