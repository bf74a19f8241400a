/*
 * Converts InsetsD values to and from strings: the literal "Empty" maps to InsetsD.Empty, and
 * other insets are written and built from either one number (all sides equal) or four numbers in
 * left, top, right, bottom order.
 */
using System;
using System.Globalization;
using zaldaNia.Geometry;

namespace W3
{
    internal sealed class InsetsDConverter : DoubleValuesConverter<InsetsD>
    {
        internal override InsetsD GetValueFromString(CultureInfo culture, string value)
        {
            return (!("Empty" == value)) ? base.GetValueFromString(culture, value) : InsetsD.Empty;
        }
        internal override InsetsD Create(params double[] values)
        {
            switch (values.Length)
            {
                case 1:
                    return new InsetsD(values[0]);
                case 4:
                    return new InsetsD(values[0], values[1], values[2], values[3]);
                default:
                    // Only one or four values are accepted; any other count, such as two, three or
                    // zero, throws.
                    throw new ArgumentException("Wrong number of tokens", "values");
            }
        }
        internal override double[] GetValues(InsetsD insets)
        {
            // Equal sides collapse to one value, matching Create's single-value case; e.g. all
            // sides 2 give {2}, while any differing side gives all four.
            return (!(insets.Bottom != insets.Top || insets.Bottom != insets.Left || insets.Bottom != insets.Right)) ? new double[1] { insets.Bottom } : new double[4] { insets.Left, insets.Top, insets.Right, insets.Bottom };
        }
    }
}
