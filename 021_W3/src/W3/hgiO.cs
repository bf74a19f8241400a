// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Circular;
  using System;
  using System.Collections.Generic;

  internal abstract partial class hgiO
  {
    internal abstract object sNDJ(Node node);
    internal abstract bool lNDh(Node node);
  }
}
