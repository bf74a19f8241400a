/*
 * Converts PointD to and from text through a base converter of double arrays: Create builds a
 * point from exactly two values, GetValues returns X then Y, and the literal "Origin" maps to the
 * shared origin.
 */
namespace zaldaNia.Geometry
{
    using System;
    using System.ComponentModel;
    using System.Globalization;

    internal sealed class PointDConverter : W3.DoubleValuesConverter<PointD>
    {
        internal override PointD GetValueFromString(CultureInfo cultureInfo, string s)
        {
            // Only the exact, case-sensitive text "Origin" skips the base parsing.
            return s == "Origin" ? PointD.Origin : base.GetValueFromString(cultureInfo, s);
        }

        internal override PointD Create(params double[] values)
        {
            if (values.Length != 2)
            {
                throw new ArgumentException("Wrong number of tokens", nameof(values));
            }
            return new PointD(values[0], values[1]);
        }

        internal override double[] GetValues(PointD value)
        {
            return new[] { value.X, value.Y };
        }
    }
}
