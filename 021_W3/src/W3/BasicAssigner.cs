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
  using zaldaNia.Layout.Hierarchical;

  internal abstract partial class BasicAssigner
  {
    public abstract void AssignPorts( [NotNull] PortDistribution portDistribution, [NotNull] PortInterval interval );
    protected abstract void AssignPortsToBatch( [NotNull] Node node, [NotNull] NodeSide side, [NotNull] List<EdgeChunk> batch, [NotNull] PortInterval interval, bool isDirected );
  }
}
