// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using zaldaNia.Layout.Orthogonal;

  internal partial interface IExactNumber
  {
    int GetSign();
    IExactNumber Multiply(  IExactNumber number);
    /// <summary>The difference of this number and the given one.</summary>
    IExactNumber Subtract(IExactNumber number);
    /// <summary>The number as a double.</summary>
    double ToDouble();
  }
}
