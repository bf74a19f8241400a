// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Layout.SeriesParallel;

  internal abstract partial class SeriesParallelComposer
  {
    public abstract SubgraphShape Compose(Node node, CompositionContext context);
  }
}
