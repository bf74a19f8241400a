/*
 * Converts between an integer RGB value and a WPF Color for binding. Convert prefixes opaque alpha
 * to six hex digits and parses them, while ConvertBack packs the channels back into an int and
 * drops alpha.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace jalnenex.Converters
{
    public class ColorConverter : IValueConverter
    {
        public ColorConverter()
        {
        }

        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value == null)
                    return Colors.White;
                else
                    return System.Windows.Media.ColorConverter.ConvertFromString("#FF" + ((int)value).ToString("X6")) as Color?;
            }
            catch {
                // A value that is not an int, or that fails to parse, falls back to white.
                return Colors.White;
            }
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            Int32 ret = 0;
            Color? c = value as Color?;
            if (c != null)
            {
                Color color = c.Value;
                // For example, R=0x12, G=0x34 and B=0x56 pack to 0x123456, and input that is not a
                // Color gives 0.
                ret = (color.R << 16) | (color.G << 8) | color.B;
            }
            return ret;
        }
    }
}
