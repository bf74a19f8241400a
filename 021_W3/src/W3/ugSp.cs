// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using zaldaNia.Layout.Tree;

  internal abstract partial class ugSp
  {
    internal abstract egSl kNDH();
  }
}
