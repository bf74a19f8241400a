/*
 * Holds a fixed orange palette for dark and light themes, with primary, hover, pressed and
 * on-primary colors for each, plus a read-only table of string pairs. It also measures text
 * contrast between two six-digit hex colors. MeetsTextContrast calls ContrastRatio, which calls
 * RelativeLuminance for each color. RelativeLuminance parses the hex into three bytes and
 * linearizes each channel before weighting it.
 */
using System.Collections.Generic;
using System.Globalization;

namespace zalrora.UI
{
    public static class AccessibleOrange
    {
        /// <summary>
        /// MeetsTextContrast compares against this with &gt;=, so a pair at exactly 4.5 passes.
        /// </summary>
        public const double MinimumTextContrast = 4.5;

        public const string DarkPrimary = "#FF9A5C";
        public const string DarkPrimaryHover = "#FFB27F";
        public const string DarkPrimaryPressed = "#F08A4B";
        public const string DarkOnPrimary = "#1F2A33";

        public const string LightPrimary = "#C2410C";
        public const string LightPrimaryHover = "#9A3412";
        public const string LightPrimaryPressed = "#7C2D12";
        public const string LightOnPrimary = "#FFFFFF";

        /// <summary>
        /// Built once when the type is first used and exposed only through XamlColors. Entries are
        /// assigned through the indexer, so a repeated key would keep the later value.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> xamlColors = new Dictionary<string, string>
        {
            [amtStrings.mx(1)] = amtStrings.mx(2),
            [amtStrings.mx(3)] = amtStrings.mx(4),
            [amtStrings.mx(5)] = amtStrings.mx(6),
            [amtStrings.mx(7)] = amtStrings.mx(8),
            [amtStrings.mx(9)] = amtStrings.mx(10),
            [amtStrings.mx(11)] = amtStrings.mx(12),
            [amtStrings.mx(13)] = amtStrings.mx(14),
            [amtStrings.mx(15)] = amtStrings.mx(16)
        };

        public static IReadOnlyDictionary<string, string> XamlColors => xamlColors;

        public static double RelativeLuminance(string hex)
        {
            var (red, green, blue) = ParseHex(hex);

            // The weights sum to 1, so the result runs from 0 for 000000 to 1 for FFFFFF.
            var luminance = 0.2126 * ToLinear(red)
                          + 0.7152 * ToLinear(green)
                          + 0.0722 * ToLinear(blue);
            return luminance;
        }

        public static double ContrastRatio(string first, string second)
        {
            var firstLuminance = RelativeLuminance(first);
            var secondLuminance = RelativeLuminance(second);

            // The larger luminance always goes on top, so argument order does not matter and the
            // ratio is at least 1. The 0.05 offset keeps black from dividing by zero. White
            // against black gives 1.05 / 0.05 = 21.
            var ratio = (System.Math.Max(firstLuminance, secondLuminance) + 0.05)
                      / (System.Math.Min(firstLuminance, secondLuminance) + 0.05);
            return ratio;
        }

        public static bool MeetsTextContrast(string foreground, string background)
        {
            return ContrastRatio(foreground, background) >= MinimumTextContrast;
        }

        private static double ToLinear(byte channel)
        {
            var srgb = channel / 255.0;
            // Undoes the sRGB gamma: small values are scaled linearly and larger ones use the
            // power curve. For 255, srgb is 1.0 and the result is 1.0; for 0 the result is 0.
            return srgb <= 0.04045 ? srgb / 12.92 : System.Math.Pow((srgb + 0.055) / 1.055, 2.4);
        }

        private static (byte Red, byte Green, byte Blue) ParseHex(string hex)
        {
            if (hex == null)
                throw new System.ArgumentNullException(amtStrings.mx(19));

            var value = hex.Trim();
            // Whitespace is trimmed first and at most one leading prefix is removed; what remains
            // must be exactly six hex digits.
            if (value.StartsWith(amtStrings.mx(20), System.StringComparison.Ordinal))
                value = value.Substring(1);

            // The length check rejects short, long or three-digit input before parsing, and
            // TryParse rejects any non-hex character. Both cases throw FormatException, quoting
            // the untrimmed input.
            if (value.Length != 6 || !int.TryParse(
                value,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var packed))
            {
                throw new System.FormatException(amtStrings.mx(21) + hex + amtStrings.mx(22));
            }

            // Unpacks the 24-bit value by shifting, and each byte cast keeps only the low eight
            // bits. FFFFFF yields 255, 255, 255.
            return ((byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
        }
    }
}
