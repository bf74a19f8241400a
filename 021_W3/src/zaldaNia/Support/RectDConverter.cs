/*
 * Converts RectD values to and from text. Parsing checks the two keywords first and passes all
 * other text to the base converter; the base relies on GetValues and Create sharing the X, Y,
 * Width, Height order.
 */
using System;
using System.Globalization;
using zaldaNia.Geometry;
using W3;

namespace zaldaNia.Support
{
  /// <summary>
  /// Converts <see cref="RectD"/> instances to and from their string representation.
  /// </summary>
  internal sealed class RectDConverter : DoubleValuesConverter<RectD>
  {
    internal override RectD GetValueFromString(CultureInfo culture, string text)
    {
      // Keyword matching is exact and case-sensitive, so "empty" falls through to numeric parsing.
      if (text == "Empty")
      {
        return RectD.Empty;
      }
      if (text == "Infinite")
      {
        return RectD.Infinite;
      }
      return base.GetValueFromString(culture, text);
    }

    internal override RectD Create(params double[] values)
    {
      if (values.Length == 4)
      {
        return new RectD(values[0], values[1], values[2], values[3]);
      }
      throw new ArgumentException("Wrong number of tokens", nameof(values));
    }

    internal override string ConvertToString(CultureInfo culture, RectD value)
    {
      // Only the exact Empty value (0, 0, -1, -1) becomes "Empty". Other empty rectangles and
      // Infinite are formatted by the base converter.
      if (value == RectD.Empty)
      {
        return "Empty";
      }
      return base.ConvertToString(culture, value);
    }

    internal override double[] GetValues(RectD value)
    {
      return new[] { value.X, value.Y, value.Width, value.Height };
    }
  }
}
