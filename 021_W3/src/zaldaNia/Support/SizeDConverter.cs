/*
 * Converts SizeD values to and from text. The keywords Empty, Zero and Infinite are parsed
 * directly, and everything else goes through the base converter, which uses the shared Width,
 * Height order of GetValues and Create.
 */
using System;
using System.Globalization;
using zaldaNia.Geometry;
using W3;

namespace zaldaNia.Support
{
  /// <summary>
  /// Converts <see cref="SizeD"/> instances to and from their string representation.
  /// </summary>
  internal sealed class SizeDConverter : DoubleValuesConverter<SizeD>
  {
    internal override SizeD GetValueFromString(CultureInfo culture, string text)
    {
      if (text == "Empty")
      {
        return SizeD.Empty;
      }
      if (text == "Zero")
      {
        return SizeD.Zero;
      }
      if (text == "Infinite")
      {
        return SizeD.Infinite;
      }
      return base.GetValueFromString(culture, text);
    }

    internal override SizeD Create(params double[] values)
    {
      // Exactly two values are required; any other count throws ArgumentException.
      if (values.Length == 2)
      {
        return new SizeD(values[0], values[1]);
      }
      throw new ArgumentException("Wrong number of tokens", nameof(values));
    }

    internal override string ConvertToString(CultureInfo culture, SizeD value)
    {
      // Output gets a keyword only for Empty; Zero and Infinite are handed to the base converter
      // even though they can be parsed from keywords.
      if (value == SizeD.Empty)
      {
        return "Empty";
      }
      return base.ConvertToString(culture, value);
    }

    internal override double[] GetValues(SizeD value)
    {
      return new[] { value.Width, value.Height };
    }
  }
}
