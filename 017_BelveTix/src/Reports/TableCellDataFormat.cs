/*
 * Picks a fixed-point format string fN for a numeric table cell. When automatic precision is off,
 * For reuses the decimal count of an already formatted value. Otherwise, or when that text does
 * not parse, Automatic derives the count from the value.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace BelveTix.Reports;
public static class TableCellDataFormat
{
    public static string For(double value, bool automaticPrecision, string? formattedValue, NumberFormatInfo? numberFormat = null)
    {
        if (!automaticPrecision && formattedValue is not null)
        {
            var decimals = CountDecimalPlaces(formattedValue, numberFormat ?? NumberFormatInfo.CurrentInfo);
            if (decimals.HasValue)
                return $"f{decimals.Value}";
        }
        return Automatic(value);
    }
    private static int? CountDecimalPlaces(string text, NumberFormatInfo format)
    {
        var sep                  = Regex.Escape(format.NumberDecimalSeparator);
        var grp                  = Regex.Escape(format.NumberGroupSeparator);
        var sign                 = $@"[{Regex.Escape(format.NegativeSign)}{Regex.Escape(format.PositiveSign)}]?\s*";
        if (format.NumberGroupSeparator.Trim().Length == 0) grp = @"\s?";
        // The text needs a decimal separator, and integer parts over three digits must be grouped
        // unless the group separator is blank.
        var match = Regex.Match(text, $@"^\s*{sign}\d{{1,3}}(?:{grp}\d{{3}})*{sep}(\d+)\s*$");
        return match.Success ? match.Groups[1].Value.Length : null;
    }
    public static string Automatic(double value)
    {
        var remainder = Math.Round(Math.IEEERemainder(value, 1), 10);
        if (remainder == 0) return "f0";
        // For 0.125 the remainder's text is 0.125, so 5 - 2 = 3 digits and the result is f3; any
        // non-integer of 1 or more gets f2.
        int digits = remainder.ToString("G", CultureInfo.InvariantCulture).Length - 2;
        if (value < 1 && digits > 6) digits = 3;
        else if (value >= 1) digits = 2;
        return $"f{digits}";
    }
}
