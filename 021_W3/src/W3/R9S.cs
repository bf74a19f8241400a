// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Runtime.CompilerServices;
  using zaldaNia.Layout.Tree;
  using System.Collections.Generic;

  internal abstract partial class R9S
  {
    public virtual void YNoI(zaldaNia.Layout.Graph.Node localRoot, SizeD originalNodeShape, Utc commonLayout) { }
    public abstract SubtreePlacement yNoZ();
    public virtual void oNof(zaldaNia.Layout.Graph.Node localRoot, kku nodeShape, kku combinedSubtreeShape, kku[] childrenSubtreeShapes, Utc commonLayout) { }
  }
}
