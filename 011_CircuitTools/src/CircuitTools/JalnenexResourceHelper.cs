using System.Globalization;
using System.Resources;

namespace CircuitTools
{
    /// <summary>The plug-in's readable messages (JalnenexResources.resx), looked up by key.</summary>
    internal static class JalnenexResourceHelper
    {
        private static readonly ResourceManager Manager =
            new ResourceManager("CircuitTools.Resources.JalnenexResources", typeof(JalnenexResourceHelper).Assembly);

        /// <summary>The message of <paramref name="key"/> in the current UI culture; the key itself when none is held.</summary>
        internal static string GetString(string key) => Manager.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    }
}
