// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Globalization;

  internal abstract partial class OXDs<T>
  {
    internal abstract T Create(params double[] values);
    internal abstract double[] GetValues(T insets);
    internal abstract T GetValueFromString(CultureInfo culture, string value);
  }
}
